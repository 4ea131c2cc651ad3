/*
 * Declares a 16-byte sequential struct; the Size attribute pads past its one int field.
 */
using System.Runtime.InteropServices;

namespace VELVIVIOService
{
    [StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 16)]
    internal struct CRect
    {  
        int data;   
    }
}
