namespace WD_SmartWare_Upgrader.Utilities
{
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>
    /// The program's fonts, by name.
    /// </summary>
    static class FontMgr
    {
        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>
        {
            { "Text-Body", new Font(FontFamily.GenericSansSerif, 9f) },
            { "Text-Checkbox", new Font(FontFamily.GenericSansSerif, 9f) },
        };

        /// <summary>
        /// Get the font of a name
        /// </summary>
        /// <returns>The font, shared by every control that asks for it</returns>
        public static Font RetrieveFont(string key)
        {
            return fonts[key];
        }
    }
}
