using System;
using System.Drawing;
using System.Windows.Forms;
using WD_SmartWare_Upgrader.Controls;
using WD_SmartWare_Upgrader.Properties;
using Xunit;

namespace Tests.Upgrader
{
    public class WDCheckBoxTests
    {
        /// <summary>Raises the mouse events a user's pointer would.</summary>
        class Box : WDCheckBox
        {
            public void Hover() { OnMouseHover(EventArgs.Empty); }
            public void Release() { OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0)); }
            public void MoveAway() { OnMouseLeave(EventArgs.Empty); }
        }

        static Box Show(string text)
        {
            Form form = new Form { BackColor = Color.White };
            Box box = new Box { Text = text, AutoSize = true };
            form.Controls.Add(box);
            form.Show();
            return box;
        }

        /// <summary>The painted pixels of the box's border and centre; the box is drawn one pixel down.</summary>
        static Color[] Painted(Control box)
        {
            using (Bitmap bm = new Bitmap(box.Width, box.Height))
            {
                box.DrawToBitmap(bm, new Rectangle(0, 0, box.Width, box.Height));
                return new[] { bm.GetPixel(0, 1), bm.GetPixel(6, 7) };
            }
        }

        static void AssertShows(Bitmap image, Control box)
        {
            Color[] painted = Painted(box);
            Assert.Equal(image.GetPixel(0, 0).ToArgb(), painted[0].ToArgb());
            Assert.Equal(image.GetPixel(6, 6).ToArgb(), painted[1].ToArgb());
        }

        [Fact]
        public void Box_ShowsTheImageOfItsStateAndFadesWhenDisabled()
        {
            Box box = Show("I accept");
            AssertShows(Resources.checkbox_normal_unchecked, box);
            box.Hover();
            AssertShows(Resources.checkbox_rollover_unchecked, box);
            // Checking shows the plain checked box until the pointer hovers again.
            box.Checked = true;
            AssertShows(Resources.checkbox_normal_checked, box);
            box.Release();
            AssertShows(Resources.checkbox_rollover_checked, box);
            box.MoveAway();
            AssertShows(Resources.checkbox_normal_checked, box);

            // Disabled, the box is drawn at half opacity over the white form.
            box.Enabled = false;
            int centre = Resources.checkbox_normal_checked.GetPixel(6, 6).R;
            Assert.InRange(Painted(box)[1].R, (centre + 255) / 2 - 1, (centre + 255) / 2 + 1);
        }

        [Fact]
        public void PreferredSize_FitsBoxAndTextWithinMaximumWidth()
        {
            // An empty text leaves the 13-pixel box with 4 pixels of padding each way.
            Box box = Show("");
            Assert.Equal(new Size(17, 17), box.GetPreferredSize(Size.Empty));

            // A text widens it, and with AutoSize a new text resizes the control to fit.
            box.Text = "I accept the terms of the license agreement";
            Size fit = box.GetPreferredSize(Size.Empty);
            Assert.True(fit.Width > 17 + 100, fit.ToString());
            Assert.Equal(fit, box.Size);

            box.MaximumSize = new Size(60, 0);
            Assert.Equal(60, box.GetPreferredSize(Size.Empty).Width);
        }
    }
}
