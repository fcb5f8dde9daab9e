using System.Collections.Generic;
using System.IO;
using GTA;
using GTA.Math;

/// <summary>
/// The real script on the stand-in game, joined as the example host joins it: an INI beside the
/// script's DLL, frames raised through the stand-in.
/// </summary>
internal sealed class Session
{
    internal static readonly string Dir = Path.GetDirectoryName(typeof(StarWarsBlasters).Assembly.Location);
    internal static readonly string IniPath = Path.Combine(Dir, "StarWarsBlasters.ini");
    internal static readonly string LogPath = Path.Combine(Dir, "StarWarsBlasters_discovered.log");
    internal readonly StarWarsBlasters Script;
    internal readonly Ped Player;

    /// <param name="ini">The INI's text; null for no INI at all.</param>
    internal Session(string ini)
    {
        World.Clear();
        if (ini == null) File.Delete(IniPath);
        else File.WriteAllText(IniPath, ini);
        File.Delete(LogPath);
        Script = new StarWarsBlasters();
        Player = Ped(0f, (int)WeaponHash.Pistol);
        Game.Player.Character = Player;
    }

    /// <summary>A ped at (x, 0, 1) facing +Y, its weapon's muzzle half a metre ahead of its hand.</summary>
    internal static Ped Ped(float x, int weapon)
    {
        Ped p = new Ped(new Vector3(x, 0f, 1f)) { Weapon = weapon };
        p.WeaponEntity = new Entity(p.Bones[Bone.SkelRightHand].Position);
        p.WeaponEntity.NamedBones.Add(new KeyValuePair<string, Vector3>("gun_muzzle", new Vector3(0f, 0.5f, 0f)));
        return p;
    }

    internal static Vector3 Muzzle(Ped p)
    {
        return p.WeaponEntity.Position + p.WeaponEntity.NamedBones[0].Value;
    }

    internal static void Fire(Ped p, Vector3? impact)
    {
        p.IsShooting = true;
        p.LastImpact = impact;
    }

    /// <summary>Runs frames of the given length; what they drew.</summary>
    internal List<DrawnItem> Run(int frames, float seconds = 0.01f)
    {
        World.Drawn.Clear();
        for (int i = 0; i < frames; i++) Script.RaiseTick(seconds);
        return new List<DrawnItem>(World.Drawn);
    }

    /// <summary>The first drawn item of a kind at a point; null when none.</summary>
    internal static DrawnItem At(List<DrawnItem> drawn, string kind, Vector3 at)
    {
        return drawn.Find(d => d.Kind == kind && Vector3.Distance(d.From, at) < 0.01f);
    }
}
