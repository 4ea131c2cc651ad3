/*
 * Declares an 8-byte sequential struct holding a single long field.
 */
using System.Runtime.InteropServices;

    [StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
    internal struct IAdviseSink
    {   
        long data;       
    }
