/*
 * Maps each named palette entry to a dark and a light value and writes the chosen set into a
 * resource dictionary, as frozen brushes plus one number. UiPrefs.Theme decides which set is used,
 * and when it is neither "dark" nor "light" the Windows app-theme setting in the registry decides.
 * Apply and ColorOf both decide at call time, so a theme change only shows after Apply runs again
 * on each resource dictionary.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace NitroMethod
{
    /// <summary>
    /// The two color palettes — dark and light. Every window's resources
    /// hold BRUSHES (SolidColorBrush), not raw colors, written by Apply().
    /// </summary>
    internal static class Themes
    {
        /// <summary>
        /// Slot 0 is the dark value and slot 1 the light one, written in a format ColorConverter
        /// accepts. Eight-digit entries carry an alpha byte first. "Glow" is the only numeric
        /// entry, and Apply special-cases it by name. Any other non-color entry would be passed to
        /// ColorConverter and fail there.
        /// </summary>
        private static readonly Dictionary<string, string[]> Palette = new Dictionary<string, string[]>
        {
            // key        dark       light
            { "Bg",          new[] { "#07070B", "#F4F5F9" } },
            { "Surface",     new[] { "#111118", "#FFFFFF" } },
            { "Surface2",    new[] { "#181822", "#F0F1F6" } },
            { "Line",        new[] { "#262634", "#E0E2EB" } },
            { "LineStrong",  new[] { "#3A3A52", "#C7CAD8" } },
            { "Text",        new[] { "#F2F2F8", "#15151F" } },
            { "Muted",       new[] { "#9393AA", "#5A5D72" } },
            { "Faint",       new[] { "#62627A", "#8A8DA2" } },
            { "Cyan",        new[] { "#27E3FF", "#008FB0" } },
            { "Pink",        new[] { "#FF2E93", "#E0157A" } },
            { "Ok",          new[] { "#2FD47F", "#0E9F5A" } },
            { "LinkText",    new[] { "#D6D6E4", "#2A2A3A" } },
            { "Hover",       new[] { "#14FFFFFF", "#0D000000" } },
            { "DropFill",    new[] { "#05FFFFFF", "#05000000" } },
            { "DropActive",  new[] { "#14FF2E93", "#14E0157A" } },
            { "PinkTint",    new[] { "#14FF2E93", "#14E0157A" } },
            { "CyanTint",    new[] { "#1427E3FF", "#14008FB0" } },
            { "ErrBg",       new[] { "#14FF5D6C", "#12D6364A" } },
            { "ErrBorder",   new[] { "#4DFF5D6C", "#55D6364A" } },
            { "ErrText",     new[] { "#FFB3BB", "#B42335" } },
            { "ErrDetail",   new[] { "#C98C94", "#8E4A54" } },
            { "Amber",       new[] { "#FFB547", "#B86E00" } },
            { "Danger",      new[] { "#FF5D6C", "#D6364A" } },
            { "Glow",        new[] { "0.10", "0.05" } },   // numbers, not colors
        };

        /// <summary>
        /// Returns true when AppsUseLightTheme is the integer 0, and false for any other integer. A
        /// missing key, a missing or non-integer value, or any exception while reading falls
        /// through to dark.
        /// </summary>
        public static bool SystemIsDark()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                    if (value is int) return (int)value == 0;
                }
            }
            catch { }
            return true;   // default: dark
        }

        public static bool IsDark
        {
            get
            {
                // Only the exact strings "dark" and "light" force a palette. "system" and any
                // other value fall through to the registry, which is queried again on every read
                // of this property.
                if (UiPrefs.Theme == "dark") return true;
                if (UiPrefs.Theme == "light") return false;
                return SystemIsDark();
            }
        }

        public static Color ColorOf(string key)
        {
            // Throws KeyNotFoundException for a key that is not in Palette.
            string[] pair = Palette[key];
            return (Color)ColorConverter.ConvertFromString(IsDark ? pair[0] : pair[1]);
        }

        /// <summary>Writes the whole palette into a window's resources.</summary>
        public static void Apply(ResourceDictionary resources)
        {
            // Read once before the loop, so one Apply makes a single registry query and takes
            // every entry from the same palette.
            bool dark = IsDark;
            foreach (KeyValuePair<string, string[]> entry in Palette)
            {
                string value = dark ? entry.Value[0] : entry.Value[1];
                if (entry.Key == "Glow")
                {
                    // InvariantCulture makes "0.10" parse as 0.1 even where the current culture
                    // uses a decimal comma.
                    resources[entry.Key] = double.Parse(value, CultureInfo.InvariantCulture);
                }
                else
                {
                    SolidColorBrush brush = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(value));
                    // A frozen brush cannot be modified and can be used from threads other than
                    // the one that created it.
                    brush.Freeze();
                    resources[entry.Key] = brush;
                }
            }
        }
    }
}
