/*
 * Keeps one user setting, a theme key, in a small key=value text file under the roaming
 * application-data folder. A single shared instance is loaded once, when the class is first
 * touched, and is reached through Default. ThemeName turns the stored key into a display value and
 * back, and Save writes the current key out. Loading and saving never throw: a failed load leaves
 * the default key, and a failed save loses the write.
 */
using System;
using System.IO;

namespace veldevel.Properties
{
    internal sealed class Settings
    {
        /// <summary>
        /// The static initializer runs LoadFromFile once, so every caller shares one object, and
        /// edits made to the file after that are not read again.
        /// </summary>
        private static readonly Settings _instance = LoadFromFile();

        public string SelectedThemeKey { get; set; } = App.UiText.dyd();

        public static Settings Default { get { return _instance; } }


        public string ThemeName
        {
            get
            {
                // One particular stored key is reported under a different name, matched without
                // regard to case. Any other non-blank key passes through unchanged, and a blank
                // key gives the default.
                if (String.Equals(SelectedThemeKey, App.UiText.dyc(), StringComparison.OrdinalIgnoreCase))
                    return App.UiText.dyf();
                else if (!String.IsNullOrWhiteSpace(SelectedThemeKey))
                    return SelectedThemeKey;
                else
                    return App.UiText.dyd();
            }
            // Null or blank input resets the key to the default, so this setter never leaves
            // SelectedThemeKey blank.
            set { SelectedThemeKey = String.IsNullOrWhiteSpace(value) ? App.UiText.dyd() : value; }
        }

        private static string SettingsPath
        {
            get
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    App.UiText.dsj());
                return Path.Combine(folder, App.UiText.fyu());
            }
        }

        private static Settings LoadFromFile()
        {
            var s = new Settings();
            try
            {
                string p = SettingsPath;
                if (!File.Exists(p)) return s;
                foreach (var line in File.ReadAllLines(p))
                {
                    // Blank lines and lines that begin with a fixed prefix are skipped before
                    // parsing.
                    if (String.IsNullOrWhiteSpace(line) || line.StartsWith(App.UiText.eqj(), StringComparison.Ordinal)) continue;
                    int eq = line.IndexOf('=');
                    // A result of -1 means there is no '=' and 0 means the key is empty; both
                    // kinds of line are ignored.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    // Either of two key names sets the theme, compared without regard to case. If
                    // the file holds several such lines, the last one wins.
                    if (key.Equals(App.UiText.fyv(), StringComparison.OrdinalIgnoreCase) ||
                        key.Equals(App.UiText.fyw(), StringComparison.OrdinalIgnoreCase))
                        s.SelectedThemeKey = String.IsNullOrWhiteSpace(val) ? App.UiText.dyd() : val;
                }
            }
            catch { /* corrupt or locked file => fall back to default */ }
            return s;
        }

        public void Save()
        {
            try
            {
                string p = SettingsPath;
                string dir = System.IO.Path.GetDirectoryName(p);
                if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Overwrites the whole file with a single prefixed line, so any other lines that
                // were in the file are dropped.
                File.WriteAllText(p, App.UiText.fyx() + (SelectedThemeKey ?? App.UiText.dyd()) + Environment.NewLine);
            }
            catch { /* silently swallow – best-effort persistence */ }
        }
    }
}
