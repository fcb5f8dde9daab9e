// Stand-in for the game's world as the script hook shows it: a small world of peds, weapons and
// vehicles that the host (the example, the tests) sets up, and a record of what was drawn, lit,
// played or posted. Only the members the script calls, and what the host needs. See README.md.
using System.Collections.Generic;
using System.Drawing;
using GTA.Math;

namespace GTA
{
    public enum Bone { SkelRightHand }

    public enum VehicleClass { Sedans, Sports, Emergency, Military, Boats, Helicopters, Planes }

    // Values are the joaat hashes of the weapons' names ("weapon_pistol"...).
    public enum WeaponHash
    {
        Unarmed = -1569615261, Knife = -1716189206, Pistol = 453432689, SMG = 736523883,
        AssaultRifle = -1074790547, MG = -1660422300, PumpShotgun = 487013001,
        SniperRifle = 100416529, RPG = -1312131151, StunGun = 911657153, Grenade = -1813897027
    }

    public enum WeaponGroup
    {
        Pistol = 1, SMG, AssaultRifle, MG, Shotgun, Sniper, Heavy, Stungun, Melee, Unarmed,
        Thrown, PetrolCan, FireExtinguisher, DigiScanner, Parachute, NightVision
    }

    public struct Model
    {
        public int Hash;

        public Model(int hash) { Hash = hash; }
    }

    public class EntityBone
    {
        private readonly Entity _owner;
        private readonly Vector3 _offset;

        public EntityBone(Entity owner, Vector3 offset)
        {
            _owner = owner; _offset = offset;
        }

        public Vector3 Position { get { return _owner.Position + _offset; } }
    }

    // Anything with a handle: a ped, a vehicle, a weapon held in a hand.
    public class Entity
    {
        private static int _nextHandle = 1;

        public readonly int Handle = _nextHandle++;
        public Vector3 Position;
        public Vector3 ForwardVector = new Vector3(0f, 1f, 0f);
        /// <summary>Named bones (gun_muzzle, weapon_1a...) with their offsets from Position.</summary>
        public readonly List<KeyValuePair<string, Vector3>> NamedBones = new List<KeyValuePair<string, Vector3>>();

        public Entity(Vector3 position)
        {
            Position = position;
            World.Entities.Add(this);
        }

        public bool Exists() { return World.Entities.Contains(this); }
    }

    public class Ped : Entity
    {
        public bool IsAlive = true;
        public int Weapon = (int)WeaponHash.Unarmed;
        /// <summary>The weapon object in the hand; null when none is drawn.</summary>
        public Entity WeaponEntity;
        /// <summary>Fired in this frame; the frame's end clears it.</summary>
        public bool IsShooting;
        /// <summary>Where the last round landed; null when it hit nothing.</summary>
        public Vector3? LastImpact;
        public Vehicle CurrentVehicle;
        public readonly Dictionary<Bone, EntityBone> Bones = new Dictionary<Bone, EntityBone>();

        public Ped(Vector3 position) : base(position)
        {
            Bones[Bone.SkelRightHand] = new EntityBone(this, new Vector3(0.25f, 0.1f, 0.3f));
        }

        public bool IsPlayer { get { return Game.Player.Character == this; } }

        public bool IsInVehicle() { return CurrentVehicle != null; }
    }

    public class Vehicle : Entity
    {
        public readonly Model Model;
        public readonly string DisplayName;
        public readonly VehicleClass ClassType;

        public Vehicle(string displayName, VehicleClass classType, Vector3 position) : base(position)
        {
            DisplayName = displayName;
            ClassType = classType;
            Model = new Model(Game.GenerateHash(displayName));
        }
    }

    public sealed class Player
    {
        public Ped Character;
    }

    public static class Game
    {
        public static readonly Player Player = new Player();
        /// <summary>Seconds the last frame took; the host sets it before each tick.</summary>
        public static float LastFrameTime;

        // Jenkins one-at-a-time over the lower-case name, as the game hashes its names.
        public static int GenerateHash(string name)
        {
            uint h = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                h += c; h += h << 10; h ^= h >> 6;
            }
            h += h << 3; h ^= h >> 11; h += h << 15;
            return (int)h;
        }
    }

    /// <summary>One thing the script drew, lit, played or posted.</summary>
    public sealed class DrawnItem
    {
        public string Kind;             // line, light, ptfx, sound, ticker
        public Vector3 From, To;
        public Color Colour;
        public float Range, Intensity;  // a ptfx's scale is its Intensity
        public string Name;             // ptfx asset/name, sound name and set, ticker text

        public override string ToString()
        {
            string rgb = Colour.R + "," + Colour.G + "," + Colour.B;
            switch (Kind)
            {
                case "line": return "line " + From + " -> " + To + " " + rgb;
                case "light": return "light " + From + " " + rgb + " range " + Range + " intensity " + Intensity;
                case "ptfx": return "ptfx " + Name + " " + From + " " + rgb + " scale " + Intensity;
                case "sound": return "sound " + Name + " " + From;
                default: return Kind + " " + Name;
            }
        }
    }

    public static class World
    {
        public static readonly List<Entity> Entities = new List<Entity>();
        /// <summary>What the script has drawn since the host last cleared it.</summary>
        public static readonly List<DrawnItem> Drawn = new List<DrawnItem>();
        /// <summary>The game's weapon data: weapon hash to its group.</summary>
        public static readonly Dictionary<int, int> WeaponGroups = new Dictionary<int, int>();
        /// <summary>Particle assets requested so far; a request loads its asset at once.</summary>
        internal static readonly HashSet<string> LoadedAssets = new HashSet<string>();

        private static readonly Dictionary<WeaponHash, WeaponGroup> Stock = new Dictionary<WeaponHash, WeaponGroup>
        {
            { WeaponHash.Unarmed, WeaponGroup.Unarmed }, { WeaponHash.Knife, WeaponGroup.Melee },
            { WeaponHash.Pistol, WeaponGroup.Pistol }, { WeaponHash.SMG, WeaponGroup.SMG },
            { WeaponHash.AssaultRifle, WeaponGroup.AssaultRifle }, { WeaponHash.MG, WeaponGroup.MG },
            { WeaponHash.PumpShotgun, WeaponGroup.Shotgun }, { WeaponHash.SniperRifle, WeaponGroup.Sniper },
            { WeaponHash.RPG, WeaponGroup.Heavy }, { WeaponHash.StunGun, WeaponGroup.Stungun },
            { WeaponHash.Grenade, WeaponGroup.Thrown }
        };

        static World() { Clear(); }

        /// <summary>Empties the world and gives the weapon table back its stock weapons.</summary>
        public static void Clear()
        {
            Entities.Clear();
            Drawn.Clear();
            LoadedAssets.Clear();
            Game.Player.Character = null;
            WeaponGroups.Clear();
            foreach (KeyValuePair<WeaponHash, WeaponGroup> w in Stock) WeaponGroups[(int)w.Key] = (int)w.Value;
        }

        public static Ped[] GetNearbyPeds(Ped ped, float radius)
        {
            // The ped itself is among them; the script skips the player on its own.
            List<Ped> near = new List<Ped>();
            foreach (Entity e in Entities)
            {
                Ped p = e as Ped;
                if (p != null && Vector3.Distance(p.Position, ped.Position) <= radius) near.Add(p);
            }
            return near.ToArray();
        }

        public static void DrawLine(Vector3 from, Vector3 to, Color colour)
        {
            Drawn.Add(new DrawnItem { Kind = "line", From = from, To = to, Colour = colour });
        }

        public static void DrawLightWithRange(Vector3 position, Color colour, float range, float intensity)
        {
            Drawn.Add(new DrawnItem { Kind = "light", From = position, Colour = colour, Range = range, Intensity = intensity });
        }
    }
}
