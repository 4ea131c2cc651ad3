/*
 * Builds the version report before any window exists and prints it. It then places the controls
 * one under another on a fixed 520 by 430 client area and shows the same report again in the
 * bottom label, so the console and the form always agree.
 */
namespace WD_SmartWare_Upgrader.Example
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    using WD_SmartWare_Upgrader.Controls;
    using WD_SmartWare_Upgrader.Panels;
    using WD_SmartWare_Upgrader.Utilities;

    /// <summary>
    /// Shows the upgrader's parts in one form and prints what GetSmartWareVersion finds.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Windows Forms needs its UI thread in a single-threaded apartment for OLE features such
        /// as the clipboard and drag and drop.
        /// </summary>
        [STAThread]
        static void Main()
        {
            GetSmartWareVersion version = new GetSmartWareVersion();
            string report = String.Format("Installed version: {0}\nVersion to install: {1}\nComparison: {2}",
                version.getInstalledVersionString(), version.getVersionToInstall(), version.compareSmartWareVersions());
            Console.WriteLine(report);

            // Must run before the first control is created, or the controls do not take the themed
            // look.
            Application.EnableVisualStyles();
            Form form = new Form();
            form.Text = "Upgrader parts";
            form.BackColor = Color.White;
            form.ClientSize = new Size(520, 430);

            WDCheckBox accept = new WDCheckBox();
            accept.AutoSize = true;
            accept.Location = new Point(20, 20);
            accept.Text = "I accept the terms of the license agreement";

            WDCheckBox disabled = new WDCheckBox();
            disabled.AutoSize = true;
            disabled.Location = new Point(20, 50);
            disabled.Text = "A disabled, checked box";
            disabled.Checked = true;
            disabled.Enabled = false;

            NotInstalledPanel notInstalled = new NotInstalledPanel();
            notInstalled.Location = new Point(20, 85);
            notInstalled.Size = new Size(480, 60);

            EulaPanel eula = new EulaPanel();
            eula.Location = new Point(20, 155);
            eula.Size = new Size(480, 150);

            Label versions = new Label();
            // The label starts at 340, below the EULA panel's bottom edge at 155 + 150 = 305, and
            // its 70 pixels hold the report's three lines.
            versions.Location = new Point(20, 340);
            versions.Size = new Size(480, 70);
            versions.Text = report;

            form.Controls.AddRange(new Control[] { accept, disabled, notInstalled, eula, versions });
            // Blocks until the form is closed; Main then returns and the program ends.
            Application.Run(form);
        }
    }
}
