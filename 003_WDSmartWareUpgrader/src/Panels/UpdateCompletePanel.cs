using System.Windows.Forms;

namespace WD_SmartWare_Upgrader.Panels
{
    /// <summary>
    /// The wizard page shown once the update is done. Only its type is used here (by
    /// NotInstalledPanel); the page itself is not in the sources.
    /// </summary>
    public class UpdateCompletePanel : FlowLayoutPanel
    {
    }
}
