/*
 * Declares an IDispatch-only COM event interface and two parameterless delegate types that match
 * its two event methods, so .NET handlers can be attached.
 */
namespace MiteNia
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, Guid("6ED8CAD8-785C-4F2D-8F67-85E70B3EE1C2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface _IDriveManagerEvents
    {
        /// <summary>
        /// Events are matched by these DispIds rather than by method order, so each must equal the
        /// ID the COM source fires.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(1)]
        void ApolloDriveAdded();
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(2)]
        void ApolloDriveRemoved();
    }

    /// <summary>
    /// ComVisible(false) keeps these delegates out of COM exposure.
    /// </summary>
    [ComVisible(false)]
    public delegate void _IDriveManagerEvents_ApolloDriveAddedEventHandler();

    [ComVisible(false)]
    public delegate void _IDriveManagerEvents_ApolloDriveRemovedEventHandler();
}
