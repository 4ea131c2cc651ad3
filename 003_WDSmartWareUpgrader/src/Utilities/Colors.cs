namespace WD_SmartWare_Upgrader.Utilities
{
    using System.Drawing;

    /// <summary>
    /// The program's colours.
    /// </summary>
    static class Colors
    {
        /// <summary>
        /// Colour of body and checkbox text.
        /// </summary>
        public static readonly Color TextColor = Color.FromArgb(0x33, 0x33, 0x33);
    }
}
