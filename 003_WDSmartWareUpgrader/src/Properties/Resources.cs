/*
 * Every image is decoded anew from the assembly's embedded resources on each get, so two reads
 * give two separate Bitmaps and each caller disposes its own. The six checkbox images pair each of
 * three states with checked or unchecked.
 */
namespace WD_SmartWare_Upgrader.Properties
{
    using System.Drawing;

    /// <summary>
    /// The program's images, embedded in the assembly as PNG files (Resources/*.png). Each get
    /// returns a new Bitmap.
    /// </summary>
    internal class Resources
    {
        internal static Bitmap checkbox_normal_checked
        {
            get { return GetBitmap("checkbox_normal_checked"); }
        }

        internal static Bitmap checkbox_normal_unchecked
        {
            get { return GetBitmap("checkbox_normal_unchecked"); }
        }

        internal static Bitmap checkbox_pressed_checked
        {
            get { return GetBitmap("checkbox_pressed_checked"); }
        }

        internal static Bitmap checkbox_pressed_unchecked
        {
            get { return GetBitmap("checkbox_pressed_unchecked"); }
        }

        internal static Bitmap checkbox_rollover_checked
        {
            get { return GetBitmap("checkbox_rollover_checked"); }
        }

        internal static Bitmap checkbox_rollover_unchecked
        {
            get { return GetBitmap("checkbox_rollover_unchecked"); }
        }

        internal static Bitmap warning
        {
            get { return GetBitmap("warning"); }
        }

        private static Bitmap GetBitmap(string name)
        {
            // The resource name is the bare image name plus .png, with no namespace prefix, so
            // each file must be embedded under exactly that name; a missing one gives a null
            // stream and the Bitmap constructor throws. The stream stays open because GDI+ reads
            // from it for the bitmap's lifetime.
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream(name + ".png"));
        }
    }
}
