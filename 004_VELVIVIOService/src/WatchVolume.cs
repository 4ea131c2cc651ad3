using System;
using System.Data.SQLite;
using System.Runtime.InteropServices;

// This class implements a list element for which verifications for a given root directory
// are pending. We have to handle them one at a time. In this element we have the persistent
// configurable data that we need to execute a verify. It is an ephemeral structure.
class WatchVolume
{
	/// <summary>
	/// One pending verify for a root directory; verifies for the same root run one at a time.
	/// </summary>
	public string path;
	public bool fullScan;
	public bool verifyTally;
	public bool deleteOld;

	// Constructor
	public WatchVolume(string volume
		, [MarshalAs(UnmanagedType.U1)] bool fs
		, [MarshalAs(UnmanagedType.U1)] bool vt
		, [MarshalAs(UnmanagedType.U1)] bool delOld
		)									// Shadow copy deletion flag.
	{
		path = volume;
		fullScan = fs;
		verifyTally = vt;
		deleteOld = delOld;
	}

	// Constructor
	public WatchVolume(string volume
		, [MarshalAs(UnmanagedType.U1)] bool fs
		, [MarshalAs(UnmanagedType.U1)] bool vt
		)									// delOld default false
	{
		path = volume;
		fullScan = fs;
		verifyTally = vt;
		// With no flag given, shadow copy deletion is off.
		deleteOld = false;
	}

	// Constructor
	public WatchVolume()
	{
		path = String.Empty;
		fullScan = false;
		// The default instance has an empty path and verifies the tally but does no full scan.
		verifyTally = true;
		deleteOld = false;
	}
}
