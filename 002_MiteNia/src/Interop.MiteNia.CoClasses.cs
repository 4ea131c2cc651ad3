namespace MiteNia
{

    /// <summary>
    /// Event interface of the drive manager's default source interface. A handler added through it
    /// on a COM object reaches _IDriveManagerEvents_EventProvider, which the runtime creates from
    /// this attribute with the object as the connection point container.
    /// </summary>
    [System.Runtime.InteropServices.ComEventInterfaceAttribute(typeof(MiteNia._IDriveManagerEvents), typeof(MiteNia._IDriveManagerEvents_EventProvider))]
    [System.Runtime.InteropServices.ComVisibleAttribute(false)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    public interface _IDriveManagerEvents_Event
    {

        event MiteNia._IDriveManagerEvents_ApolloDriveAddedEventHandler ApolloDriveAdded;

        event MiteNia._IDriveManagerEvents_ApolloDriveRemovedEventHandler ApolloDriveRemoved;
    }

    /// <summary>
    /// Coclass interfaces: each carries the IID of its class's default interface, and "new X()"
    /// creates the class that CoClass names.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("5C864D2F-A665-440C-9BE2-7C85DD74F705")]
    [System.Runtime.InteropServices.CoClassAttribute(typeof(MiteNia.DriveManagerClass))]
    public interface DriveManager : MiteNia.IDriveManager, MiteNia._IDriveManagerEvents_Event
    {
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("5B6CEAD2-9620-437C-9AF9-ED844C5FD14C")]
    [System.Runtime.InteropServices.CoClassAttribute(typeof(MiteNia.ApolloDevicesClass))]
    public interface ApolloDevices : MiteNia.IApolloDevices
    {
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("7A869D27-7160-46B7-953F-2B00C306CDB4")]
    [System.Runtime.InteropServices.CoClassAttribute(typeof(MiteNia.ApolloDriveClass))]
    public interface ApolloDrive : MiteNia.IApolloDrive
    {
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("C32F452D-63A4-41CF-9B87-821F7B08FDC9")]
    [System.Runtime.InteropServices.CoClassAttribute(typeof(MiteNia.ApolloDrivesClass))]
    public interface ApolloDrives : MiteNia.IApolloDrives
    {
    }

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("4FA1B9D0-1F9B-44D2-B144-E670A0F30458")]
    [System.Runtime.InteropServices.CoClassAttribute(typeof(MiteNia.NASDrivesClass))]
    public interface NASDrives : MiteNia.INASDrives
    {
    }
}
