/*
 * Process-wide logger reached through Singleton; LogInformation and LogError both pass through Log
 * with a level tag. Disposal, whether explicit or by the finalizer, ends in ReleaseResources.
 */
using System;

partial class EventLogger : System.IDisposable
{
    protected string      _file;
    protected object      _lock;
    protected static EventLogger _instance = null;
    unsafe protected void*       _logFile;

    unsafe protected void Close()
    {
	    // Setting the handle back to InvalidHandle makes a second Close do nothing.
	    if (NativeMethods.InvalidHandle != _logFile)
	    {
		    NativeMethods.CloseHandle(_logFile);
		    _logFile = NativeMethods.InvalidHandle;
	    }
    }

    private void DisposeManaged()
    {
        ReleaseResources();
    }

    protected virtual void Dispose(bool disposing)
    {
        if(disposing)
        {
            this.DisposeManaged();
        }
        else
        {
            this.ReleaseResources();
        }
    }

    // Access our singleton object
    public static EventLogger Singleton
    {
        // One thread at a time, so only one EventLogger is built.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        get
        {
            if (null == _instance)
            {
                _instance = new EventLogger();
            }

            return _instance;
        }
    }

    public void LogInformation(string source, string message)
    {
        // Both tags are five characters wide; "INFO " is padded with a space.
        Log("INFO ", source, message);
    }

    public void LogError(string source, string message)
    {
        Log("ERROR", source, message);
    }

    public void Dispose()
    {
        Dispose(true);
        // Dispose has already released resources, so the finalizer is no longer needed.
        System.GC.SuppressFinalize(this);
    }

    // Destructor -- see Dispose pattern best pratice and MS docs
    ~EventLogger()
    {
        Dispose(false);
    }
}
