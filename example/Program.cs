// The example host: does the hook's part for the script on the stand-in game. It creates the
// script (its INI lies beside the DLL), reads commands that stand for the player and the game, and
// prints what each frame drew. The commands are listed in README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using GTA;
using GTA.Math;

public static class Program
{
    private static readonly Dictionary<string, Ped> Peds = new Dictionary<string, Ped>(StringComparer.OrdinalIgnoreCase);

    public static void Main()
    {
        StarWarsBlasters script = new StarWarsBlasters();
        int frame = 0;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            try
            {
                switch (w[0].ToLowerInvariant())
                {
                    case "player":
                    case "npc":
                        Place(w);
                        break;
                    case "weapon":
                        Give(Peds[w[1]], w);
                        break;
                    case "kill":
                        Peds[w[1]].IsAlive = false;
                        break;
                    case "vehicle":
                        Ped driver = Peds[w[1]];
                        driver.CurrentVehicle = new Vehicle(w[2], (VehicleClass)Enum.Parse(typeof(VehicleClass), w[3], true), driver.Position);
                        driver.CurrentVehicle.ForwardVector = driver.ForwardVector;
                        for (int i = 4; i < w.Length; i++)
                        {
                            string[] bone = w[i].Split('=');
                            driver.CurrentVehicle.NamedBones.Add(new KeyValuePair<string, Vector3>(bone[0], Vec(bone[1].Split(','), 0)));
                        }
                        break;
                    case "leave":
                        Peds[w[1]].CurrentVehicle = null;
                        break;
                    case "fire":
                        Peds[w[1]].IsShooting = true;
                        Peds[w[1]].LastImpact = w.Length >= 5 ? Vec(w, 2) : (Vector3?)null;
                        break;
                    case "key":
                        script.RaiseKeyDown((Keys)Enum.Parse(typeof(Keys), w[1], true));
                        Print("key " + w[1]);
                        break;
                    case "frames":
                        int n = int.Parse(w[1], CultureInfo.InvariantCulture);
                        float seconds = w.Length > 2 ? Num(w[2]) : 1f / 60f;
                        for (int i = 0; i < n; i++)
                        {
                            script.RaiseTick(seconds);
                            Print("frame " + ++frame);
                        }
                        break;
                    default:
                        Console.WriteLine("? unknown command: " + w[0]);
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("? " + line + ": " + e.Message);
            }
        }
    }

    // "player X Y Z" or "npc NAME X Y Z": creates the ped on first use, else moves it.
    private static void Place(string[] w)
    {
        string name = w[0].ToLowerInvariant() == "player" ? "player" : w[1];
        Vector3 at = Vec(w, w.Length - 3);
        Ped p;
        if (!Peds.TryGetValue(name, out p))
        {
            Peds[name] = p = new Ped(at);
            if (name == "player") Game.Player.Character = p;
        }
        p.Position = at;
        if (p.WeaponEntity != null) p.WeaponEntity.Position = p.Bones[Bone.SkelRightHand].Position;
    }

    // "weapon PED NAME" for a stock weapon, "weapon PED 0xHASH GROUP" for one the game's list
    // lacks. Anything but bare hands is held as an entity with a muzzle half a metre ahead.
    private static void Give(Ped p, string[] w)
    {
        int hash;
        if (w[2].StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            hash = unchecked((int)uint.Parse(w[2].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            World.WeaponGroups[hash] = (int)Enum.Parse(typeof(WeaponGroup), w[3], true);
        }
        else
        {
            hash = (int)Enum.Parse(typeof(WeaponHash), w[2], true);
        }
        p.Weapon = hash;
        p.WeaponEntity = null;
        if (hash == (int)WeaponHash.Unarmed) return;
        p.WeaponEntity = new Entity(p.Bones[Bone.SkelRightHand].Position);
        p.WeaponEntity.NamedBones.Add(new KeyValuePair<string, Vector3>("gun_muzzle", p.ForwardVector * 0.5f));
    }

    private static void Print(string heading)
    {
        if (World.Drawn.Count == 0) return;
        Console.WriteLine(heading);
        foreach (DrawnItem d in World.Drawn) Console.WriteLine("  " + d);
        World.Drawn.Clear();
    }

    private static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    private static Vector3 Vec(string[] w, int i) { return new Vector3(Num(w[i]), Num(w[i + 1]), Num(w[i + 2])); }
}
