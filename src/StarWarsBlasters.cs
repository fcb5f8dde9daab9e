using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

/// <summary>
/// Star Wars Blasters for GTA V.
///
/// Gives the game's gun-like weapons a visible bolt: a thick line from the
/// muzzle to the point the bullet lands, that moves from muzzle to impact
/// over a short flight, lights the muzzle when fired and puts a short
/// coloured light and particle effect on the impact point when it arrives.
/// Damage and ballistics are the game's own and are untouched.
///
/// Shots are taken from the player, optionally from nearby NPCs, and
/// optionally from vehicle weapons.
///
/// Every weapon and every vehicle is sorted into a group (Pistol, MG,
/// VehicleCannon...) - WEAPON_GROUP_* for weapons, a list of cannon models
/// and the vehicle class for vehicles. Press the identify key to be shown
/// the exact [Weapon.x]/[Vehicle.x] keys and group of what is held.
///
/// Settings come from StarWarsBlasters.ini; the toggle key reloads it and
/// switches the effect on or off.
/// </summary>
public class StarWarsBlasters : Script
{
    // ---------------------------------------------------------------- config

    /// <summary>Configured look and behaviour of one thing.</summary>
    private class Cfg
    {
        /// <summary>
        /// Three states, so that an override can inherit the group's setting instead of forcing
        /// one.
        /// </summary>
        public int Enabled = -1;        // -1 not set / 0 off / 1 on
        public bool HasColour;
        public Color Colour = Color.FromArgb(255, 255, 40, 25);
        /// <summary>
        /// Every -1 in this class means "not set" and lets the next level's value through.
        /// </summary>
        public float BoltLength = -1f;
        public float BoltSpeed = -1f;
        public float BoltWidth = -1f;
        public float MinShotInterval = -1f;
        public float MinFlightTime = -1f;
        public int ImpactPtfxEnabled = -1;
        public float MuzzleLightRange = -1f;
        public float MuzzleLightIntensity = -1f;
        public float BoltLightRange = -1f;
        public float BoltLightIntensity = -1f;
        public float ImpactLightRange = -1f;
        public float ImpactLightIntensity = -1f;
        public float ImpactPtfxScale = -1f;
        public string SoundName;
        public string SoundSet;
        public string BaseGroup;        // vehicle section only
        public string[] MuzzleBones;    // vehicle section only
    }

    private string _iniPath;
    private string _logPath;

    private readonly Dictionary<string, Cfg> _groups = new Dictionary<string, Cfg>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Cfg> _weaponOv = new Dictionary<string, Cfg>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Cfg> _vehicleOv = new Dictionary<string, Cfg>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _cannonModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private bool _enabled = true;
    private bool _applyToNpcs = true;
    private bool _applyToVehicles;
    private bool _notify = true;
    private bool _logDiscovered;
    private float _npcRange = 120f;
    private float _maxBoltDistance = 400f;
    private float _flashTime = 0.06f;
    private string _impactAsset = "core";
    private string _impactPtfx = "bul_gen";
    private float _impactScale = 0.6f;
    private bool _impactPtfxGlobal = true;
    private bool _assetLoaded;
    private string[] _muzzleBones;
    private Keys _toggleKey = Keys.I;
    private Keys _identifyKey = Keys.O;

    /// <summary>
    /// These are the groups that can have their own [Group.x] section.
    /// </summary>
    private static readonly string[] GroupNames = new string[]
    {
        "Pistol", "SMG", "AssaultRifle", "MG", "Shotgun", "Sniper",
        "Heavy", "Stungun", "VehicleGun", "VehicleCannon", "Other"
    };

    // Weapon groups that are never a blaster: melee, thrown, utility and
    // environment. These would otherwise fall into "Other".
    private static readonly HashSet<string> Excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Melee", "Unarmed", "Thrown", "PetrolCan", "FireExtinguisher",
        "DigiScanner", "Parachute", "NightVision"
    };

    // ------------------------------------------------------------ live state

    private readonly List<Bolt> _bolts = new List<Bolt>();
    private readonly List<Flash> _flashes = new List<Flash>();
    /// <summary>
    /// Last bolt time per ped handle, in _clock seconds.
    /// </summary>
    private readonly Dictionary<int, float> _lastShot = new Dictionary<int, float>();
    private readonly HashSet<string> _logged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private float _clock;
    private float _cleanupTimer;

    private struct Shot
    {
        public Color Colour;
        public float Length, Speed, Width;
        public bool ImpactPtfx;
        public float MuzzleRange, MuzzleIntensity;
        public float BoltRange, BoltIntensity;
        public float ImpactRange, ImpactIntensity;
        public float ImpactScale;
        public string SoundName, SoundSet;
    }

    private class Bolt
    {
        public Vector3 Start, End, Dir;
        public float Travelled, Total;
        public Shot Shot;
        public bool ImpactDone;
    }

    private class Flash
    {
        public Vector3 Pos;
        public Color Colour;
        public float Range, Intensity, Ttl;
    }

    // ------------------------------------------------------------- lifecycle

    public StarWarsBlasters()
    {
        _iniPath = Path.Combine(BaseDirectory, "StarWarsBlasters.ini");
        if (!File.Exists(_iniPath))
        {
            // Fallback when the file is not beside the script: the game folder's scripts
            // directory.
            _iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts", "StarWarsBlasters.ini");
        }

        LoadIni();
        Tick += OnTick;
        KeyDown += OnKeyDown;
        // Zero runs OnTick every frame. Bolt motion and lights depend on that, because lights last
        // one frame.
        Interval = 0;
    }

    private void LoadIni()
    {
        _groups.Clear();
        _weaponOv.Clear();
        _vehicleOv.Clear();
        _cannonModels.Clear();

        ScriptSettings s = null;
        try { s = ScriptSettings.Load(_iniPath); }
        catch { }

        if (s == null)
        {
            // Without a settings file, only the groups and bones are reset. Overrides and the
            // cannon list stay empty, and the [General] values keep their current ones.
            foreach (string g in GroupNames) _groups[g] = DefaultGroup(g);
            _muzzleBones = DefaultBones();
            return;
        }

        _enabled = s.GetValue<bool>("General", "Enabled", true);
        _applyToNpcs = s.GetValue<bool>("General", "ApplyToNPCs", true);
        _applyToVehicles = s.GetValue<bool>("General", "ApplyToVehicles", false);
        _notify = s.GetValue<bool>("General", "ShowNotifications", true);
        _logDiscovered = s.GetValue<bool>("General", "LogDiscovered", false);
        _npcRange = s.GetValue<float>("General", "NPCRange", 120f);
        _maxBoltDistance = s.GetValue<float>("General", "MaxBoltDistance", 400f);
        _flashTime = s.GetValue<float>("General", "FlashHoldTime", 0.06f);
        _impactAsset = s.GetValue<string>("General", "ImpactPtfxAsset", "core");
        _impactPtfx = s.GetValue<string>("General", "ImpactPtfxName", "bul_gen");
        _impactScale = s.GetValue<float>("General", "ImpactPtfxScale", 0.6f);
        _impactPtfxGlobal = s.GetValue<bool>("General", "ImpactPtfxEnabled", true);
        // Cleared so the asset named by the reloaded file is requested again on the next tick.
        _assetLoaded = false;
        _toggleKey = ParseKey(s.GetValue<string>("General", "ToggleKey", "I"), Keys.I);
        _identifyKey = ParseKey(s.GetValue<string>("General", "IdentifyKey", "O"), Keys.O);
        _muzzleBones = SplitList(s.GetValue<string>("General", "VehicleMuzzleBones", string.Join(",", DefaultBones())));

        foreach (string c in SplitList(s.GetValue<string>("General", "CannonVehicles",
            "khanjali,chernobog,barrage,apc,rhino,minitank,halftrack,anti_aircraft_trailer," +
            "trailersmall2,avenger,bombushka,volatol,akula,valkyrie,savage,insurgent3,tampa3,vetir,thruster")))
        {
            _cannonModels.Add(c);
        }

        foreach (string g in GroupNames)
        {
            Cfg def = DefaultGroup(g);
            Cfg c = ReadCfg(s, "Group." + g, def);
            // A section that exists but leaves Enabled out is not a veto.
            if (c.Enabled < 0) c.Enabled = 1;
            _groups[g] = c;
        }

        foreach (string h in SplitList(s.GetValue<string>("General", "WeaponOverrides", "")))
        {
            _weaponOv[h] = ReadCfg(s, "Weapon." + h);
        }

        foreach (string m in SplitList(s.GetValue<string>("General", "VehicleOverrides", "")))
        {
            Cfg c = ReadCfg(s, "Vehicle." + m);
            c.BaseGroup = s.GetValue<string>("Vehicle." + m, "BaseGroup", "");
            // An empty BaseGroup is stored as null so VehicleGroupFor applies its own rules.
            if (string.IsNullOrEmpty(c.BaseGroup)) c.BaseGroup = null;
            string mb = s.GetValue<string>("Vehicle." + m, "MuzzleBones", "");
            if (!string.IsNullOrEmpty(mb)) c.MuzzleBones = SplitList(mb);
            _vehicleOv[m] = c;
        }
    }

    // Section keys override the [Group.*] defaults; anything left out falls
    // through.
    private Cfg ReadCfg(ScriptSettings s, string sec, Cfg def = null)
    {
        Cfg c = new Cfg();
        bool hasDef = def != null;

        int r = s.GetValue<int>(sec, "R", hasDef ? def.Colour.R : -1);
        int g = s.GetValue<int>(sec, "G", hasDef ? def.Colour.G : -1);
        int b = s.GetValue<int>(sec, "B", hasDef ? def.Colour.B : -1);
        // A colour is only taken when all three channels are present; -1 marks a missing one.
        if (r >= 0 && g >= 0 && b >= 0)
        {
            c.HasColour = true;
            // Out-of-range channels are clamped to 0..255, e.g. 300 becomes 255.
            c.Colour = Color.FromArgb(255, Clamp255(r), Clamp255(g), Clamp255(b));
        }

        // Read twice with opposite defaults: a missing key gives -1 (not
        // set), a present one gives its own value.
        bool on = s.GetValue<bool>(sec, "Enabled", true);
        bool doff = s.GetValue<bool>(sec, "Enabled", false);
        // Worked cases: no key gives on=true, doff=false, so -1. "true" gives 1 and "false" gives
        // 0, because both reads then return the stored value.
        c.Enabled = (on && !doff) ? -1 : (on ? 1 : 0);

        c.BoltLength = s.GetValue<float>(sec, "BoltLength", hasDef ? def.BoltLength : -1f);
        c.BoltSpeed = s.GetValue<float>(sec, "BoltSpeed", hasDef ? def.BoltSpeed : -1f);
        c.BoltWidth = s.GetValue<float>(sec, "BoltWidth", hasDef ? def.BoltWidth : -1f);
        c.MinShotInterval = s.GetValue<float>(sec, "MinShotInterval", hasDef ? def.MinShotInterval : -1f);
        c.MinFlightTime = s.GetValue<float>(sec, "MinFlightTime", hasDef ? def.MinFlightTime : -1f);

        bool pe = s.GetValue<bool>(sec, "ImpactPtfxEnabled", true);
        bool pd = s.GetValue<bool>(sec, "ImpactPtfxEnabled", false);
        // The same two-read trick as Enabled: -1 when the key is absent, otherwise 1 or 0 from the
        // key.
        c.ImpactPtfxEnabled = (pe && !pd) ? -1 : (pe ? 1 : 0);

        c.MuzzleLightRange = s.GetValue<float>(sec, "MuzzleLightRange", hasDef ? def.MuzzleLightRange : -1f);
        c.MuzzleLightIntensity = s.GetValue<float>(sec, "MuzzleLightIntensity", hasDef ? def.MuzzleLightIntensity : -1f);
        c.BoltLightRange = s.GetValue<float>(sec, "BoltLightRange", hasDef ? def.BoltLightRange : -1f);
        c.BoltLightIntensity = s.GetValue<float>(sec, "BoltLightIntensity", hasDef ? def.BoltLightIntensity : -1f);
        c.ImpactLightRange = s.GetValue<float>(sec, "ImpactLightRange", hasDef ? def.ImpactLightRange : -1f);
        c.ImpactLightIntensity = s.GetValue<float>(sec, "ImpactLightIntensity", hasDef ? def.ImpactLightIntensity : -1f);
        // This one ignores def, so a group section without the key stays at -1 and Resolve falls
        // back to the [General] ImpactPtfxScale.
        c.ImpactPtfxScale = s.GetValue<float>(sec, "ImpactPtfxScale", -1f);

        string sn = s.GetValue<string>(sec, "SoundName", "");
        string ss = s.GetValue<string>(sec, "SoundSet", "");
        // A section without it must not erase a default value.
        c.SoundName = string.IsNullOrEmpty(sn) ? (hasDef ? def.SoundName : null) : sn;
        c.SoundSet = string.IsNullOrEmpty(ss) ? (hasDef ? def.SoundSet : null) : ss;
        return c;
    }

    // A stock weapon's colour, and the size every shot starts from before a
    // section of its own changes it.
    private static Cfg DefaultGroup(string g)
    {
        Cfg c = new Cfg();
        c.Enabled = 1;
        c.HasColour = true;

        switch (g)
        {
            case "MG": case "Shotgun": case "Sniper":
            case "Heavy": case "VehicleGun": case "VehicleCannon":
                c.Colour = Color.FromArgb(255, 60, 255, 80); break; // green
            case "Stungun":
                c.Colour = Color.FromArgb(255, 70, 180, 255); break; // blue
            default:
                c.Colour = Color.FromArgb(255, 255, 45, 25); break; // red
        }

        c.BoltLength = 3f;
        c.BoltSpeed = 900f;
        c.BoltWidth = 0.06f;
        c.MinShotInterval = 0.07f;
        c.MinFlightTime = 0.08f;
        c.ImpactPtfxEnabled = 1;
        c.MuzzleLightRange = 4.5f;
        c.MuzzleLightIntensity = 9f;
        c.BoltLightRange = 2.2f;
        c.BoltLightIntensity = 4.5f;
        c.ImpactLightRange = 3f;
        c.ImpactLightIntensity = 6f;
        return c;
    }

    private static string[] DefaultBones()
    {
        return new string[]
        {
            "weapon_1a","weapon_1b","weapon_1c","weapon_1d",
            "weapon_2a","weapon_2b","weapon_2c","weapon_2d",
            "weapon_3a","weapon_3b",
            "weapon_4a","weapon_4b",
            "weapon_5a","weapon_6a",
            "turret_muzzle_1","turret_muzzle_2","turret_muzzle",
            "gun_muzzle","gun_muzzle_2","barrel_1","barrel_2",
            "rocket_1","rocket_2",
            "misc_a","misc_b","misc_c",
            "turret_1_barrel","turret_2_barrel"
        };
    }

    private static Keys ParseKey(string name, Keys fallback)
    {
        Keys k;
        return Enum.TryParse(name, true, out k) ? k : fallback;
    }

    private static int Clamp255(int v) { return v < 0 ? 0 : (v > 255 ? 255 : v); }

    private static string[] SplitList(string csv)
    {
        // An empty or missing list gives an empty array. Blank entries between commas are dropped.
        if (string.IsNullOrEmpty(csv)) return new string[0];
        string[] parts = csv.Split(',');
        List<string> outList = new List<string>();
        for (int i = 0; i < parts.Length; i++)
        {
            string p = parts[i].Trim();
            if (p.Length > 0) outList.Add(p);
        }
        return outList.ToArray();
    }

    // --------------------------------------------------------- identify key

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == _identifyKey) { Identify(); return; }
        if (e.KeyCode != _toggleKey) return;

        bool wasEnabled = _enabled;
        LoadIni();          // edit the INI, press the toggle key, no restart
        // LoadIni has just set _enabled from the file, so the state from before the reload is what
        // gets flipped.
        _enabled = !wasEnabled;
        // Bolts and flashes are cleared on both ON and OFF, so none carry over from the previous
        // settings.
        _bolts.Clear();
        _flashes.Clear();

        if (_notify)
            Notification.PostTicker(_enabled ? "~g~Star Wars Blasters ON~s~  (INI reloaded)" : "~r~Star Wars Blasters OFF", false, true);
    }

    // Says what the player is currently holding - by the key, the hash, the
    // group it resolves to - or what vehicle it is in, and writes it to the
    // log.
    private void Identify()
    {
        Ped p = Game.Player.Character;
        if (p == null || !p.Exists()) return;

        string name; string key;
        if (p.IsInVehicle() && p.CurrentVehicle != null && p.CurrentVehicle.Exists())
        {
            Vehicle v = p.CurrentVehicle;
            key = VehicleKey(v);
            Cfg o;
            _vehicleOv.TryGetValue(key, out o);
            name = "~y~[Vehicle." + key + "]~s~  group ~b~" + VehicleGroupFor(v, o) + "~s~";
            Log("VEHICLE\t" + key + "\tclass=" + v.ClassType);
        }
        else
        {
            uint h = CurrentWeaponHash(p);
            string wk = WeaponKey(h);
            string hex = "0x" + h.ToString("X8");
            name = "~y~[Weapon." + wk + "]~s~  or ~y~[Weapon." + hex + "]~s~  group ~b~" + (WeaponGroupFor(h) ?? "excluded") + "~s~";
            Log("WEAPON\t" + wk + "\t" + hex + "\tgroup=" + (WeaponGroupFor(h) ?? "excluded"));
        }

        if (_notify) Notification.PostTicker(name, false, true);
    }

    private void Log(string line)
    {
        try
        {
            if (_logPath == null)
                _logPath = Path.Combine(Path.GetDirectoryName(_iniPath), "StarWarsBlasters_discovered.log");
            File.AppendAllText(_logPath, line + Environment.NewLine);
        }
        catch { }
    }

    // -------------------------------------------------------------- the loop

    private void OnTick(object sender, EventArgs e)
    {
        float dt = Game.LastFrameTime;
        _clock += dt;

        if (_enabled)
        {
            RequestAsset();

            Ped player = Game.Player.Character;
            if (player != null && player.Exists()) TryFire(player);

            if (_applyToNpcs && player != null && player.Exists())
            {
                Ped[] npcs = World.GetNearbyPeds(player, _npcRange);
                for (int i = 0; i < npcs.Length; i++)
                {
                    Ped p = npcs[i];
                    // The player is skipped here because it was already handled above, so it never
                    // gets two bolts for one shot.
                    if (p != null && p.Exists() && !p.IsPlayer && p.IsAlive) TryFire(p);
                }
            }
        }

        // Bolts and flashes keep updating while disabled. The toggle clears them when it switches.
        UpdateBolts(dt);
        UpdateFlashes(dt);

        _cleanupTimer += dt;
        if (_cleanupTimer > 10f)
        {
            _cleanupTimer = 0f;
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, float> kv in _lastShot)
                if (_clock - kv.Value > 30f) stale.Add(kv.Key);
            for (int i = 0; i < stale.Count; i++) _lastShot.Remove(stale[i]);
        }
    }

    private void RequestAsset()
    {
        // The request is sent every tick until the asset reports it is loaded. Until then, impacts
        // get a light but no particles.
        if (_assetLoaded) return;
        Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET, _impactAsset);
        if (Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, _impactAsset))
            _assetLoaded = true;
    }

    // --------------------------------------------------------- fire detection

    private void TryFire(Ped ped)
    {
        bool inVeh = ped.IsInVehicle();
        if (inVeh && !_applyToVehicles) return;

        Vehicle veh = inVeh ? ped.CurrentVehicle : null;
        if (inVeh && (veh == null || !veh.Exists())) return;

        if (!IsFiring(ped)) return;

        Cfg group, over;
        string gname;

        if (inVeh)
        {
            string key = VehicleKey(veh);
            _vehicleOv.TryGetValue(key, out over);
            gname = VehicleGroupFor(veh, over);
            // A BaseGroup that names no known group falls back to Other.
            if (!_groups.TryGetValue(gname, out group)) group = _groups["Other"];

            if (_logDiscovered && over == null)
                LogOnce("VEHICLE\t" + key + "\tclass=" + veh.ClassType + "\tgroup=" + gname);
        }
        else
        {
            uint h = CurrentWeaponHash(ped);
            // Zero means the native reported no selected weapon.
            if (h == 0u) return;

            string wg = WeaponGroupFor(h);
            if (wg == null) return;
            // Excluded weapons have already returned null above. Any unlisted group maps to Other.
            if (!_groups.TryGetValue(wg, out group)) group = _groups["Other"];

            string key = WeaponKey(h);
            if (!_weaponOv.TryGetValue(key, out over))
                _weaponOv.TryGetValue("0x" + h.ToString("X8"), out over);

            if (_logDiscovered && over == null)
                LogOnce("WEAPON\t" + key + "\t0x" + h.ToString("X8") + "\tgroup=" + wg);
        }

        if (group == null) return;

        // An override's explicit Enabled beats the group's. An unset (-1) override defers to the
        // group.
        int en = (over != null && over.Enabled >= 0) ? over.Enabled : group.Enabled;
        if (en == 0) return;

        Shot s = Resolve(group, over);

        // A held trigger arrives one rate at a time instead of as a solid
        // beam.
        int id = ped.Handle;
        float last;
        // Example: with a 0.07 s gap, any shot from the same ped within 70 ms of its last bolt is
        // dropped. The timestamp is only updated when a bolt is allowed.
        if (_lastShot.TryGetValue(id, out last) && (_clock - last) < MinGap(group, over)) return;
        // The shot is stamped before the muzzle and impact checks, so a shot that is later
        // rejected still counts toward the gap.
        _lastShot[id] = _clock;

        Vector3 from = inVeh ? GetVehicleMuzzle(veh, over) : GetPedMuzzle(ped);
        Vector3 to;
        if (!GetImpact(ped, from, out to)) return;

        float total = Vector3.Distance(from, to);
        // Bolts under 0.1 m or beyond MaxBoltDistance are skipped.
        if (total < 0.1f || total > _maxBoltDistance) return;

        // The bolt is slowed so that it flies for at least the minimum
        // flight time even when the target is point blank.
        float minFlight = MinFlight(group, over);
        if (minFlight > 0f && s.Speed > 0f && total / s.Speed < minFlight)
        {
            // Example: a target 10 m away at 900 m/s would arrive in about 0.011 s. With a minimum
            // flight of 0.08 s the speed becomes 10 / 0.08 = 125 m/s.
            s.Speed = total / minFlight;
        }

        _bolts.Add(new Bolt { Start = from, End = to, Dir = (to - from).Normalized, Total = total, Shot = s });
        AddFlash(from, s.Colour, s.MuzzleRange, s.MuzzleIntensity);

        if (!string.IsNullOrEmpty(s.SoundName))
        {
            Function.Call(Hash.PLAY_SOUND_FROM_COORD, -1, s.SoundName, from.X, from.Y, from.Z, s.SoundSet ?? "", false, 0, false);
        }
    }

    // A negative value means "not set" and falls back to the default.
    private static float MinFlight(Cfg group, Cfg over)
    {
        if (over != null && over.MinFlightTime >= 0f) return over.MinFlightTime;
        return group.MinFlightTime >= 0f ? group.MinFlightTime : 0.08f;
    }

    private static float MinGap(Cfg group, Cfg over)
    {
        if (over != null && over.MinShotInterval >= 0f) return over.MinShotInterval;
        return group.MinShotInterval >= 0f ? group.MinShotInterval : 0.05f;
    }

    // A value in the nearer section wins, then the group's, then the
    // built-in default.
    private static float FirstSet(float over, float group, float fallback)
    {
        return over >= 0f ? over : (group >= 0f ? group : fallback);
    }

    private Shot Resolve(Cfg g, Cfg o)
    {
        Shot s;
        s.Colour = (o != null && o.HasColour) ? o.Colour : (g.HasColour ? g.Colour : Color.FromArgb(255, 255, 45, 25));
        s.Length = FirstSet(o == null ? -1f : o.BoltLength, g.BoltLength, 3f);
        s.Speed = FirstSet(o == null ? -1f : o.BoltSpeed, g.BoltSpeed, 900f);
        s.Width = FirstSet(o == null ? -1f : o.BoltWidth, g.BoltWidth, 0.06f);
        s.MuzzleRange = FirstSet(o == null ? -1f : o.MuzzleLightRange, g.MuzzleLightRange, 4.5f);
        s.MuzzleIntensity = FirstSet(o == null ? -1f : o.MuzzleLightIntensity, g.MuzzleLightIntensity, 9f);
        s.BoltRange = FirstSet(o == null ? -1f : o.BoltLightRange, g.BoltLightRange, 2.2f);
        s.BoltIntensity = FirstSet(o == null ? -1f : o.BoltLightIntensity, g.BoltLightIntensity, 4.5f);
        s.ImpactRange = FirstSet(o == null ? -1f : o.ImpactLightRange, g.ImpactLightRange, 3f);
        s.ImpactIntensity = FirstSet(o == null ? -1f : o.ImpactLightIntensity, g.ImpactLightIntensity, 6f);
        s.ImpactScale = FirstSet(o == null ? -1f : o.ImpactPtfxScale, g.ImpactPtfxScale, _impactScale);

        int pe = (o != null && o.ImpactPtfxEnabled >= 0) ? o.ImpactPtfxEnabled : (g.ImpactPtfxEnabled >= 0 ? g.ImpactPtfxEnabled : 1);
        // The [General] ImpactPtfxEnabled switch turns particles off for every group and override.
        s.ImpactPtfx = pe != 0 && _impactPtfxGlobal;

        s.SoundName = (o != null && !string.IsNullOrEmpty(o.SoundName)) ? o.SoundName : g.SoundName;
        s.SoundSet = (o != null && !string.IsNullOrEmpty(o.SoundSet)) ? o.SoundSet : g.SoundSet;
        return s;
    }

    // -------------------------------------------------------- classification

    private void LogOnce(string line)
    {
        // HashSet.Add returns false for a line already seen, so each discovery is written once per
        // session.
        if (!_logged.Add(line)) return;
        Log(line);
    }

    private static bool IsFiring(Ped ped)
    {
        return Function.Call<bool>(Hash.IS_PED_SHOOTING, ped);
    }

    private static uint CurrentWeaponHash(Ped ped)
    {
        // The native returns a signed int. Casting to uint keeps hashes with the top bit set
        // positive, so they match the "0x%08X" keys.
        return (uint)Function.Call<int>(Hash.GET_SELECTED_PED_WEAPON, ped);
    }

    // The enum name when the weapon is a known one, the hash otherwise.
    private static string WeaponKey(uint hash)
    {
        string n = ((WeaponHash)(int)hash).ToString();
        long num;
        // For a hash with no WeaponHash name, Enum.ToString returns the number as digits, e.g.
        // "-1234567". That parses as a number, so the hex form is used as the key instead.
        return long.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out num)
            ? "0x" + hash.ToString("X8") : n;
    }

    // Which WEAPON_GROUP_* a weapon falls in, judged by the game's own
    // weapon data, so a mod gun lands in the right one instead of being
    // guessed.
    private static string WeaponGroupFor(uint wHash)
    {
        if (wHash == 0u) return null;
        int g = Function.Call<int>(Hash.GET_WEAPONTYPE_GROUP, wHash);
        string name = ((WeaponGroup)g).ToString();
        // Melee, thrown and similar groups return null, which makes TryFire ignore the shot.
        if (Excluded.Contains(name)) return null;

        for (int i = 0; i < GroupNames.Length; i++)
        {
            // GroupNames must be spelled like the WeaponGroup enum names for a stock group to
            // match here.
            if (string.Equals(GroupNames[i], name, StringComparison.OrdinalIgnoreCase))
                return GroupNames[i];
        }
        // Any weapon group that is not listed and not excluded is drawn with the Other settings.
        return "Other";
    }

    // The model's display name ("KURUMA2"), or its hash when the game gives
    // none back.
    private static string VehicleKey(Vehicle v)
    {
        try
        {
            string n = Function.Call<string>(Hash.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL, v.Model.Hash);
            if (!string.IsNullOrEmpty(n)) return n;
        }
        catch { }
        return "0x" + ((uint)v.Model.Hash).ToString("X8");
    }

    private string VehicleGroupFor(Vehicle v, Cfg over)
    {
        // An explicit BaseGroup in a vehicle override beats the cannon list and the vehicle class.
        if (over != null && !string.IsNullOrEmpty(over.BaseGroup)) return over.BaseGroup;
        string key = VehicleKey(v);
        if (_cannonModels.Contains(key)) return "VehicleCannon";
        // Armed vehicles outside the Military class and the cannon list are drawn as VehicleGun.
        if (v.ClassType != VehicleClass.Military) return "VehicleGun";
        // A military vehicle that is not in the list still counts as a
        // cannon.
        return "VehicleCannon";
    }

    // The first of the listed bones the vehicle has; without any, a point
    // three metres ahead of it.
    private Vector3 GetVehicleMuzzle(Vehicle v, Cfg over)
    {
        // An override's own bone list replaces the global list entirely; the two lists are not
        // merged.
        string[] bones = (over != null && over.MuzzleBones != null) ? over.MuzzleBones : _muzzleBones;
        for (int i = 0; i < bones.Length; i++)
        {
            int idx = Function.Call<int>(Hash.GET_ENTITY_BONE_INDEX_BY_NAME, v, bones[i]);
            // Bone index -1 means the model lacks that bone, so the next name is tried.
            if (idx != -1)
                return Function.Call<Vector3>(Hash.GET_WORLD_POSITION_OF_ENTITY_BONE, v, idx);
        }
        return v.Position + v.ForwardVector * 3f;
    }

    // Muzzle, then the weapon itself, then a point in front of the hand. The
    // spawn has to come from where the gun is: GET_PED_LAST_WEAPON_IMPACT_COORD
    // describes where the round lands.
    private Vector3 GetPedMuzzle(Ped ped)
    {
        int wHandle = Function.Call<int>(Hash.GET_CURRENT_PED_WEAPON_ENTITY_INDEX, ped);
        if (wHandle != 0)
        {
            int idx = Function.Call<int>(Hash.GET_ENTITY_BONE_INDEX_BY_NAME, wHandle, "gun_muzzle");
            if (idx != -1)
                return Function.Call<Vector3>(Hash.GET_WORLD_POSITION_OF_ENTITY_BONE, wHandle, idx);
            // A weapon without a gun_muzzle bone uses the weapon entity's origin.
            return Function.Call<Vector3>(Hash.GET_ENTITY_COORDS, wHandle, true);
        }
        return ped.Bones[Bone.SkelRightHand].Position + ped.ForwardVector * 0.4f;
    }

    // Where this shot actually landed, so the bolt can stop there; without
    // one, a point half the maximum bolt distance straight ahead.
    private bool GetImpact(Ped ped, Vector3 muzzle, out Vector3 impact)
    {
        OutputArgument oa = new OutputArgument();
        if (Function.Call<bool>(Hash.GET_PED_LAST_WEAPON_IMPACT_COORD, ped, oa))
        {
            impact = oa.GetResult<Vector3>();
            // A zero coordinate is treated as no impact and falls through to the straight-ahead
            // point.
            if (impact != Vector3.Zero) return true;
        }

        Vector3 fwd = (ped.IsInVehicle() && ped.CurrentVehicle != null) ? ped.CurrentVehicle.ForwardVector : ped.ForwardVector;
        // Example: with MaxBoltDistance 400, the fallback end is 200 m ahead. This stays within
        // the range check in TryFire.
        impact = muzzle + fwd * _maxBoltDistance * 0.5f;
        // This method never returns false; the fallback always supplies an end point.
        return true;
    }

    // -------------------------------------------------------------- drawing

    private void AddFlash(Vector3 pos, Color c, float range, float intensity)
    {
        _flashes.Add(new Flash { Pos = pos, Colour = c, Range = range, Intensity = intensity, Ttl = _flashTime });
    }

    private void UpdateFlashes(float dt)
    {
        for (int i = _flashes.Count - 1; i >= 0; i--)
        {
            Flash f = _flashes[i];
            f.Ttl -= dt;
            if (f.Ttl <= 0f) { _flashes.RemoveAt(i); continue; }
            // Re-sent every frame: a light is only lit for one frame at a
            // time, so a flash that lives two frames has to be drawn twice.
            World.DrawLightWithRange(f.Pos, f.Colour, f.Range, f.Intensity);
        }
    }

    private void UpdateBolts(float dt)
    {
        for (int i = _bolts.Count - 1; i >= 0; i--)
        {
            Bolt b = _bolts[i];
            b.Travelled += b.Shot.Speed * dt;

            bool arrived = b.Travelled >= b.Total;
            // Once the bolt has arrived, the head is held at the impact point rather than
            // overshooting it.
            float head = arrived ? b.Total : b.Travelled;
            // Example: 1 m into a 3 m bolt, head = 1 and tail is clamped to 0. The bolt grows out
            // of the muzzle instead of starting behind it.
            float tail = Math.Max(0f, head - b.Shot.Length);

            Vector3 headPos = b.Start + b.Dir * head;
            Vector3 tailPos = b.Start + b.Dir * tail;

            DrawThickLine(tailPos, headPos, b.Shot.Colour, b.Shot.Width);
            World.DrawLightWithRange(headPos, b.Shot.Colour, b.Shot.BoltRange, b.Shot.BoltIntensity);

            if (arrived)
            {
                // The bolt is removed in the same pass, so the impact fires exactly once.
                if (!b.ImpactDone) { SpawnImpact(b); b.ImpactDone = true; }
                _bolts.RemoveAt(i);
            }
        }
    }

    // A bright core and four offset lines rather than one, because a single
    // line is too thin to read.
    private void DrawThickLine(Vector3 a, Vector3 b, Color c, float width)
    {
        Vector3 fwd = (b - a).Normalized;
        // A nearly vertical bolt would give an almost zero cross product with WorldUp. A
        // horizontal reference is used instead.
        Vector3 up = Math.Abs(fwd.Z) > 0.9f ? Vector3.RelativeRight : Vector3.WorldUp;
        Vector3 side = (Vector3.Cross(fwd, up).Normalized) * width;
        // The second offset is at right angles to both the bolt and the first offset, giving four
        // lines around the core.
        Vector3 side2 = (Vector3.Cross(fwd, side).Normalized) * width;

        // The core is the colour lightened by 120 per channel and capped at 255. Example: red
        // 255,45,25 becomes 255,165,145.
        Color core = Color.FromArgb(255, Math.Min(255, c.R + 120), Math.Min(255, c.G + 120), Math.Min(255, c.B + 120));

        World.DrawLine(a, b, core);
        World.DrawLine(a + side, b + side, c);
        World.DrawLine(a - side, b - side, c);
        World.DrawLine(a + side2, b + side2, c);
        World.DrawLine(a - side2, b - side2, c);
    }

    private void SpawnImpact(Bolt b)
    {
        AddFlash(b.End, b.Shot.Colour, b.Shot.ImpactRange, b.Shot.ImpactIntensity);

        if (!b.Shot.ImpactPtfx) return;
        // Particles need the asset to be loaded. The coloured impact light above is still added
        // regardless.
        if (!_assetLoaded) return; // asset not loaded yet

        Function.Call(Hash.USE_PARTICLE_FX_ASSET, _impactAsset);
        Function.Call(Hash.SET_PARTICLE_FX_NON_LOOPED_COLOUR, b.Shot.Colour.R / 255f, b.Shot.Colour.G / 255f, b.Shot.Colour.B / 255f);
        Function.Call(Hash.SET_PARTICLE_FX_NON_LOOPED_ALPHA, 1f);
        Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD, _impactPtfx,
            b.End.X, b.End.Y, b.End.Z, 0f, 0f, 0f, b.Shot.ImpactScale, false, false, false);
    }
}
