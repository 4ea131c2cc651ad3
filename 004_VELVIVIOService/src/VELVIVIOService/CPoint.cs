/*
 * Declares an 8-byte sequential struct; the Size attribute pads past its one int field.
 */
using System.Runtime.InteropServices;

namespace VELVIVIOService
{
    [StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
    internal struct CPoint
    { 
        int data;   
    }
}
