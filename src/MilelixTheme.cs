using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace PrilaVia
{
    /// <summary>
    /// Colours and font of the unified window and its dialogs: a light page, white cards, dark
    /// ink and one teal accent.
    /// </summary>
    internal static class MilelixTheme
    {
        internal static readonly Color Page = Color.FromArgb(244, 247, 250);
        internal static readonly Color Card = Color.White;
        internal static readonly Color Ink = Color.FromArgb(31, 41, 51);
        internal static readonly Color Accent = Color.FromArgb(15, 118, 110);
        internal static readonly Color AccentSoft = Color.FromArgb(225, 243, 240);
        internal static readonly Color AccentText = Color.FromArgb(11, 84, 78);
        internal static readonly Color Border = Color.FromArgb(203, 213, 220);
        internal static readonly Color GridHeader = Color.FromArgb(236, 241, 245);
        internal static readonly Color GridLine = Color.FromArgb(225, 231, 236);
        internal static readonly Color Muted = Color.FromArgb(107, 119, 133);

        internal const string PreferredFamily = "Tahoma";

        private static readonly object Gate = new object();
        private static bool? tahomaInstalled;

        /// <summary>
        /// Tahoma when it is installed and has the style, otherwise the default window font family.
        /// </summary>
        internal static Font UiFont(float size, FontStyle style = FontStyle.Regular)
        {
            if (TahomaInstalled())
            {
                try
                {
                    using (var family = new FontFamily(PreferredFamily))
                        if (family.IsStyleAvailable(style)) return new Font(family, size, style);
                }
                catch (ArgumentException) { }
            }
            var fallback = Control.DefaultFont.FontFamily;
            // A family without the asked style (e.g. no bold face) keeps its regular face rather
            // than throwing.
            return new Font(fallback, size, fallback.IsStyleAvailable(style) ? style : FontStyle.Regular);
        }

        /// <summary>
        /// Looked up once among the installed families by name, so a substituted font never
        /// counts as Tahoma.
        /// </summary>
        private static bool TahomaInstalled()
        {
            lock (Gate)
            {
                if (tahomaInstalled == null)
                {
                    try
                    {
                        using (var fonts = new InstalledFontCollection())
                            tahomaInstalled = fonts.Families.Any(f => string.Equals(f.Name, PreferredFamily, StringComparison.OrdinalIgnoreCase));
                    }
                    catch (Exception) { tahomaInstalled = false; }
                }
                return tahomaInstalled.Value;
            }
        }
    }
}
