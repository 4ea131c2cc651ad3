using System.Runtime.InteropServices;

namespace VELVIVIOService
{
    /// <summary>
    /// Declares an 8-byte sequential struct whose one long field fills it exactly.
    /// </summary>
    [StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
    internal struct IApolloDrive2
    {   
        long data;       
    }
}
