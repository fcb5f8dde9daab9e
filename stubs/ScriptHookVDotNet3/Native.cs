// Stand-in for the script hook's GTA.Native: the natives the script calls, each answered from the
// stand-in's World, and the drawing ones recorded in World.Drawn. See README.md.
using System;
using System.Drawing;
using GTA.Math;

namespace GTA.Native
{
    /// <summary>
    /// The members here carry only their ordinal values, unlike the script hook's Hash enum, whose
    /// values are the natives' own hashes.
    /// </summary>
    public enum Hash
    {
        IS_PED_SHOOTING, GET_SELECTED_PED_WEAPON, GET_WEAPONTYPE_GROUP, GET_DISPLAY_NAME_FROM_VEHICLE_MODEL,
        GET_ENTITY_BONE_INDEX_BY_NAME, GET_WORLD_POSITION_OF_ENTITY_BONE, GET_CURRENT_PED_WEAPON_ENTITY_INDEX,
        GET_ENTITY_COORDS, GET_PED_LAST_WEAPON_IMPACT_COORD, REQUEST_NAMED_PTFX_ASSET, HAS_NAMED_PTFX_ASSET_LOADED,
        USE_PARTICLE_FX_ASSET, SET_PARTICLE_FX_NON_LOOPED_COLOUR, SET_PARTICLE_FX_NON_LOOPED_ALPHA,
        START_PARTICLE_FX_NON_LOOPED_AT_COORD, PLAY_SOUND_FROM_COORD
    }

    public class InputArgument
    {
        internal object Value;

        public static implicit operator InputArgument(int v) { return new InputArgument { Value = v }; }
        public static implicit operator InputArgument(uint v) { return new InputArgument { Value = unchecked((int)v) }; }
        public static implicit operator InputArgument(float v) { return new InputArgument { Value = v }; }
        public static implicit operator InputArgument(bool v) { return new InputArgument { Value = v }; }
        public static implicit operator InputArgument(string v) { return new InputArgument { Value = v }; }
        public static implicit operator InputArgument(Entity v) { return new InputArgument { Value = v }; }
    }

    public class OutputArgument : InputArgument
    {
        public T GetResult<T>() { return (T)Value; }
    }

    public static class Function
    {
        // The particle asset and colour set for the next non-looped effect.
        private static string _ptfxAsset;
        private static Color _ptfxColour = Color.White;

        public static void Call(Hash hash, params InputArgument[] args) { Native(hash, args); }

        public static T Call<T>(Hash hash, params InputArgument[] args) { return (T)Native(hash, args); }

        private static object Native(Hash hash, InputArgument[] a)
        {
            switch (hash)
            {
                case Hash.IS_PED_SHOOTING:
                    return PedOf(a[0]).IsShooting;
                case Hash.GET_SELECTED_PED_WEAPON:
                    return PedOf(a[0]).Weapon;
                case Hash.GET_WEAPONTYPE_GROUP:
                    int group;
                    World.WeaponGroups.TryGetValue((int)a[0].Value, out group);
                    return group;
                case Hash.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL:
                    foreach (Entity e in World.Entities)
                    {
                        Vehicle v = e as Vehicle;
                        if (v != null && v.Model.Hash == (int)a[0].Value) return v.DisplayName;
                    }
                    return "";
                case Hash.GET_ENTITY_BONE_INDEX_BY_NAME:
                    return EntityOf(a[0]).NamedBones.FindIndex(b => b.Key == (string)a[1].Value);
                case Hash.GET_WORLD_POSITION_OF_ENTITY_BONE:
                    Entity owner = EntityOf(a[0]);
                    return owner.Position + owner.NamedBones[(int)a[1].Value].Value;
                case Hash.GET_CURRENT_PED_WEAPON_ENTITY_INDEX:
                    Entity weapon = PedOf(a[0]).WeaponEntity;
                    return weapon == null ? 0 : weapon.Handle;
                case Hash.GET_ENTITY_COORDS:
                    return EntityOf(a[0]).Position;
                case Hash.GET_PED_LAST_WEAPON_IMPACT_COORD:
                    Vector3? impact = PedOf(a[0]).LastImpact;
                    a[1].Value = impact ?? Vector3.Zero;
                    return impact.HasValue;
                // A request here loads the asset at once, so the next HAS_NAMED_PTFX_ASSET_LOADED
                // is already true; in the game an asset streams in over time and that check can
                // stay false for some frames.
                case Hash.REQUEST_NAMED_PTFX_ASSET:
                    World.LoadedAssets.Add((string)a[0].Value);
                    return null;
                case Hash.HAS_NAMED_PTFX_ASSET_LOADED:
                    return World.LoadedAssets.Contains((string)a[0].Value);
                case Hash.USE_PARTICLE_FX_ASSET:
                    _ptfxAsset = (string)a[0].Value;
                    return null;
                case Hash.SET_PARTICLE_FX_NON_LOOPED_COLOUR:
                    _ptfxColour = Color.FromArgb(_ptfxColour.A, Channel(a[0]), Channel(a[1]), Channel(a[2]));
                    return null;
                case Hash.SET_PARTICLE_FX_NON_LOOPED_ALPHA:
                    _ptfxColour = Color.FromArgb(Channel(a[0]), _ptfxColour);
                    return null;
                case Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD:
                    World.Drawn.Add(new DrawnItem
                    {
                        Kind = "ptfx", Name = _ptfxAsset + "/" + a[0].Value, From = At(a, 1),
                        Colour = _ptfxColour, Intensity = (float)a[7].Value
                    });
                    // The colour and asset hold for the next effect only.
                    _ptfxColour = Color.White;
                    _ptfxAsset = null;
                    return null;
                case Hash.PLAY_SOUND_FROM_COORD:
                    World.Drawn.Add(new DrawnItem { Kind = "sound", Name = a[1].Value + " " + a[5].Value, From = At(a, 2) });
                    return null;
            }
            // Any native not listed above throws, while the hook's Function.Call passes every
            // native through to the game.
            throw new NotSupportedException("The stand-in does not answer " + hash);
        }

        private static Entity EntityOf(InputArgument a)
        {
            return a.Value as Entity ?? World.Entities.Find(e => e.Handle == (int)a.Value);
        }

        private static Ped PedOf(InputArgument a) { return (Ped)EntityOf(a); }

        private static Vector3 At(InputArgument[] a, int i)
        {
            return new Vector3((float)a[i].Value, (float)a[i + 1].Value, (float)a[i + 2].Value);
        }

        private static int Channel(InputArgument a) { return (int)System.Math.Round((float)a.Value * 255f); }
    }
}
