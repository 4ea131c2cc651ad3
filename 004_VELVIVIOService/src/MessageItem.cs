using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using VELVIVIO;

// This class implements both the directory watcher work item, and the backup item.
// It contains all the elaborate data required to process a file.
internal class MessageItem
{
	// Per-destination data of a pending backup of this item.
	// We use this class for pending backup operations from the manifest operations.
	protected class BackupInfo : IComparable<BackupInfo>
	{
		/// <summary>
		/// Setting Destination also seeds Manifest while no manifest name exists, so a destination
		/// serves as its own manifest unless one was set first.
		/// </summary>
		public string Destination
		{
			get
			{
				return _destination;
			}
			set
			{
				_destination = value;
				if (String.IsNullOrEmpty(_manifest))
				{
					Manifest = value;
				}
			}
		}
		public string Manifest
		{
			get
			{
				return _manifest;
			}
			// Manifest is write-once: after it becomes non-empty, later assignments are ignored.
			set
			{
				if (String.IsNullOrEmpty(_manifest))
				{
					_manifest = value;
				}
			}
		}
		public Int64 destinationID;
		public Int64 manifestRootID;
		public Int64 manifestPathID;
		public Int64 manifestFileID;
		public Int64 manifestBytes;
		public string manifestHash;

		// Private members.
		protected string _destination;
		protected string _manifest;

		// Constructor
		public BackupInfo()
		{
			_destination = string.Empty;
			destinationID = -1;
			manifestRootID = -1;
			manifestPathID = -1;
			manifestFileID = -1;
			manifestBytes = 0L;
		}

		///////////////////////////////////////////////////////////////////////////
		// Interface methods.

		// Compare method.
		public virtual int CompareTo(BackupInfo b)
		{
			// Ordering and equality use destinationID only, so AddPendingBackup treats two entries
			// with the same ID as duplicates whatever their other fields.
			return destinationID.CompareTo(b.destinationID);
		}
	}

	// We use these variables in order to duplicate
	// the particular order of tally comparisons below.
	protected string _root;
	/// <summary>
	/// Both compare keys are built on first read and cached; later changes to path, file,
	/// destination or op do not refresh them, so set those fields before the item is sorted or
	/// searched.
	/// </summary>
	protected string _pendingBackupCompare;
	protected string _pendingTallyCompare;
	protected List<BackupInfo> pendingBackup;

	public string path;
	public string file;
	public string uid;
	public string hash;
	public FileAttributes attribs;
	public DateTime Created;
	public DateTime Modified;
	public UInt64 createdCompare;
	public UInt64 modifiedCompare;
	public Int64 bytes;
	public ItemOp op;
	public Int64 rootID;
	public Int64 pathID;
	public Int64 fileID;
	public bool initialScan;
	public Int32 shadowCount;
	public Int64 upgradeID;
	public string storelocation;

	// Constructor
	public MessageItem()
	{
		pendingBackup = null;
		_pendingBackupCompare = string.Empty;
		_pendingTallyCompare = string.Empty;
		createdCompare = 0;
		modifiedCompare = 0;
		bytes = 0;
		rootID = -1;
		pathID = -1;
		fileID = -1;
		initialScan = false;
		shadowCount = 4;
		upgradeID = -1;
	}

	// Getter and Setter methods.
	public string PendingBackupCompare
	{
		get
		{
			char[] p = null;
			if (string.IsNullOrEmpty(_pendingBackupCompare))
			{
				p = path.ToCharArray();
				// Example: path "C:\Docs\", file "a.txt", destination "E:\" gives
				// "C:\DOCS\A.TXT+E:\". A null path throws here.
				_pendingBackupCompare = string.Format("{0}{1}+{2}"
					, new string(p)
					, file
					, destination
					).ToUpper();
			}
			return _pendingBackupCompare;
		}
	}

	public string PendingTallyCompare
	{
		get
		{
			char[] p = null;
			if (string.IsNullOrEmpty(_pendingTallyCompare))
			{
				p = path.ToCharArray();
				// op is written as its integer value, so op 2 gives "C:\DOCS\A.TXT+2".
				_pendingTallyCompare = string.Format("{0}{1}+{2}"
					, new string(p)
					, file
					, (Int32)op
					).ToUpper();
			}
			return _pendingTallyCompare;
		}
	}

	// When we ask for the root we may need to extract it from
	// the path, otherwise we just return it previously stored.
	public string root
	{
		get
		{
			// An empty root, including one assigned as empty, is derived again from path on each
			// read until a non-empty value results.
			if (string.IsNullOrEmpty(_root))
			{
				_root = BackupRule.RootFromPath(path);
			}
			return _root;
		}
		set
		{
			_root = value;
		}
	}
	/// <summary>
	/// These single-value properties act on pendingBackup[0]. Getters return defaults (empty
	/// string, -1, or 0 for bytes) when the list is null; setters create a one-entry list first.
	/// </summary>
	public string Manifest
	{
		get
		{
			BackupInfo b = null;
			b = null;
			if (null != pendingBackup)
			{
				// The list is either null or non-empty; PopPendingBackup keeps this by nulling it
				// when the last entry goes.
				b = pendingBackup[0];
			}
			string ret;
			if (null != b)
			{
				ret = b.Manifest;
			}
			else
			{
				ret = string.Empty;
			}
			return ret;
		}
	}
	public string destination
	{
		get
		{
			BackupInfo b = null;
			b = null;
			if (null != pendingBackup)
			{
				b = pendingBackup[0];
			}
			string ret;
			if (null != b)
			{
				ret = b.Destination;
			}
			else
			{
				ret = string.Empty;
			}
			return ret;
		}
		set
		{
			BackupInfo b = null;
			if (null == pendingBackup)
			{
				pendingBackup = new List<BackupInfo>();
				pendingBackup.Add(new BackupInfo());
			}
			b = pendingBackup[0];
			b.Destination = value;
		}
	}
	public Int64 destinationID
	{
		get
		{
			BackupInfo b = null;
			b = null;
			if (null != pendingBackup)
			{
				b = pendingBackup[0];
			}
			Int64 ret;
			if (null != b)
			{
				ret = b.destinationID;
			}
			else
			{
				ret = -1;
			}
			return ret;
		}
		set
		{
			BackupInfo b = null;
			if (null == pendingBackup)
			{
				pendingBackup = new List<BackupInfo>();
				pendingBackup.Add(new BackupInfo());
			}
			b = pendingBackup[0];
			b.destinationID = value;
		}
	}
	public Int64 manifestRootID
	{
		get {
			BackupInfo b = null;
			b = null;
			if (null != pendingBackup)
			{
				b = pendingBackup[0];
			}
			Int64 ret;
			if (null != b)
			{
				ret = b.manifestRootID;
			}
			else
			{
				ret = -1;
			}
			return ret;
		}
		set
		{
			BackupInfo b = null;
			if (null == pendingBackup)
			{
				pendingBackup = new List<BackupInfo>();
				pendingBackup.Add(new BackupInfo());
			}
			b = pendingBackup[0];
			b.manifestRootID = value;
		}
	}
	public Int64 manifestPathID
	{
		get
		{
			BackupInfo b = null;
			b = null;
			if (null != pendingBackup)
			{
				b = pendingBackup[0];
			}
			Int64 ret;
			if (null != b)
			{
				ret = b.manifestPathID;
			}
			else
			{
				ret = -1;
			}
			return ret;
		}
		set
		{
			BackupInfo b = null;
			if (null == pendingBackup)
			{
				pendingBackup = new List<BackupInfo>();
				pendingBackup.Add(new BackupInfo());
			}
			b = pendingBackup[0];
			b.manifestPathID = value;
		}
	}
	public Int64 manifestFileID
	{
		get
		{
			BackupInfo b = null;
			b = null;
			if (null != pendingBackup)
			{
				b = pendingBackup[0];
			}
			Int64 ret;
			if (null != b)
			{
				ret = b.manifestFileID;
			}
			else
			{
				ret = -1;
			}
			return ret;
		}
		set
		{
			BackupInfo b = null;
			if (null == pendingBackup)
			{
				pendingBackup = new List<BackupInfo>();
				pendingBackup.Add(new BackupInfo());
			}
			b = pendingBackup[0];
			b.manifestFileID = value;
		}
	}
	public Int64 manifestBytes
	{
		get
		{
			BackupInfo b = null;
			b = null;
			if (null != pendingBackup)
			{
				b = pendingBackup[0];
			}
			Int64 ret;
			if (null != b)
			{
				ret = b.manifestBytes;
			}
			else
			{
				ret = 0;
			}
			return ret;
		}
		set
		{
			BackupInfo b = null;
			if (null == pendingBackup)
			{
				pendingBackup = new List<BackupInfo>();
				pendingBackup.Add(new BackupInfo());
			}
			b = pendingBackup[0];
			b.manifestBytes = value;
		}
	}
	public string manifestHash
	{
		get
		{
			BackupInfo b = null;
			b = null;
			if (null != pendingBackup)
			{
				b = pendingBackup[0];
			}
			string ret;
			if (null != b)
			{
				ret = b.manifestHash;
			}
			else
			{
				ret = string.Empty;
			}
			return ret;
		}
		set
		{
			BackupInfo b = null;
			if (null == pendingBackup)
			{
				pendingBackup = new List<BackupInfo>();
				pendingBackup.Add(new BackupInfo());
			}
			b = pendingBackup[0];
			b.manifestHash = value;
		}
	}

	// Remove first element of pendingBackup. When no elements remain in the list, we set to null.
	public void PopPendingBackup()
	{
		// Popping moves the next destination into the single-value properties above.
		if (null != pendingBackup)
		{
			pendingBackup.RemoveAt(0);
			if (0 == pendingBackup.Count)
			{
				pendingBackup = null;
			}
		}
	}

	// Returns true if pendingBackup has any elements.
	[return: MarshalAs(UnmanagedType.U1)]
	public bool HasPendingBackup()
	{
		return null != pendingBackup && pendingBackup.Count > 0;
	}

	// Add a new BackupInfo element to the pendingBackup list.
	// The three comparator fields compared here must not be DB-NULL.
	// It is typical when we call this with a new MessageItem that came
	// from the directory watcher. It is not typical when the item came
	// from files listed in a manifest.
	[return: MarshalAs(UnmanagedType.U1)]
	public bool AddPendingBackup(Int64 DestinationID
											, string Destination
											, Int64 ManifestRootID
											, Int64 ManifestPathID
											, Int64 ManifestFileID
											, Int64 ManifestBytes
											, string ManifestHash
		)
	{
		BackupInfo info = null;
		bool bRet = false;
		Int32 i;

		// With an existing list the entry is inserted in destinationID order; an entry with an ID
		// already present is rejected and false is returned.
		if (pendingBackup != null)
		{
			// Make a new pending backup structure
			info = new BackupInfo();
			info.destinationID = DestinationID;
			info.Destination = Destination;
			info.manifestRootID = ManifestRootID;
			info.manifestPathID = ManifestPathID;
			info.manifestFileID = ManifestFileID;
			info.manifestBytes = ManifestBytes;
			info.manifestHash = ManifestHash;
			i = pendingBackup.BinarySearch(info);
			if (i < 0)
			{
				// Process insertion in sorted order
				// by insertion of the new item.
				pendingBackup.Insert(~i, info);
				bRet = true;
			}
		}
		else
		{
			// With no list, the first setter creates the entry; destinationID goes first and
			// destination also seeds Manifest. This path always returns true.
			destinationID = DestinationID;
			destination = Destination;
			manifestRootID = ManifestRootID;
			manifestPathID = ManifestPathID;
			manifestFileID = ManifestFileID;
			manifestBytes = ManifestBytes;
			manifestHash = ManifestHash;
			bRet = true;
		}
		return bRet;
	}
}
