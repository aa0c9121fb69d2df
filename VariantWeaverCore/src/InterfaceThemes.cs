/*
 * Supplies a fixed list of named interface color palettes and looks one up by name. Each theme
 * holds nine strings: a name and eight colors written as six hex digits without a leading '#'.
 * Find never returns null, because any unknown name falls back to the first theme.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    public sealed class InterfaceTheme
    {
        public string Name { get; }
        public string Background { get; }
        public string Panel { get; }
        public string Raised { get; }
        public string Hover { get; }
        public string Border { get; }
        public string Accent { get; }
        public string Text { get; }
        public string Muted { get; }

        public InterfaceTheme(string name, string background, string panel, string raised,
            string hover, string border, string accent, string text, string muted)
        {
            Name = name; Background = background; Panel = panel; Raised = raised;
            Hover = hover; Border = border; Accent = accent; Text = text; Muted = muted;
        }
    }

    public static class InterfaceThemes
    {
        /// <summary>
        /// Order matters: the first entry is the fallback that Find returns.
        /// </summary>
        private static readonly InterfaceTheme[] themes =
        {
            new InterfaceTheme("Valheim", "18140F", "241D15", "30271B",
                "44351F", "6F5835", "E2B960", "F5E8C9", "C8B999"),
            new InterfaceTheme("Black Forest", "111712", "19241B", "223025",
                "314233", "53684E", "B5CD82", "E8F0D9", "B4C5A6"),
            new InterfaceTheme("Frost", "101722", "182331", "203044",
                "2D4055", "526D88", "A7D4EA", "EAF4FC", "B1C5D6"),
            new InterfaceTheme("Ashlands", "1A1210", "271A16", "36221B",
                "4D2F22", "82553C", "F1B37C", "F6E7D7", "D1B5A0"),
            new InterfaceTheme("High Contrast", "050505", "111111", "1D1D1D",
                "303030", "A3A3A3", "FFDC75", "FFFFFF", "DEDEDE")
        };

        /// <summary>
        /// Exposes the backing array itself, typed as IEnumerable, so the list can be enumerated
        /// but not appended to.
        /// </summary>
        public static IEnumerable<InterfaceTheme> All { get { return themes; } }

        /// <summary>
        /// Matching is ordinal and case-sensitive, so "frost" or a null name returns the first
        /// theme rather than "Frost".
        /// </summary>
        public static InterfaceTheme Find(string name)
        {
            return themes.FirstOrDefault(t => string.Equals(t.Name, name,
                StringComparison.Ordinal)) ?? themes[0];
        }
    }
}
