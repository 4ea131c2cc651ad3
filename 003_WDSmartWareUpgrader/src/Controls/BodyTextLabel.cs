namespace WD_SmartWare_Upgrader.Controls
{
    using System.Windows.Forms;

    using WD_SmartWare_Upgrader.Utilities;

    /// <summary>
    /// Label for body text, in the program's body font and text colour.
    /// </summary>
    public class BodyTextLabel : Label
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BodyTextLabel"/> class.
        /// </summary>
        public BodyTextLabel()
        {
            this.Font = FontMgr.RetrieveFont("Text-Body");
            this.ForeColor = Colors.TextColor;
        }
    }
}
