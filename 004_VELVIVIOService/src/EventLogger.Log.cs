using System;
using System.Text;

/// <summary>
/// Writes the service's log to VELVIVIO.log in the data folder, one line per entry with its time,
/// level and source. The file is opened for appending on the first entry, and again after
/// ReleaseResources has closed it.
/// </summary>
partial class EventLogger
{
    unsafe public EventLogger()
    {
        _lock = new object();
        _file = string.Format("{0}{1}", Controller.DataPath, "VELVIVIO.log");
        _logFile = NativeMethods.InvalidHandle;
    }

    unsafe protected void Log(string level, string source, string message)
    {
        string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}{4}", DateTime.Now, level, source, message, Environment.NewLine);
        byte[] bytes = Encoding.UTF8.GetBytes(line);
        lock (_lock)
        {
            if (NativeMethods.InvalidHandle == _logFile)
            {
                System.IO.Directory.CreateDirectory(Controller.DataPath);
                _logFile = NativeMethods.CreateFileW(_file, NativeMethods.FILE_APPEND_DATA, 1, null, NativeMethods.OPEN_ALWAYS, 0, null);
            }
            fixed (byte* buffer = bytes)
            {
                uint written = 0;
                NativeMethods.WriteFile(_logFile, buffer, (uint)bytes.Length, &written, null);
            }
            NativeMethods.FlushFileBuffers(_logFile);
        }
    }

    protected void ReleaseResources()
    {
        lock (_lock)
        {
            Close();
        }
    }
}
