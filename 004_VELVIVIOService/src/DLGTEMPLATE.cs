/*
 * Declares an 18-byte sequential struct; the Size attribute pads past its one short field.
 */
using System.Runtime.InteropServices;

    [StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 18)]
    internal struct DLGTEMPLATE
    {    
        short data; 
    }
