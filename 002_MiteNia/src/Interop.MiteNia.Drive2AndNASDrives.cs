namespace MiteNia
{
    using System;
    using System.Collections;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Security.Permissions;

    // ApolloDrive2Class and DriveManager2Class stay out of the build: they implement IApolloDrive and
    // IDriveManager with byte[] members, and the byte[] version of those interfaces is not here.
#if BYTE_ARRAY_BASE_INTERFACES
    /// <summary>
    /// Runtime-callable wrapper for the coclass whose CLSID is this Guid; "new ApolloDrive2Class()"
    /// activates the COM object. The extern bodies are supplied by the runtime, which forwards each
    /// call through the interface, so the signatures must stay identical to IApolloDrive2.
    /// </summary>
    [Guid("0AED4593-CCA2-431D-939C-D58CBCDD78C6"), ComImport, ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class ApolloDrive2Class : IApolloDrive2, ApolloDrive2
    {
        /// <summary>
        /// SpecialName with the get_ prefix marks this as the getter of an indexed COM property,
        /// which is why its DispId differs from the others. Renaming it or dropping SpecialName
        /// changes how the member binds.
        /// </summary>
        [DispId(0x3fa), SpecialName, MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern byte[] get_SmartData([In] short nDiagnosticDriveID);
        /// <summary>
        /// One length value serves both the old and new password arrays, so both are expected to be
        /// that many bytes.
        /// </summary>
        [DispId(0x7d1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void ChangePassword([In] byte[] psaOldPassword, [In] byte[] psaNewPassword, [In] ushort wPasswordLength);
        /// <summary>
        /// The drive id, segment count and segment map length come back through out parameters
        /// alongside the label bytes. They line up with the inputs of SetDisplayLabel.
        /// </summary>
        [DispId(0x7d2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern byte[] GetDisplayLabel(out byte ucDriverID, out ushort wNumberOfSegment, out ushort wSegmentMapLength);
        [DispId(0x7d3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern byte[] GetHandyStoreData([In] short nBlockNumber);
        [DispId(0x7d4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetVolumeGUID([In, MarshalAs(UnmanagedType.BStr)] string bstrDriveLetter);
        [DispId(0x7d5), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetVolumeName([In, MarshalAs(UnmanagedType.BStr)] string bstrDriveLetter);
        [DispId(0x7d6), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void PerformDiagnostics([In] uint ulSelfTestCode);
        [DispId(0x7d7), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void RemovePassword([In] byte[] psaPassword, [In] ushort wPasswordLength);
        /// <summary>
        /// bCombined is a COM BOOL carried as int: zero is false and any nonzero value is true.
        /// </summary>
        [DispId(0x7d8), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern uint ResetEncryptionKey([In] byte[] psaKey, [In] int bCombined, [In] byte ucCipherID, [In] ushort wKeyLength);
        /// <summary>
        /// bClear is a COM BOOL as int, zero meaning false. wSegmentMapLength is passed apart from
        /// psaLabel rather than taken from the array length.
        /// </summary>
        [DispId(0x7d9), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetDisplayLabel([In] byte ucDriverID, [In] ushort wNumberOfSegment, [In] int bClear, [In] ushort wSegmentMapLength, [In] byte[] psaLabel);
        [DispId(0x7da), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetHandyStoreData([In] short nBlockNumber, [In] byte[] psaData);
        [DispId(0x7db), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetLedBrightness([In] short nBrightness);
        /// <summary>
        /// The password length travels separately from the array and is a ushort, so it cannot
        /// exceed 65535.
        /// </summary>
        [DispId(0x7dc), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetPassword([In] byte[] psaPassword, [In] ushort wPasswordLength);
        [DispId(0x7dd), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetVolumeName([In, MarshalAs(UnmanagedType.BStr)] string bstrDriveLetter, [In, MarshalAs(UnmanagedType.BStr)] string bstrName);
        [DispId(0x7de), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void UnlockDrive([In] byte[] psaPassword, [In] ushort wPasswordLength);
        [DispId(0x7e1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern byte[] GetDeviceConfigurationPage([In] short nPageCode);
        [DispId(0x7e2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern byte[] GetOperationsPage();
        [DispId(0x7e3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetDeviceConfigurationPage([In] byte[] pVal);
        [DispId(0x7e4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetOperationsPage([In] byte[] pVal);
        [DispId(0x7e5), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern short GetLedBrightness();
    }

    /// <summary>
    /// ComSourceInterfaces takes a null-separated list ended by a double null. This one names the
    /// single event source interface whose events are exposed through _IDriveManagerEvents_Event.
    /// </summary>
    [Guid("FF72ED5C-8733-434B-A96E-F54130EFCC01"), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("MiteNia._IDriveManagerEvents\0\0"), ComImport, TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class DriveManager2Class : IDriveManager2, DriveManager2, _IDriveManagerEvents_Event
    {
        /// <summary>
        /// BeginRMC and EndRMC take the same command and tag parameters and both return a byte
        /// array.
        /// </summary>
        [DispId(0x7d1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern byte[] BeginRMC([In] uint ulCommand, [In] uint ulTag);
        [DispId(0x7d2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern uint EjectDrive([In, MarshalAs(UnmanagedType.BStr)] string bstrDriveID);
        [DispId(0x7d3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern byte[] EndRMC([In] uint ulCommand, [In] uint ulTag);
        [DispId(0x7d4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern byte[] GetRaidStatus([In, MarshalAs(UnmanagedType.BStr)] string bstrDriveID);
        /// <summary>
        /// Forwards a window message with its wParam and lParam to the component. The ComAliasName
        /// values record the pointer-sized type names from the type library, while the managed
        /// declarations are 32-bit.
        /// </summary>
        [DispId(0x7d5), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern uint HandleWindowMgs([In] uint message, [In, ComAliasName("MiteNia.UINT_PTR")] uint wParam, [In, ComAliasName("MiteNia.LONG_PTR")] int lParam);
        [DispId(0x7d6), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern byte[] SetRaidControl([In] byte[] psaCommand);
    }
#endif

    /// <summary>
    /// 0x10c0 combines the TypeLibTypeFlags FDispatchable, FNonExtensible and FDual. Because the
    /// interface is ComImport, calls go through vtable slots in declaration order, after the
    /// inherited IApolloDrive members. Reordering, inserting or removing members here sends calls
    /// to the wrong slots.
    /// </summary>
    [ComImport, TypeLibType((short) 0x10c0), Guid("93820FC1-DC99-4924-A48E-18AF247024AA")]
    public interface IApolloDrive2 : IApolloDrive
    {
        [DispId(0x3fa), SpecialName, MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        byte[] get_SmartData([In] short nDiagnosticDriveID);
        [DispId(0x7d1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void ChangePassword([In] byte[] psaOldPassword, [In] byte[] psaNewPassword, [In] ushort wPasswordLength);
        [DispId(0x7d2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        byte[] GetDisplayLabel(out byte ucDriverID, out ushort wNumberOfSegment, out ushort wSegmentMapLength);
        [DispId(0x7d3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        byte[] GetHandyStoreData([In] short nBlockNumber);
        [DispId(0x7d4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetVolumeGUID([In, MarshalAs(UnmanagedType.BStr)] string bstrDriveLetter);
        [DispId(0x7d5), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetVolumeName([In, MarshalAs(UnmanagedType.BStr)] string bstrDriveLetter);
        [DispId(0x7d6), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void PerformDiagnostics([In] uint ulSelfTestCode);
        [DispId(0x7d7), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void RemovePassword([In] byte[] psaPassword, [In] ushort wPasswordLength);
        [DispId(0x7d8), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        uint ResetEncryptionKey([In] byte[] psaKey, [In] int bCombined, [In] byte ucCipherID, [In] ushort wKeyLength);
        [DispId(0x7d9), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SetDisplayLabel([In] byte ucDriverID, [In] ushort wNumberOfSegment, [In] int bClear, [In] ushort wSegmentMapLength, [In] byte[] psaLabel);
        [DispId(0x7da), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SetHandyStoreData([In] short nBlockNumber, [In] byte[] psaData);
        [DispId(0x7db), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SetLedBrightness([In] short nBrightness);
        [DispId(0x7dc), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SetPassword([In] byte[] psaPassword, [In] ushort wPasswordLength);
        [DispId(0x7dd), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SetVolumeName([In, MarshalAs(UnmanagedType.BStr)] string bstrDriveLetter, [In, MarshalAs(UnmanagedType.BStr)] string bstrName);
        [DispId(0x7de), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void UnlockDrive([In] byte[] psaPassword, [In] ushort wPasswordLength);
        [DispId(0x7e1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        byte[] GetDeviceConfigurationPage([In] short nPageCode);
        [DispId(0x7e2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        byte[] GetOperationsPage();
        [DispId(0x7e3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SetDeviceConfigurationPage([In] byte[] pVal);
        [DispId(0x7e4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SetOperationsPage([In] byte[] pVal);
        [DispId(0x7e5), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        short GetLedBrightness();
    }

    /// <summary>
    /// Dual interface flagged the same way as IApolloDrive2. Its slots follow those of
    /// IDriveManager, so member order must stay as declared.
    /// </summary>
    [ComImport, TypeLibType((short) 0x10c0), Guid("A2100209-7D31-4ECC-9D0A-682F044D0BCD")]
    public interface IDriveManager2 : IDriveManager
    {
        [DispId(0x7d1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        byte[] BeginRMC([In] uint ulCommand, [In] uint ulTag);
        [DispId(0x7d2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        uint EjectDrive([In, MarshalAs(UnmanagedType.BStr)] string bstrDriveID);
        [DispId(0x7d3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        byte[] EndRMC([In] uint ulCommand, [In] uint ulTag);
        [DispId(0x7d4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        byte[] GetRaidStatus([In, MarshalAs(UnmanagedType.BStr)] string bstrDriveID);
        [DispId(0x7d5), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        uint HandleWindowMgs([In] uint message, [In, ComAliasName("MiteNia.UINT_PTR")] uint wParam, [In, ComAliasName("MiteNia.LONG_PTR")] int lParam);
        [DispId(0x7d6), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        byte[] SetRaidControl([In] byte[] psaCommand);
    }

    /// <summary>
    /// Collection interface for network drives. Deriving from IEnumerable lets callers use foreach
    /// over the COM enumerator.
    /// </summary>
    [ComImport, TypeLibType((short) 0x10c0), Guid("4FA1B9D0-1F9B-44D2-B144-E670A0F30458")]
    public interface INASDrives : IEnumerable
    {
        /// <summary>
        /// DispId -4 is DISPID_NEWENUM, and TypeLibFunc 1 is FRestricted, which hides the member
        /// from scripting browsers. The custom marshaler wraps the returned IEnumVARIANT as an
        /// IEnumerator. "new" hides IEnumerable.GetEnumerator so this marshaled version is used.
        /// </summary>
        [TypeLibFunc((short) 1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Coclass wrapper for the network-drive collection. It must carry the same DispId and
    /// marshaler as INASDrives.GetEnumerator so that enumerating through the class behaves like
    /// enumerating through the interface.
    /// </summary>
    [Guid("F7DEA623-EED3-4C37-9A13-7A3830FE8A8F"), ClassInterface(ClassInterfaceType.None), ComImport, TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class NASDrivesClass : INASDrives, NASDrives, IEnumerable
    {
        [DispId(-4), TypeLibFunc((short) 1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public virtual extern IEnumerator GetEnumerator();
    }

}
