// Example caller of the drive manager interop: creates the drive manager, adds handlers for its
// two drive events, waits for Enter, then removes them. It needs the registered COM server; where
// there is no COM (Mono on Linux) it hands the drive manager's stand-in, which watches this
// machine's mounts, to the event provider instead.
using System;
using System.Runtime.InteropServices;
using MiteNia;

namespace MiteNiaExample
{
    internal static class Program
    {
        private static int Main()
        {
            _IDriveManagerEvents_Event manager;
            bool standIn = false;
            try
            {
                manager = new DriveManager();
                Console.WriteLine("Drive manager created.");
            }
            catch (DllNotFoundException)
            {
                // No COM here: the stand-in is handed to the event provider as the runtime hands
                // it a COM object, as the connection point container.
                var attr = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(_IDriveManagerEvents_Event), typeof(ComEventInterfaceAttribute));
                manager = (_IDriveManagerEvents_Event)Activator.CreateInstance(attr.EventProvider, new DriveManagerStandIn());
                standIn = true;
                Console.WriteLine("No COM here: the drive manager's stand-in watches this machine's mounts.");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The drive manager could not be created: " + e.GetType().Name + ": " + e.Message);
                return 1;
            }

            _IDriveManagerEvents_ApolloDriveAddedEventHandler added = () => Console.WriteLine("A drive was added.");
            _IDriveManagerEvents_ApolloDriveRemovedEventHandler removed = () => Console.WriteLine("A drive was removed.");
            manager.ApolloDriveAdded += added;
            manager.ApolloDriveRemoved += removed;
            Console.WriteLine("Waiting for drive events; press Enter to stop.");
            Console.ReadLine();
            manager.ApolloDriveAdded -= added;
            if (standIn)
                // Removing the last handler would call Marshal.ReleaseComObject, which refuses the
                // managed stand-in; Dispose unadvises the sink and its finalizer drops that refusal.
                ((IDisposable)manager).Dispose();
            else
                manager.ApolloDriveRemoved -= removed;
            Console.WriteLine("Handlers removed.");
            return 0;
        }
    }
}
