/*
 * Checks the StarWarsBlasters script through Session: each test writes INI text, sets peds or
 * vehicles firing, runs frames of a chosen length, then looks up drawn lights, lines, sounds and
 * particle effects by kind and position. Helper peds stand 10 m apart on X and face +Y, so their
 * muzzles fall on separate points for Session.At's 0.01 m match. The tests cover shot timing and
 * range, the muzzle fallback chain, how a vehicle's group is chosen, and INI parsing.
 */
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using Xunit;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Peds face +Y, so this offset points along their line of fire.
    /// </summary>
    private static readonly Vector3 Ahead = new Vector3(0f, 1f, 0f);
    /// <summary>
    /// Expected colour wherever a named group is unknown, as with KHANJALI, or a weapon override
    /// gives only some channels, as with SMG.
    /// </summary>
    private static readonly Color Red = Color.FromArgb(255, 255, 45, 25);

    [Fact]
    public void ShotsAreGatedByIntervalFlightTimeAndDistance()
    {
        // Empty text writes an empty INI, so defaults apply; null would delete the file instead.
        Session s = new Session("");
        Vector3 muzzle = Session.Muzzle(s.Player);
        // 0.05 s after a shot is inside the 0.07 s gap; 0.10 s is not.
        Session.Fire(s.Player, new Vector3(0f, 30f, 1f));
        s.Run(1, 0.05f);
        Session.Fire(s.Player, new Vector3(0f, 30f, 1f));
        Assert.Null(Session.At(s.Run(1, 0.05f), "light", muzzle));
        // This third attempt comes 0.10 s after the accepted first shot, so it falls outside the
        // gap.
        Session.Fire(s.Player, new Vector3(0f, 30f, 1f));
        Assert.NotNull(Session.At(s.Run(1, 0.05f), "light", muzzle));

        // A new Session clears the world and builds a new script, so no timing carries over from
        // the shots above.
        s = new Session("");
        Ped close = Session.Ped(10f, (int)WeaponHash.Pistol);
        Ped tooClose = Session.Ped(20f, (int)WeaponHash.Pistol);
        Ped tooFar = Session.Ped(30f, (int)WeaponHash.Pistol);
        Ped noImpact = Session.Ped(40f, (int)WeaponHash.Pistol);
        Session.Fire(close, Session.Muzzle(close) + Ahead * 2f);
        // Impacts at 0.05 m and 500 m are expected to draw nothing, while 2 m is accepted.
        Session.Fire(tooClose, Session.Muzzle(tooClose) + Ahead * 0.05f);
        Session.Fire(tooFar, Session.Muzzle(tooFar) + Ahead * 500f);
        Session.Fire(noImpact, null);

        List<DrawnItem> first = s.Run(1, 0.02f);
        // 2 m at 900 m/s would arrive at once; held to 0.08 s it flies at 25 m/s.
        DrawnItem bolt = Session.At(first, "line", Session.Muzzle(close));
        // The drawn line's expected length is 25 m/s × 0.02 s = 0.5 m.
        Assert.Equal(0.5f, Vector3.Distance(bolt.From, bolt.To), 3);
        Assert.Null(Session.At(first, "light", Session.Muzzle(tooClose)));
        Assert.Null(Session.At(first, "light", Session.Muzzle(tooFar)));
        // A shot with no impact is expected to end 200 m ahead of its muzzle within 30 frames of
        // 0.01 s.
        Assert.NotNull(Session.At(s.Run(30), "light", Session.Muzzle(noImpact) + Ahead * 200f));
    }

    [Fact]
    public void MuzzleIsTheGunMuzzleBoneElseTheWeaponElseTheHand()
    {
        Session s = new Session("");
        Ped bare = Session.Ped(10f, (int)WeaponHash.Pistol);
        // Removing gun_muzzle leaves only the weapon entity's own position as the muzzle.
        bare.WeaponEntity.NamedBones.Clear();
        Ped unarmed = Session.Ped(20f, (int)WeaponHash.Pistol);
        // With no weapon entity, the light is expected 0.4 m ahead of the right-hand bone.
        unarmed.WeaponEntity = null;
        foreach (Ped p in new[] { s.Player, bare, unarmed }) Session.Fire(p, p.Position + Ahead * 20f);

        List<DrawnItem> drawn = s.Run(1);
        Assert.NotNull(Session.At(drawn, "light", Session.Muzzle(s.Player)));
        Assert.NotNull(Session.At(drawn, "light", bare.WeaponEntity.Position));
        Assert.NotNull(Session.At(drawn, "light", unarmed.Bones[Bone.SkelRightHand].Position + Ahead * 0.4f));
    }

    [Fact]
    public void VehicleGroupComesFromOverrideThenCannonListThenClass()
    {
        Session s = new Session(
            "[General]\nApplyToVehicles=true\nVehicleOverrides=KURUMA2,KHANJALI\n" +
            "[Group.VehicleCannon]\nR=1\nG=2\nB=3\n" +
            "[Vehicle.KURUMA2]\nBaseGroup=VehicleCannon\nMuzzleBones=barrel_1\n" +
            "[Vehicle.KHANJALI]\nBaseGroup=Nope\n");
        Color cannon = Color.FromArgb(255, 1, 2, 3);
        // The override's MuzzleBones picks barrel_1, so weapon_1a is not the expected light point.
        Vehicle kuruma = Drive(s.Player, "KURUMA2", VehicleClass.Sedans);
        kuruma.NamedBones.Add(new KeyValuePair<string, Vector3>("weapon_1a", new Vector3(0f, 2f, 0f)));
        kuruma.NamedBones.Add(new KeyValuePair<string, Vector3>("barrel_1", new Vector3(0f, 3f, 1f)));
        // RHINO is a sedan here, so only its name can place it in the cannon group.
        Vehicle rhino = Drive(Session.Ped(10f, 0), "RHINO", VehicleClass.Sedans);
        // CRUSADER reaches the cannon group through the Military class.
        Vehicle crusader = Drive(Session.Ped(20f, 0), "CRUSADER", VehicleClass.Military);
        Vehicle buffalo = Drive(Session.Ped(30f, 0), "BUFFALO", VehicleClass.Sedans);
        // KHANJALI is Military, but its override names a missing group, and the override outranks
        // the class.
        Vehicle khanjali = Drive(Session.Ped(40f, 0), "KHANJALI", VehicleClass.Military);

        List<DrawnItem> drawn = s.Run(1);
        Assert.Equal(cannon, Session.At(drawn, "light", kuruma.Position + new Vector3(0f, 3f, 1f)).Colour);
        // Vehicles with no configured bone are expected to light 3 m ahead of their position.
        Assert.Equal(cannon, Session.At(drawn, "light", rhino.Position + Ahead * 3f).Colour);
        Assert.Equal(cannon, Session.At(drawn, "light", crusader.Position + Ahead * 3f).Colour);
        Assert.Equal(Color.FromArgb(255, 60, 255, 80), Session.At(drawn, "light", buffalo.Position + Ahead * 3f).Colour);
        Assert.Equal(Red, Session.At(drawn, "light", khanjali.Position + Ahead * 3f).Colour);
    }

    [Fact]
    public void IniValuesAreClampedCompletedAndSwitched()
    {
        Session s = new Session(
            "[General]\nImpactPtfxScale=1.5\nWeaponOverrides=SMG\n" +
            "[Group.Pistol]\nR=300\nG=0\nB=128\nSoundName=Blast\nSoundSet=Set\n" +
            "[Weapon.SMG]\nR=1\nG=2\n");
        Ped smg = Session.Ped(10f, (int)WeaponHash.SMG);
        Session.Fire(s.Player, new Vector3(0f, 20f, 1f));
        Session.Fire(smg, new Vector3(10f, 20f, 1f));

        List<DrawnItem> drawn = s.Run(30);
        // R=300 is expected to be clamped to 255.
        Assert.Equal(Color.FromArgb(255, 255, 0, 128), Session.At(drawn, "light", Session.Muzzle(s.Player)).Colour);
        Assert.Equal("Blast Set", Session.At(drawn, "sound", Session.Muzzle(s.Player)).Name);
        Assert.Equal(1.5f, Session.At(drawn, "ptfx", new Vector3(0f, 20f, 1f)).Intensity);
        Assert.Equal(Red, Session.At(drawn, "light", Session.Muzzle(smg)).Colour);
        // Only the pistol group sets a sound, so the SMG shot adds none.
        Assert.Single(drawn.FindAll(d => d.Kind == "sound"));

        s = new Session("[General]\nImpactPtfxEnabled=false\n");
        Session.Fire(s.Player, new Vector3(0f, 20f, 1f));
        drawn = s.Run(30);
        // With impact effects switched off, the impact light is still drawn.
        Assert.NotNull(Session.At(drawn, "light", new Vector3(0f, 20f, 1f)));
        Assert.Null(drawn.Find(d => d.Kind == "ptfx"));
    }

    // Seats the ped in a new vehicle at its position, firing ahead.
    private static Vehicle Drive(Ped p, string name, VehicleClass cls)
    {
        // The vehicle is placed at the ped's position, so offsets from it match the ped's.
        p.CurrentVehicle = new Vehicle(name, cls, p.Position);
        Session.Fire(p, p.Position + Ahead * 40f);
        return p.CurrentVehicle;
    }
}
