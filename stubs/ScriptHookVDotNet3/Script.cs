// Stand-in for the script hook's Script, ScriptSettings and UI.Notification: only what the script
// calls, and what the host needs to raise its events. See README.md.
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using IniParser;
using IniParser.Model;

namespace GTA
{
    public abstract class Script
    {
        protected Script()
        {
            // The hook loads scripts from its scripts folder, so that is where their files lie.
            BaseDirectory = Path.GetDirectoryName(GetType().Assembly.Location);
        }

        public string BaseDirectory { get; private set; }
        public int Interval { get; set; }

        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;

        /// <summary>Host side: one game frame of the given length. Shots last that frame.</summary>
        public void RaiseTick(float seconds)
        {
            Game.LastFrameTime = seconds;
            if (Tick != null) Tick(this, EventArgs.Empty);
            foreach (Entity e in World.Entities)
            {
                Ped p = e as Ped;
                if (p != null) p.IsShooting = false;
            }
        }

        /// <summary>Host side: a key pressed on the keyboard.</summary>
        public void RaiseKeyDown(Keys key)
        {
            if (KeyDown != null) KeyDown(this, new KeyEventArgs(key));
        }
    }

    public sealed class ScriptSettings
    {
        private readonly IniData _data;

        private ScriptSettings(IniData data) { _data = data; }

        /// <summary>The parsed file; null when there is no such file.</summary>
        public static ScriptSettings Load(string filename)
        {
            if (!File.Exists(filename)) return null;
            return new ScriptSettings(new FileIniDataParser().ReadFile(filename));
        }

        /// <summary>The key's value, or the default when the key is missing or not a T.</summary>
        public T GetValue<T>(string section, string name, T defaultvalue)
        {
            KeyDataCollection keys = _data.Sections[section];
            string value = keys == null ? null : keys[name];
            if (value == null) return defaultvalue;
            try
            {
                return (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException) { return defaultvalue; }
            catch (OverflowException) { return defaultvalue; }
        }
    }
}

namespace GTA.UI
{
    public static class Notification
    {
        public static void PostTicker(string message, bool isImportant, bool cacheMessage)
        {
            World.Drawn.Add(new DrawnItem { Kind = "ticker", Name = message });
        }
    }
}
