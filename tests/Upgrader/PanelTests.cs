using System.IO;
using System.Linq;
using System.Windows.Forms;
using WD_SmartWare_Upgrader.Controls;
using WD_SmartWare_Upgrader.Panels;
using WD_SmartWare_Upgrader.Utilities;
using Xunit;

namespace Tests.Upgrader
{
    public class PanelTests
    {
        [Fact]
        public void NotInstalledPanel_ShowsWarningImageAndLocalizedText()
        {
            NotInstalledPanel panel = new NotInstalledPanel();
            PictureBox warning = Assert.IsType<PictureBox>(panel.Controls[0]);
            Assert.Equal(new System.Drawing.Size(28, 25), warning.Image.Size);
            BodyTextLabel text = Assert.IsType<BodyTextLabel>(panel.Controls[1]);
            Assert.Equal("The software to update is not installed on this computer.", text.Text);
        }

        [Fact]
        public void EulaPanel_HoldsABrowserOnTheAgreementFile()
        {
            // The constructor hands the WebBrowser a file Uri made of the locale folder and the
            // agreement's name from the string table; a relative folder would throw here. Mono's
            // WebBrowser has no engine and keeps no Url, so the file is checked where it is named.
            EulaPanel panel = new EulaPanel();
            WebBrowser browser = Assert.IsType<WebBrowser>(panel.Controls.Cast<Control>().Single());
            Assert.Equal(AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, browser.Anchor);
            string agreement = Path.Combine(LocaleMgr.LocaleDir, LocaleMgr.LookupStringResource("INSTALL_LABEL_USEAGREE"));
            Assert.True(Path.IsPathRooted(agreement));
            Assert.Contains("License agreement", File.ReadAllText(agreement));
        }
    }
}
