using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

/// <summary>One test for each job of the script.</summary>
public class JobTests
{
    /// <summary>
    /// The pistol colour both with Shipped.ini and with no INI at all, as the player's pistol shows
    /// here and at the end of SettingsComeFromGroupsAndOverrides.
    /// </summary>
    private static readonly Color Red = Color.FromArgb(255, 255, 45, 25);

    [Fact]
    public void PlayerBoltFliesFromMuzzleToImpactInTheDefaultColours()
    {
        Session s = new Session(File.ReadAllText(Path.Combine(Session.Dir, "Shipped.ini")));
        Vector3 muzzle = Session.Muzzle(s.Player);
        Vector3 impact = new Vector3(0f, 30f, 1f);
        Session.Fire(s.Player, impact);

        // One frame of only 2 ms, so the bolt has barely left the muzzle and its start can be
        // compared with the muzzle.
        List<DrawnItem> first = s.Run(1, 0.002f);
        DrawnItem core = first.Find(d => d.Kind == "line");
        // The bolt grows out of the muzzle, its core lightened, four side lines in the colour.
        Assert.True(Vector3.Distance(core.From, muzzle) < 0.01f);
        // Red with G and B each 120 higher (45 to 165, 25 to 145) while R stays at 255.
        Assert.Equal(Color.FromArgb(255, 255, 165, 145), core.Colour);
        Assert.Equal(4, first.FindAll(d => d.Kind == "line" && d.Colour == Red).Count);
        DrawnItem flash = Session.At(first, "light", muzzle);
        Assert.Equal(Red, flash.Colour);
        Assert.Equal(new[] { 4.5f, 9f }, new[] { flash.Range, flash.Intensity });
        DrawnItem head = Session.At(first, "light", core.To);
        Assert.Equal(new[] { 2.2f, 4.5f }, new[] { head.Range, head.Intensity });

        // Sixty more frames at the default length, enough for the bolt to cover the 30 m to the
        // impact and burst there.
        List<DrawnItem> rest = s.Run(60);
        Assert.True(Vector3.Distance(rest.FindLast(d => d.Kind == "line").To, impact) < 0.1f);
        Assert.NotNull(rest.Find(d => d.Kind == "light" && d.From == impact && d.Range == 3f && d.Intensity == 6f && d.Colour == Red));
        DrawnItem ptfx = Session.At(rest, "ptfx", impact);
        Assert.Equal("core/bul_gen", ptfx.Name);
        Assert.Equal(Red, ptfx.Colour);
        // A ptfx record keeps its scale in Intensity.
        Assert.Equal(0.6f, ptfx.Intensity);
        Assert.Null(rest.Find(d => d.Kind == "sound"));
    }

    [Fact]
    public void NpcBoltsOnlyFromLiveNpcsInRange()
    {
        // No gap between shots, so a second bolt for the player in the same frame would show.
        Session s = new Session("[General]\nNPCRange=50\n[Group.Pistol]\nMinShotInterval=0\n");
        // The peds stand 10, 20 and 60 m off against an NPCRange of 50, so only near and dead are
        // in range, and dead is excluded by IsAlive.
        Ped near = Session.Ped(10f, (int)WeaponHash.Pistol);
        Ped dead = Session.Ped(20f, (int)WeaponHash.Pistol);
        dead.IsAlive = false;
        Ped far = Session.Ped(60f, (int)WeaponHash.Pistol);
        foreach (Ped p in new[] { s.Player, near, dead, far }) Session.Fire(p, p.Position + new Vector3(0f, 20f, 0f));

        List<DrawnItem> drawn = s.Run(1);
        Assert.NotNull(Session.At(drawn, "light", Session.Muzzle(near)));
        Assert.Null(Session.At(drawn, "light", Session.Muzzle(dead)));
        Assert.Null(Session.At(drawn, "light", Session.Muzzle(far)));
        // Exactly two muzzle flashes, the player's and near's; with no gap between shots, a
        // repeated player bolt would make three.
        Assert.Equal(2, drawn.FindAll(d => d.Kind == "light" && d.Range == 4.5f).Count);

        s = new Session("[General]\nApplyToNPCs=false\n");
        near = Session.Ped(10f, (int)WeaponHash.Pistol);
        // A null impact means the shot hit nothing; with ApplyToNPCs off, not even the flash is
        // drawn.
        Session.Fire(near, null);
        Assert.Empty(s.Run(1));
    }

    [Fact]
    public void VehicleBoltsFromTheFirstListedBoneElseAhead()
    {
        Session s = new Session("[General]\nApplyToVehicles=true\n");
        Vehicle car = new Vehicle("BUFFALO", VehicleClass.Sedans, new Vector3(0f, 0f, 1f));
        // In the vehicle's own order barrel_1 comes first; in the script's list weapon_2a does.
        car.NamedBones.Add(new KeyValuePair<string, Vector3>("barrel_1", new Vector3(1f, 2f, 0f)));
        car.NamedBones.Add(new KeyValuePair<string, Vector3>("weapon_2a", new Vector3(0f, 2f, 0.5f)));
        s.Player.CurrentVehicle = car;
        Ped npc = Session.Ped(10f, (int)WeaponHash.Pistol);
        npc.CurrentVehicle = new Vehicle("FAGGIO", VehicleClass.Sedans, npc.Position);
        Session.Fire(s.Player, new Vector3(0f, 40f, 1f));
        Session.Fire(npc, new Vector3(10f, 40f, 1f));

        List<DrawnItem> drawn = s.Run(1);
        // The car stands at (0, 0, 1), so the flash at (0, 2, 1.5) is weapon_2a's offset (0, 2,
        // 0.5), not barrel_1's, in the green that vehicle guns get.
        Assert.Equal(Color.FromArgb(255, 60, 255, 80), Session.At(drawn, "light", new Vector3(0f, 2f, 1.5f)).Colour);
        // The FAGGIO has no bones, so the bolt starts 3 m along the default ForwardVector (0, 1,
        // 0).
        Assert.NotNull(Session.At(drawn, "light", npc.Position + new Vector3(0f, 3f, 0f)));

        s = new Session(null);
        s.Player.CurrentVehicle = new Vehicle("BUFFALO", VehicleClass.Sedans, s.Player.Position);
        Session.Fire(s.Player, new Vector3(0f, 40f, 1f));
        // Without an INI, ApplyToVehicles is off, so a shot from the driver's seat draws nothing.
        Assert.Empty(s.Run(1));
    }

    [Fact]
    public void WeaponsAreSortedByTheGamesGroup()
    {
        Session s = new Session("[Group.Other]\nR=9\nG=9\nB=9\n");
        // Group 99 is no WeaponGroup member, so this hash falls to the [Group.Other] colour of 9,
        // 9, 9.
        World.WeaponGroups[0x12345678] = 99;
        Ped stun = Session.Ped(10f, (int)WeaponHash.StunGun);
        Ped mg = Session.Ped(20f, (int)WeaponHash.MG);
        Ped knife = Session.Ped(30f, (int)WeaponHash.Knife);
        Ped mod = Session.Ped(40f, 0x12345678);
        foreach (Ped p in new[] { stun, mg, knife, mod }) Session.Fire(p, p.Position + new Vector3(0f, 20f, 0f));

        List<DrawnItem> drawn = s.Run(1);
        Assert.Equal(Color.FromArgb(255, 70, 180, 255), Session.At(drawn, "light", Session.Muzzle(stun)).Colour);
        Assert.Equal(Color.FromArgb(255, 60, 255, 80), Session.At(drawn, "light", Session.Muzzle(mg)).Colour);
        // The knife's Melee group gets no bolt at all.
        Assert.Null(Session.At(drawn, "light", Session.Muzzle(knife)));
        Assert.Equal(Color.FromArgb(255, 9, 9, 9), Session.At(drawn, "light", Session.Muzzle(mod)).Colour);
    }

    [Fact]
    public void SettingsComeFromGroupsAndOverrides()
    {
        // 0x3656C8C1 is WeaponHash.StunGun (911657153) written in hex, so one stun gun is set
        // through both its group section and its hex-keyed weapon section.
        Session s = new Session(
            "[General]\nWeaponOverrides=SMG,0x3656C8C1\n" +
            "[Group.Pistol]\nR=10\nG=20\nB=30\nBoltLength=1\n" +
            "[Weapon.SMG]\nR=200\nG=0\nB=0\n" +
            "[Group.Stungun]\nMuzzleLightRange=7\n" +
            "[Weapon.0x3656C8C1]\nR=1\nG=1\nB=1\n" +
            "[Group.MG]\nEnabled=false\n");
        Ped smg = Session.Ped(10f, (int)WeaponHash.SMG);
        Ped stun = Session.Ped(20f, (int)WeaponHash.StunGun);
        Ped mg = Session.Ped(30f, (int)WeaponHash.MG);
        foreach (Ped p in new[] { s.Player, smg, stun, mg }) Session.Fire(p, p.Position + new Vector3(0f, 20f, 0f));

        List<DrawnItem> drawn = s.Run(1);
        DrawnItem pistol = drawn.Find(d => d.Kind == "line" && d.Colour == Color.FromArgb(255, 10, 20, 30));
        // BoltLength=1 from [Group.Pistol] fixes the length of the player's bolt after one frame
        // at the default frame length.
        Assert.Equal(1f, Vector3.Distance(pistol.From, pistol.To), 3);
        Assert.Equal(Color.FromArgb(255, 200, 0, 0), Session.At(drawn, "light", Session.Muzzle(smg)).Colour);
        DrawnItem stunFlash = Session.At(drawn, "light", Session.Muzzle(stun));
        Assert.Equal(Color.FromArgb(255, 1, 1, 1), stunFlash.Colour);
        // The weapon section replaces the colour while the group section still supplies the range,
        // so both apply to the stun gun.
        Assert.Equal(7f, stunFlash.Range);
        // Enabled=false turns off the whole MG group.
        Assert.Null(Session.At(drawn, "light", Session.Muzzle(mg)));

        s = new Session(null);
        Session.Fire(s.Player, new Vector3(0f, 20f, 1f));
        Assert.Equal(Red, Session.At(s.Run(1), "light", Session.Muzzle(s.Player)).Colour);
    }

    [Fact]
    public void ToggleKeyClearsAndReloads()
    {
        Session s = new Session("[General]\nToggleKey=T\n");
        Session.Fire(s.Player, new Vector3(0f, 40f, 1f));
        s.Run(1);

        s.Script.RaiseKeyDown(Keys.T);
        Assert.Equal("~r~Star Wars Blasters OFF", World.Drawn.Find(d => d.Kind == "ticker").Name);
        Session.Fire(s.Player, new Vector3(0f, 40f, 1f));
        // Ten frames with nothing drawn: the bolt still in flight from the first run is gone too,
        // and the new shot is ignored.
        Assert.Empty(s.Run(10));

        // Rewriting the INI before switching back on checks that the file is read again: the
        // pistol turns blue.
        File.WriteAllText(Session.IniPath, "[General]\nToggleKey=T\n[Group.Pistol]\nR=0\nG=0\nB=255\n");
        s.Script.RaiseKeyDown(Keys.T);
        Assert.StartsWith("~g~Star Wars Blasters ON", World.Drawn.Find(d => d.Kind == "ticker").Name);
        Session.Fire(s.Player, new Vector3(0f, 40f, 1f));
        Assert.Equal(Color.FromArgb(255, 0, 0, 255), Session.At(s.Run(1), "light", Session.Muzzle(s.Player)).Colour);
    }

    [Fact]
    public void IdentifyKeyShowsAndLogsTheKeyAndGroup()
    {
        Session s = new Session("");
        s.Script.RaiseKeyDown(Keys.O);
        // The first press (before this line) shows the player's stock pistol; the knife then shows
        // as excluded, and once in the vehicle the vehicle is shown in place of the weapon.
        s.Player.Weapon = (int)WeaponHash.Knife;
        s.Script.RaiseKeyDown(Keys.O);
        s.Player.CurrentVehicle = new Vehicle("KHANJALI", VehicleClass.Military, s.Player.Position);
        s.Script.RaiseKeyDown(Keys.O);

        Assert.Equal(new[]
        {
            "~y~[Weapon.Pistol]~s~  or ~y~[Weapon.0x1B06D571]~s~  group ~b~Pistol~s~",
            "~y~[Weapon.Knife]~s~  or ~y~[Weapon.0x99B507EA]~s~  group ~b~excluded~s~",
            "~y~[Vehicle.KHANJALI]~s~  group ~b~VehicleCannon~s~"
        }, World.Drawn.ConvertAll(d => d.Name));
        // Each press also writes a log line, although this INI does not set LogDiscovered; the hex
        // is the hash read as unsigned, as Knife's -1716189206 is 0x99B507EA.
        Assert.Equal(new[]
        {
            "WEAPON\tPistol\t0x1B06D571\tgroup=Pistol",
            "WEAPON\tKnife\t0x99B507EA\tgroup=excluded",
            "VEHICLE\tKHANJALI\tclass=Military"
        }, File.ReadAllLines(Session.LogPath));
    }

    [Fact]
    public void DiscoveryLogWritesEachUnlistedWeaponOrVehicleOnce()
    {
        Session s = new Session("[General]\nLogDiscovered=true\nApplyToVehicles=true\nWeaponOverrides=SMG\n[Weapon.SMG]\nR=1\n");
        Ped smg = Session.Ped(10f, (int)WeaponHash.SMG);
        Ped driver = Session.Ped(20f, (int)WeaponHash.Pistol);
        driver.CurrentVehicle = new Vehicle("BUFFALO", VehicleClass.Sedans, driver.Position);
        // Two rounds of shots, so a second log line for the same weapon or vehicle would show.
        for (int i = 0; i < 2; i++)
        {
            foreach (Ped p in new[] { s.Player, smg, driver }) Session.Fire(p, p.Position + new Vector3(0f, 20f, 0f));
            s.Run(20);
        }

        // The SMG is listed in WeaponOverrides and is not logged; the pistol and the BUFFALO
        // appear once each.
        Assert.Equal(new[]
        {
            "WEAPON\tPistol\t0x1B06D571\tgroup=Pistol",
            "VEHICLE\tBUFFALO\tclass=Sedans\tgroup=VehicleGun"
        }, File.ReadAllLines(Session.LogPath));
    }

    [Fact]
    public void WeaponTheGameListLacksIsKeyedByItsHexHashEvenWithTheTopBitSet()
    {
        Session s = new Session("");
        World.WeaponGroups[unchecked((int)0x9ABCDEF0)] = (int)WeaponGroup.Pistol;
        s.Player.Weapon = unchecked((int)0x9ABCDEF0);
        s.Script.RaiseKeyDown(Keys.O);

        // The hash is negative as an int but is printed as the unsigned hex 0x9ABCDEF0, and with
        // no name in the list that hex serves as the name too.
        Assert.Equal("~y~[Weapon.0x9ABCDEF0]~s~  or ~y~[Weapon.0x9ABCDEF0]~s~  group ~b~Pistol~s~", World.Drawn[0].Name);
        Assert.Equal(new[] { "WEAPON\t0x9ABCDEF0\t0x9ABCDEF0\tgroup=Pistol" }, File.ReadAllLines(Session.LogPath));
    }
}
