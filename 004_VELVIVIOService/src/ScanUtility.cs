/*
 * Creates one unnamed Win32 event when the class is first used; the event is auto-reset and starts
 * unsignaled. SetRetrieveFoldersChanged signals it, so code waiting on the protected handle learns
 * that the folder list changed.
 */
using System.Runtime.InteropServices;

    internal class ScanUtility
    {
           protected unsafe static void* _hRetrieveFoldersChangedEvent;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe int SetEvent(void* hEvent);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern unsafe void* CreateEventW(void* lpEventAttributes, int bManualReset, int bInitialState, char* lpName);

        static unsafe ScanUtility()
        {
            // With auto-reset, one signal releases one wait, and extra signals sent before that
            // wait merge into one.
            _hRetrieveFoldersChangedEvent = CreateEventW(null, 0, 0, null);
        }

        public ScanUtility()
        {
        }
      
           // method to alert the scanner that the folders to support have changed
        public unsafe static void SetRetrieveFoldersChanged()
        {
            SetEvent(_hRetrieveFoldersChangedEvent);     
        }
    

    }
