/*
 * The window themes offered in the theme menu, keyed as veldevel/Properties/Settings.cs keys them.
 * The chosen key is kept in Settings and saved, so the next start shows the same theme.
 */
using System.Runtime.InteropServices;
using veldevel.Properties;

namespace veldevel.Forms.CDRAnalyzer
{
    internal static class ThemeCatalog
    {
        internal sealed class Theme
        {
            public Theme(string key, string displayName, Color backColor, Color foreColor)
            {
                Key = key;
                DisplayName = displayName;
                BackColor = backColor;
                ForeColor = foreColor;
            }

            public string Key { get; }
            public string DisplayName { get; }
            public Color BackColor { get; }
            public Color ForeColor { get; }
        }

        public static IReadOnlyList<Theme> Items { get; } = new[]
        {
            new Theme(App.UiText.DefaultThemeKey(), App.UiText.DefaultThemeKey(), SystemColors.Control, SystemColors.ControlText),
            new Theme(App.UiText.dyd(), App.UiText.dyd(), Color.FromArgb(226, 236, 248), Color.Black),
            new Theme(App.UiText.dyc(), App.UiText.dyf(), Color.FromArgb(45, 45, 48), Color.WhiteSmoke),
        };

        public static string CurrentKey => Settings.Default.SelectedThemeKey;

        /// <summary>
        /// An unknown key falls back to the first theme. A changed key is saved, the form takes the
        /// theme's colours, and containers drop colours set by an earlier theme so that they take
        /// the new ones from the form.
        /// </summary>
        public static void ApplyTheme(string key, Form form)
        {
            var theme = Items.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase)) ?? Items[0];
            if (theme.Key != Settings.Default.SelectedThemeKey)
            {
                Settings.Default.SelectedThemeKey = theme.Key;
                Settings.Default.Save();
            }
            form.BackColor = theme.BackColor;
            form.ForeColor = theme.ForeColor;
            ResetContainerColors(form);
        }

        private static void ResetContainerColors(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is Panel || control is GroupBox || control is SplitContainer || control is TabControl || control is TabPage)
                    control.ResetBackColor();
                ResetContainerColors(control);
            }
        }
    }

    internal static class ThemeInterop
    {
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string appName, string idList);

        /// <summary>Switches off the visual style of a control so its own colours show; without uxtheme nothing changes.</summary>
        public static void ApplyWindowTheme(Control control)
        {
            try
            {
                SetWindowTheme(control.Handle, string.Empty, string.Empty);
            }
            catch (DllNotFoundException)
            {
            }
        }
    }
}
