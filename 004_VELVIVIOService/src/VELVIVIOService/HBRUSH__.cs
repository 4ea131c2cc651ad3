using System.Runtime.InteropServices;
namespace VELVIVIOService
{
    /// <summary>
    /// Declares a 4-byte sequential struct holding a single int field.
    /// </summary>
    [StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 4)]
    internal struct HBRUSH__
    {
        int data;
    }
}
