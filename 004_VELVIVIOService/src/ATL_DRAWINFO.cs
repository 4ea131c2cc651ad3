/*
 * Declares an 88-byte sequential struct; the Size attribute pads past its one long field.
 */
using System.Runtime.InteropServices;

    [StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 88)]
    internal struct ATL_DRAWINFO
    { 
        long data;   
    }
