// Example caller of the drive manager interop: creates the drive manager, adds handlers for its
// two drive events, waits for Enter, then removes them. It needs the registered COM server.
using System;
using MiteNia;

namespace MiteNiaExample
{
    internal static class Program
    {
        private static int Main()
        {
            DriveManager manager;
            try
            {
                manager = new DriveManager();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The drive manager could not be created: " + e.GetType().Name + ": " + e.Message);
                return 1;
            }
            Console.WriteLine("Drive manager created.");

            _IDriveManagerEvents_ApolloDriveAddedEventHandler added = () => Console.WriteLine("A drive was added.");
            _IDriveManagerEvents_ApolloDriveRemovedEventHandler removed = () => Console.WriteLine("A drive was removed.");
            manager.ApolloDriveAdded += added;
            manager.ApolloDriveRemoved += removed;
            Console.WriteLine("Waiting for drive events; press Enter to stop.");
            Console.ReadLine();
            manager.ApolloDriveAdded -= added;
            manager.ApolloDriveRemoved -= removed;
            Console.WriteLine("Handlers removed.");
            return 0;
        }
    }
}
