/*
 * Declares the managed side of a COM type library so .NET code can drive storage-device objects
 * through COM. The interfaces fix dispatch IDs, vtable order and marshaling, and the Class types
 * bind to registered coclasses by GUID, with extern InternalCall stubs that the runtime routes
 * into COM. Events flow from DriveManagerClass's source interface into
 * _IDriveManagerEvents_SinkHelper, which forwards each callback to a stored delegate. Collections
 * are enumerated through a custom marshaler that turns a COM enumerator into an IEnumerator.
 * Warning 1591, about missing XML doc comments on public members, is switched off for the body and
 * restored at the end.
 */
#pragma warning disable 1591

namespace MiteNia
{

    /// <summary>
    /// Receives COM event callbacks and forwards each one to a delegate field. FHidden keeps the
    /// type out of type-library browsers. ClassInterfaceType.None stops the runtime from building
    /// an automatic class interface, so COM sees only _IDriveManagerEvents. The class is sealed and
    /// its constructor is internal, so only code in this assembly can create a sink.
    /// </summary>
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class _IDriveManagerEvents_SinkHelper : MiteNia._IDriveManagerEvents
    {

        /// <summary>
        /// Invoked by ApolloDriveAdded when non-null; it is a public field, so whoever attaches the
        /// sink assigns or combines handlers here directly.
        /// </summary>
        public _IDriveManagerEvents_ApolloDriveAddedEventHandler m_ApolloDriveAddedDelegate;

        /// <summary>
        /// Counterpart of the added-delegate for ApolloDriveRemoved; the two fields are
        /// independent, so a sink may listen for just one of the two notifications.
        /// </summary>
        public _IDriveManagerEvents_ApolloDriveRemovedEventHandler m_ApolloDriveRemovedDelegate;

        /// <summary>
        /// A COM connection point's Advise returns an int cookie, and Unadvise needs that same
        /// value to detach the sink; this public field is where such a value can be kept, and the
        /// constructor starts it at zero.
        /// </summary>
        public int m_dwCookie;

        #region _IDriveManagerEvents Members

        /// <summary>
        /// Called through the COM event interface. The delegate is invoked synchronously on the
        /// thread that delivers the call, and a multicast delegate runs its handlers in the order
        /// they were combined.
        /// </summary>
        public void ApolloDriveAdded()
        {
            // The null check turns a callback that arrives before any handler is set into a no-op
            // instead of a NullReferenceException crossing back into COM.
            if ((this.m_ApolloDriveAddedDelegate != null))
            {
                // An exception thrown by a handler is not caught here, so it propagates out of
                // this method and the runtime turns it into a failing HRESULT for the COM caller.
                this.m_ApolloDriveAddedDelegate();
            }
        }

        /// <summary>
        /// Same pattern as ApolloDriveAdded, reading the removed-delegate field instead, so the two
        /// events never share handlers.
        /// </summary>
        public void ApolloDriveRemoved()
        {
            if ((this.m_ApolloDriveRemovedDelegate != null))
            {
                this.m_ApolloDriveRemovedDelegate();
            }
        }

        #endregion

        /// <summary>
        /// Puts the sink in its empty state: no cookie and no handlers. These values equal the
        /// field defaults, so each line only states the starting state explicitly.
        /// </summary>
        internal _IDriveManagerEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_ApolloDriveAddedDelegate = null;
            m_ApolloDriveRemovedDelegate = null;
        }

    }

    /// <summary>
    /// Collection interface for devices. ComImport makes the runtime treat it as an existing COM
    /// interface identified by the Guid. InterfaceIsDual allows calls through the vtable or through
    /// IDispatch, and FNonExtensible says no members are added at run time. Inheriting IEnumerable
    /// lets callers use foreach.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.GuidAttribute("5B6CEAD2-9620-437C-9AF9-ED844C5FD14C")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | System.Runtime.InteropServices.TypeLibTypeFlags.FDual | System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface IApolloDevices : System.Collections.IEnumerable
    {

        /// <summary>
        /// DispId -4 is the standard COM dispatch ID for a new-enumerator member, and FRestricted
        /// hides it from scripting clients. The custom marshaler wraps the returned COM
        /// IEnumVARIANT as a managed IEnumerator, so each element arrives typed as object and
        /// callers must cast it themselves.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(-4)]
        [System.Runtime.InteropServices.TypeLibFuncAttribute(System.Runtime.InteropServices.TypeLibFuncFlags.FRestricted)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        System.Collections.IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Same shape as IApolloDevices with a different interface ID. The enumerator signature does
    /// not fix an element type, so items come back as object here too.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.GuidAttribute("C32F452D-63A4-41CF-9B87-821F7B08FDC9")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | System.Runtime.InteropServices.TypeLibTypeFlags.FDual | System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface IApolloDrives : System.Collections.IEnumerable
    {

        /// <summary>
        /// Identical marshaling to the device collection's enumerator. Changing the marshaler
        /// string or DispId would break foreach over this collection, because both decide how the
        /// COM enumerator is found and wrapped.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(-4)]
        [System.Runtime.InteropServices.TypeLibFuncAttribute(System.Runtime.InteropServices.TypeLibFuncFlags.FRestricted)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        System.Collections.IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Manager interface with dispatch IDs 2001 through 2006. For a ComImport dual interface, the
    /// declaration order of members fixes the vtable slots, so reordering, inserting or removing
    /// members here shifts every later call to the wrong native method.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.GuidAttribute("5C864D2F-A665-440C-9BE2-7C85DD74F705")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | System.Runtime.InteropServices.TypeLibTypeFlags.FDual | System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface IDriveManager
    {

        /// <summary>
        /// Returns a COM SAFEARRAY as System.Array, whose element type the signature does not fix.
        /// Callers must check or cast the elements. EndRMC takes the same two uint parameters.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2001)]
        System.Array BeginRMC([System.Runtime.InteropServices.InAttribute()] uint ulCommand, [System.Runtime.InteropServices.InAttribute()] uint ulTag);

        /// <summary>
        /// The drive ID is marshaled as a BSTR. The uint result is handed back unchanged, and this
        /// declaration gives its values no meaning.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2002)]
        uint EjectDrive([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrDriveID);

        /// <summary>
        /// Because PreserveSig is not set, a failing HRESULT from the native call surfaces as a
        /// COMException rather than as a return value; the same holds for every member of these
        /// interfaces.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2003)]
        System.Array EndRMC([System.Runtime.InteropServices.InAttribute()] uint ulCommand, [System.Runtime.InteropServices.InAttribute()] uint ulTag);

        /// <summary>
        /// Takes the same BSTR drive-ID form as EjectDrive and returns an untyped array.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2004)]
        System.Array GetRaidStatus([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrDriveID);

        /// <summary>
        /// The ComAliasName attributes keep the type-library alias names as metadata only. The
        /// marshaled widths come from the managed types: a 32-bit uint for wParam and a 32-bit int
        /// for lParam.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2005)]
        uint HandleWindowMgs([System.Runtime.InteropServices.InAttribute()] uint message, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.ComAliasNameAttribute("MiteNia.UINT_PTR")] uint wParam, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.ComAliasNameAttribute("MiteNia.LONG_PTR")] int lParam);

        /// <summary>
        /// Passes a caller-built array in as a SAFEARRAY and returns a second array; the In
        /// attribute marks the argument as input only, so changes made by the native side are not
        /// copied back.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2006)]
        System.Array SetRaidControl([System.Runtime.InteropServices.InAttribute()] System.Array psaCommand);
    }

    /// <summary>
    /// Per-drive interface. Its dispatch IDs are 1018, 2001 to 2014 and 2017 to 2021. As with
    /// IDriveManager, declaration order defines the vtable layout and must match the native
    /// interface exactly.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.GuidAttribute("7A869D27-7160-46B7-953F-2B00C306CDB4")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | System.Runtime.InteropServices.TypeLibTypeFlags.FDual | System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface IApolloDrive
    {

        /// <summary>
        /// SpecialName marks this as the getter of a parameterized COM property. C# cannot declare
        /// a named indexed property, so callers invoke it as a method with the short argument.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialNameAttribute()]
        [System.Runtime.InteropServices.DispIdAttribute(1018)]
        System.Array get_SmartData([System.Runtime.InteropServices.InAttribute()] short nDiagnosticDriveID);

        /// <summary>
        /// Both password arrays share one length argument, so the old and new values are passed
        /// with a single wPasswordLength rather than separate counts.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2001)]
        void ChangePassword([System.Runtime.InteropServices.InAttribute()] System.Array psaOldPassword, [System.Runtime.InteropServices.InAttribute()] System.Array psaNewPassword, [System.Runtime.InteropServices.InAttribute()] ushort wPasswordLength);

        /// <summary>
        /// Returns the label data as an array and fills three out values. Those match the byte and
        /// ushort parameters that SetDisplayLabel takes, so a read result can be passed back
        /// unchanged.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2002)]
        System.Array GetDisplayLabel(out byte ucDriverID, out ushort wNumberOfSegment, out ushort wSegmentMapLength);

        /// <summary>
        /// Reads one block selected by a short number; SetHandyStoreData takes the same
        /// block-number type, so a read-modify-write uses one index for both calls.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2003)]
        System.Array GetHandyStoreData([System.Runtime.InteropServices.InAttribute()] short nBlockNumber);

        /// <summary>
        /// Both the drive-letter argument and the returned string cross as BSTRs; GetVolumeName
        /// uses the same pair of conversions.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2004)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GetVolumeGUID([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrDriveLetter);

        [System.Runtime.InteropServices.DispIdAttribute(2005)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GetVolumeName([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrDriveLetter);

        /// <summary>
        /// Has no return value, so success is known only by the absence of an exception from a
        /// failing HRESULT.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2006)]
        void PerformDiagnostics([System.Runtime.InteropServices.InAttribute()] uint ulSelfTestCode);

        /// <summary>
        /// Shares the (array, ushort length) shape with SetPassword and UnlockDrive, so one helper
        /// that builds the array and its length can serve all three.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2007)]
        void RemovePassword([System.Runtime.InteropServices.InAttribute()] System.Array psaPassword, [System.Runtime.InteropServices.InAttribute()] ushort wPasswordLength);

        /// <summary>
        /// bCombined is an int rather than bool, so no bool marshaling is applied and the caller's
        /// integer goes through as is. The uint result is returned unchanged.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2008)]
        uint ResetEncryptionKey([System.Runtime.InteropServices.InAttribute()] System.Array psaKey, [System.Runtime.InteropServices.InAttribute()] int bCombined, [System.Runtime.InteropServices.InAttribute()] byte ucCipherID, [System.Runtime.InteropServices.InAttribute()] ushort wKeyLength);

        /// <summary>
        /// bClear is an int like bCombined. The label array is the last parameter here, while
        /// GetDisplayLabel returns it as the result.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2009)]
        void SetDisplayLabel([System.Runtime.InteropServices.InAttribute()] byte ucDriverID, [System.Runtime.InteropServices.InAttribute()] ushort wNumberOfSegment, [System.Runtime.InteropServices.InAttribute()] int bClear, [System.Runtime.InteropServices.InAttribute()] ushort wSegmentMapLength, [System.Runtime.InteropServices.InAttribute()] System.Array psaLabel);

        /// <summary>
        /// The data array goes in with the block number; how many bytes one block holds is not
        /// stated by this signature.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2010)]
        void SetHandyStoreData([System.Runtime.InteropServices.InAttribute()] short nBlockNumber, [System.Runtime.InteropServices.InAttribute()] System.Array psaData);

        /// <summary>
        /// Pairs with GetLedBrightness, declared last in the interface; both use short, so a value
        /// read can be written back without conversion.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2011)]
        void SetLedBrightness([System.Runtime.InteropServices.InAttribute()] short nBrightness);

        [System.Runtime.InteropServices.DispIdAttribute(2012)]
        void SetPassword([System.Runtime.InteropServices.InAttribute()] System.Array psaPassword, [System.Runtime.InteropServices.InAttribute()] ushort wPasswordLength);

        /// <summary>
        /// Two BSTR inputs, the drive letter and the new name, with no result; errors surface only
        /// as exceptions.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2013)]
        void SetVolumeName([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrDriveLetter, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrName);

        [System.Runtime.InteropServices.DispIdAttribute(2014)]
        void UnlockDrive([System.Runtime.InteropServices.InAttribute()] System.Array psaPassword, [System.Runtime.InteropServices.InAttribute()] ushort wPasswordLength);

        /// <summary>
        /// A short page code selects which configuration page is returned. The setter takes only
        /// the array, so any page selection it needs must be carried in the data.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2017)]
        System.Array GetDeviceConfigurationPage([System.Runtime.InteropServices.InAttribute()] short nPageCode);

        /// <summary>
        /// Takes no arguments and returns the page as an untyped array; SetOperationsPage accepts
        /// an array of the same form.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2018)]
        System.Array GetOperationsPage();

        [System.Runtime.InteropServices.DispIdAttribute(2019)]
        void SetDeviceConfigurationPage([System.Runtime.InteropServices.InAttribute()] System.Array pVal);

        [System.Runtime.InteropServices.DispIdAttribute(2020)]
        void SetOperationsPage([System.Runtime.InteropServices.InAttribute()] System.Array pVal);

        /// <summary>
        /// Declared after the page members although its dispatch ID is the highest; moving it would
        /// change its vtable slot, not its dispatch ID.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2021)]
        short GetLedBrightness();
    }

    /// <summary>
    /// Creatable coclass whose Guid is the class ID; `new DriveManagerClass()` makes the runtime
    /// create the COM object. The ComSourceInterfaces string is a list of source interfaces
    /// separated by null characters and ended by two, naming _IDriveManagerEvents as the event
    /// interface.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("D74D8804-93D2-4F6C-BDFC-260B98D188FF")]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComSourceInterfacesAttribute("MiteNia._IDriveManagerEvents\0\0")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    public class DriveManagerClass : MiteNia.IDriveManager, MiteNia.DriveManager, MiteNia._IDriveManagerEvents_Event
    {

        /// <summary>
        /// extern with InternalCall means the class supplies no body; the runtime forwards the call
        /// to the COM object through the interface member with the matching dispatch ID.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2001)]
        public virtual extern System.Array BeginRMC([System.Runtime.InteropServices.InAttribute()] uint ulCommand, [System.Runtime.InteropServices.InAttribute()] uint ulTag);

        /// <summary>
        /// Must keep the same parameter marshaling as IDriveManager.EjectDrive, since the runtime
        /// maps this class member onto that interface slot.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2002)]
        public virtual extern uint EjectDrive([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrDriveID);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2003)]
        public virtual extern System.Array EndRMC([System.Runtime.InteropServices.InAttribute()] uint ulCommand, [System.Runtime.InteropServices.InAttribute()] uint ulTag);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2004)]
        public virtual extern System.Array GetRaidStatus([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrDriveID);

        /// <summary>
        /// Repeats the interface's 32-bit uint and int parameter types, so the class and interface
        /// views marshal identically.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2005)]
        public virtual extern uint HandleWindowMgs([System.Runtime.InteropServices.InAttribute()] uint message, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.ComAliasNameAttribute("MiteNia.UINT_PTR")] uint wParam, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.ComAliasNameAttribute("MiteNia.LONG_PTR")] int lParam);

        /// <summary>
        /// Like every member here, virtual extern: the runtime supplies the call path, and editing
        /// this line changes nothing about native behaviour.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2006)]
        public virtual extern System.Array SetRaidControl([System.Runtime.InteropServices.InAttribute()] System.Array psaCommand);

        /// <summary>
        /// Adding or removing a handler is routed by the runtime to the event machinery. The
        /// handler type is the same one stored in the sink helper's added-delegate field.
        /// </summary>
        public virtual extern event MiteNia._IDriveManagerEvents_ApolloDriveAddedEventHandler ApolloDriveAdded;

        /// <summary>
        /// Uses the removed-handler delegate type, matching the sink helper's second delegate
        /// field.
        /// </summary>
        public virtual extern event MiteNia._IDriveManagerEvents_ApolloDriveRemovedEventHandler ApolloDriveRemoved;
    }

    /// <summary>
    /// Creatable coclass for the device collection. It lists IEnumerable directly so foreach
    /// resolves GetEnumerator on the class without a cast to IApolloDevices.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("AE30F7B7-A155-4953-A1CA-537EFDC5B653")]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    public class ApolloDevicesClass : MiteNia.IApolloDevices, MiteNia.ApolloDevices, System.Collections.IEnumerable
    {

        /// <summary>
        /// Carries the same DispId, restriction and custom-marshaler attributes as the interface
        /// method, so enumeration through the class and through the interface behaves the same way.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.TypeLibFuncAttribute(System.Runtime.InteropServices.TypeLibFuncFlags.FRestricted)]
        [System.Runtime.InteropServices.DispIdAttribute(-4)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public virtual extern System.Collections.IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Creatable coclass for a single drive. Each extern member below mirrors one IApolloDrive
    /// member with the same dispatch ID and marshaling.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("11FA8586-130C-4895-81B3-FFAE54E82E86")]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    public class ApolloDriveClass : MiteNia.IApolloDrive, MiteNia.ApolloDrive
    {

        /// <summary>
        /// Keeps SpecialName and DispId 1018 from the interface, so it stays the getter of the
        /// indexed property rather than an ordinary method.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialNameAttribute()]
        [System.Runtime.InteropServices.DispIdAttribute(1018)]
        public virtual extern System.Array get_SmartData([System.Runtime.InteropServices.InAttribute()] short nDiagnosticDriveID);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2001)]
        public virtual extern void ChangePassword([System.Runtime.InteropServices.InAttribute()] System.Array psaOldPassword, [System.Runtime.InteropServices.InAttribute()] System.Array psaNewPassword, [System.Runtime.InteropServices.InAttribute()] ushort wPasswordLength);

        /// <summary>
        /// The three out parameters are written by the native call through the runtime, so callers
        /// get values back as well as the returned array.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2002)]
        public virtual extern System.Array GetDisplayLabel(out byte ucDriverID, out ushort wNumberOfSegment, out ushort wSegmentMapLength);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2003)]
        public virtual extern System.Array GetHandyStoreData([System.Runtime.InteropServices.InAttribute()] short nBlockNumber);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2004)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetVolumeGUID([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrDriveLetter);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2005)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetVolumeName([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrDriveLetter);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2006)]
        public virtual extern void PerformDiagnostics([System.Runtime.InteropServices.InAttribute()] uint ulSelfTestCode);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2007)]
        public virtual extern void RemovePassword([System.Runtime.InteropServices.InAttribute()] System.Array psaPassword, [System.Runtime.InteropServices.InAttribute()] ushort wPasswordLength);

        /// <summary>
        /// Returns the uint from the native call unchanged; only a failing HRESULT turns into an
        /// exception.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2008)]
        public virtual extern uint ResetEncryptionKey([System.Runtime.InteropServices.InAttribute()] System.Array psaKey, [System.Runtime.InteropServices.InAttribute()] int bCombined, [System.Runtime.InteropServices.InAttribute()] byte ucCipherID, [System.Runtime.InteropServices.InAttribute()] ushort wKeyLength);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2009)]
        public virtual extern void SetDisplayLabel([System.Runtime.InteropServices.InAttribute()] byte ucDriverID, [System.Runtime.InteropServices.InAttribute()] ushort wNumberOfSegment, [System.Runtime.InteropServices.InAttribute()] int bClear, [System.Runtime.InteropServices.InAttribute()] ushort wSegmentMapLength, [System.Runtime.InteropServices.InAttribute()] System.Array psaLabel);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2010)]
        public virtual extern void SetHandyStoreData([System.Runtime.InteropServices.InAttribute()] short nBlockNumber, [System.Runtime.InteropServices.InAttribute()] System.Array psaData);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2011)]
        public virtual extern void SetLedBrightness([System.Runtime.InteropServices.InAttribute()] short nBrightness);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2012)]
        public virtual extern void SetPassword([System.Runtime.InteropServices.InAttribute()] System.Array psaPassword, [System.Runtime.InteropServices.InAttribute()] ushort wPasswordLength);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2013)]
        public virtual extern void SetVolumeName([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrDriveLetter, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrName);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2014)]
        public virtual extern void UnlockDrive([System.Runtime.InteropServices.InAttribute()] System.Array psaPassword, [System.Runtime.InteropServices.InAttribute()] ushort wPasswordLength);

        /// <summary>
        /// Page code in, untyped array out, exactly as on IApolloDrive.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2017)]
        public virtual extern System.Array GetDeviceConfigurationPage([System.Runtime.InteropServices.InAttribute()] short nPageCode);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2018)]
        public virtual extern System.Array GetOperationsPage();

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2019)]
        public virtual extern void SetDeviceConfigurationPage([System.Runtime.InteropServices.InAttribute()] System.Array pVal);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2020)]
        public virtual extern void SetOperationsPage([System.Runtime.InteropServices.InAttribute()] System.Array pVal);

        /// <summary>
        /// Last member of the class, matching the last slot of IApolloDrive.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2021)]
        public virtual extern short GetLedBrightness();
    }

    /// <summary>
    /// Creatable coclass for the drive collection, set up like ApolloDevicesClass with its own
    /// class ID.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("C14F6AE8-DA1C-4AD1-81C4-282454F5CC98")]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    public class ApolloDrivesClass : MiteNia.IApolloDrives, MiteNia.ApolloDrives, System.Collections.IEnumerable
    {

        /// <summary>
        /// Returns the wrapped COM enumerator; each element is an object the caller casts.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.TypeLibFuncAttribute(System.Runtime.InteropServices.TypeLibFuncFlags.FRestricted)]
        [System.Runtime.InteropServices.DispIdAttribute(-4)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public virtual extern System.Collections.IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Named integer drive kinds, with a Guid attribute giving the enum a type-library identity.
    /// Casting an int outside 0 to 7 gives an unnamed value without an exception, so switches over
    /// it need a default branch.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("11FA8586-130C-4895-81B3-FFCA37AC0001")]
    public enum ApolloDriveType : int
    {

        /// <summary>
        /// Zero is the default of any unset field of this enum type, so an uninitialised value
        /// reads as Undefined.
        /// </summary>
        Undefined = 0,

        MyBookEssential = 1,

        MyBookElite = 2,

        MyPassportEssential = 3,

        MyPassportElite = 4,

        MyBookStudio = 5,

        MyPassportStudio = 6,

        MyPassport = 7,
    }

    /// <summary>
    /// Same names and values as ApolloDriveType but a separate type with no Guid. Converting
    /// between the two needs a cast, for example (ApolloDriveType)(int)value, which keeps the
    /// number: MyPassport stays 7.
    /// </summary>
    public enum _ApolloDriveType_t : int
    {

        /// <summary>
        /// Also the default for unset fields of this type, matching ApolloDriveType.Undefined.
        /// </summary>
        Undefined = 0,

        MyBookEssential = 1,

        MyBookElite = 2,

        MyPassportEssential = 3,

        MyPassportElite = 4,

        MyBookStudio = 5,

        MyPassportStudio = 6,

        /// <summary>
        /// Highest named value; it equals ApolloDriveType.MyPassport, so both enums cover 0 to 7.
        /// </summary>
        MyPassport = 7,
    }
}
#pragma warning restore 1591
