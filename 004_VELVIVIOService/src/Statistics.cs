/*
 * Collects per-user backup statistics through a single queue. Producers call the Add…Extension and
 * Error methods, which enqueue a StatisticsItem and signal a manual-reset event. DoWork later
 * drains that queue one item at a time: Error items go to ErrorStatistic, which keeps per-user
 * DataSets of error rows, and every other item goes to AddStatistic, which writes category rows
 * through UserStatisticsManager. Both methods find the users whose rules apply to an item's path,
 * and they share one rule cache in _userRules and _lastPath; SetRulesChanged signals an auto-reset
 * event that makes the next of them reload. Pending totals per source and destination pair are
 * kept in four dictionaries, guarded by the same lock as the extension-to-category map.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Runtime.Remoting;
using VELVIVIO;

partial class Statistics : Throttle
{
	/// <summary>
	/// Every dictionary keyed by an extension or a pair string uses a case-insensitive
	/// current-culture comparer, so "JPG" and "jpg" find the same categories, and pair keys that
	/// differ only in case share one total.
	/// </summary>
	protected Statistics()
	{
        _SyncRoot= new object();
        _ExtensionToCategory = new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);
        _PairToCategoryToBytesPendingTotal = new Dictionary<string, long>(StringComparer.CurrentCultureIgnoreCase);
        _PairToCategoryToFilesPendingTotal = new Dictionary<string, long>(StringComparer.CurrentCultureIgnoreCase);
        _PairToCategoryToBytesPendingComplete = new Dictionary<string, long>(StringComparer.CurrentCultureIgnoreCase);
        _PairToCategoryToFilesPendingComplete = new Dictionary<string, long>(StringComparer.CurrentCultureIgnoreCase);
	}

    /// <summary>
    /// The queue and both native events are static, so every instance and every caller shares them.
    /// </summary>
    static unsafe Statistics()
    {
        // Arguments follow CreateEventW: manual-reset and unsignaled, so the event stays signaled
        // until DoWork resets it on an empty queue.
        _hStatisticsEvent = NativeMethods.CreateEventW(null, 1, 0, null);
        // Auto-reset and unsignaled, so one successful zero-timeout wait consumes each signal.
        _hRulesChangedEvent = NativeMethods.CreateEventW(null, 0, 0, null);
        _queueBuildStatistics = new List<IManifest>();
        _queueStatistics = new Queue<StatisticsItem>();
    }

    /// <summary>
    /// Drains the queue until it is empty or shutdown is signaled, then returns. Items are taken
    /// one per lock, so producers can enqueue while an item is being processed. The controller must
    /// be set first, because each pass reads _controller.ShutdownEvent.
    /// </summary>
    protected unsafe void DoWork()
    {
        StatisticsItem item = null;

        // Read once per call, so a throttle change takes effect at the next DoWork.
        ThrottleLevel = BackupManager.Singleton.Throttle;
        item = null;
        do
        {
            item = null;
            lock (_queueStatistics)
            {
                try
                {
                    if (_queueStatistics.Count > 0)
                    {
                        item = _queueStatistics.Dequeue();
                    }
                    else
                    {
                        // The reset runs under the same lock the Add… methods hold while they
                        // enqueue and set the event, so the signal for an item enqueued after the
                        // empty check cannot be lost.
                        _queueStatistics.TrimExcess();
                        NativeMethods.ResetEvent(_hStatisticsEvent);
                    }
                }
                catch (InvalidOperationException)
                {
                    // Dequeue throws InvalidOperationException on an empty queue; that case is
                    // handled like the empty branch, leaving item null so the loop ends.
                    _queueStatistics.TrimExcess();
                    NativeMethods.ResetEvent(_hStatisticsEvent);
                }
            }

            if (null != item)
            {
                // Items of kind Error come from Error(); ErrorStatistic takes _ExtensionToCategory
                // again itself, which the re-entrant monitor allows.
                if (VELVIVIO.StatisticType.Error == item.Kind)
                {
                    lock (_ExtensionToCategory)
                    {
                        ErrorStatistic(item);
                    }
                }
                else
                {
                    // Every other kind goes here, but AddStatistic acts only on
                    // StatisticType.Source; any other kind is consumed with no effect.
                    AddStatistic(item.Kind, item.SourceID, item.DestinationID, item.FileID, item.Path, item.File, item.Extension, item.Bytes, item.Files);
                }
            }

            // A zero timeout polls without blocking; on shutdown the loop stops after the current
            // item and leaves the remaining items queued.
            if (NativeMethods.WAIT_OBJECT_0 == NativeMethods.WaitForSingleObject(_controller.ShutdownEvent, 0u))
            {
                break;
            }
        }
        while (null != item);
    }

	/// <summary>
	/// Updates the category rows for one file in the per-user statistics. Negative bytes or files
	/// mean remove the rows for fileID; otherwise the rows are set, with a file count of 0 stored
	/// as 1. An id of -1 means that side is absent. A source alone touches rows under destination
	/// -1, and only for users whose rules accept the file. A destination touches every user mapped
	/// to it.
	/// </summary>
	public unsafe void AddStatistic(VELVIVIO.StatisticType Kind, long sourceId, long destinationId, long fileID, string path, string file, string ext, long bytes, long files)
	{
		List<string> lstCategory = null;
        UserStatistics manifest = null;
        UserStatistics manifestItem = null;
        int count, i, j;
        UserStatistics allUsersManifest = null;
        IEnumerator<KeyValuePair<int, List<BackupRule>>> users;
        IEnumerator<KeyValuePair<long, Dictionary<int, List<BackupRule>>>> destinations;
        string category;
        long filesSelect, filesSelect2;
        uint flag;
        List<BackupRule> ruleList = null;
        allUsersManifest = null;
        manifest = null;
		category = null;
        destinations = null;
        users = null;
        manifest = null;
        manifestItem = null;
		try
		{
			if (null == _userRules)
			{
				_userRules = new Dictionary<int, List<BackupRule>>();
			}

            if (null == _mapDestinationToRules)
            {
                _mapDestinationToRules = new Dictionary<long, Dictionary<int, List<BackupRule>>>();
            }

            // This zero-timeout check consumes the auto-reset signal; clearing _lastPath forces
            // the reload below even when path matches the cached one.
            if (NativeMethods.WAIT_OBJECT_0 == NativeMethods.WaitForSingleObject(_hRulesChangedEvent, 0u))
            {
                _lastPath = string.Empty;
            }

            // Rules are cached for the last path seen, so a run of items for one path reads
            // settings once. Before the first load _lastPath is null, which compares unequal to
            // any non-null path; a null path then loads nothing and leaves both maps empty.
            if (0 != string.Compare(_lastPath, path))
            {
                // Cleared before reloading so no rules of the previous path remain; the
                // destination map is rebuilt from these rules right after.
                _userRules.Clear();
                Settings.Singleton.GetRulesForSourcePath(path, ref _userRules);
                _lastPath = path;
                _mapDestinationToRules.Clear();
                Module1.FilterRulesMapDestinations(_userRules, ref _mapDestinationToRules);

            }
            // Only the Source kind has a case; any other kind leaves this method without changes.
            switch (Kind)
            {
                case VELVIVIO.StatisticType.Source:
                    lstCategory = null;
                    // An exact extension entry wins over the "*.*" fallback. With neither,
                    // lstCategory stays null, no per-user rows change, and only the all-users
                    // delete below can still run.
                    if (_ExtensionToCategory.ContainsKey(ext))
                    {
                        lstCategory = _ExtensionToCategory[ext];
                    }
                    else if (_ExtensionToCategory.ContainsKey("*.*"))
                    {
                        lstCategory = _ExtensionToCategory["*.*"];
                    }

                    // The same flag value is passed to FilterRule in ErrorStatistic.
                    flag = 128u;
                    // Covers a source with no destination: rows are keyed with destination -1, and
                    // only for users whose rule list accepts path and file.
                    if (-1 != sourceId && -1 == destinationId)
                    {
                        foreach(KeyValuePair<int, List<BackupRule>> user in _userRules)
                        {
                            // User key -1 is skipped here and in every other loop over users.
                            if (-1 == user.Key)
                            {
                                continue;
                            }
                            ruleList = user.Value;
                            if(Module1.FilterRule(ruleList, path, file, flag)
                                && null != lstCategory)
                            {
                            manifest = null;
                            try{
                            
                                category = null;
                                // Lock creates the user's entry on first use and holds its monitor
                                // until Unlock in the finally; if Lock throws, manifest is still
                                // null and Unlock does nothing.
                                manifest = UserStatisticsManager.Singleton.Lock(user.Key);
                                count = lstCategory.Count;
                                for ( i = 0; i < count; ++i )
                                {
                                    category = lstCategory[i];
                                    // Either count below zero means removal. For example, 4096
                                    // bytes with files -1 deletes the rows, while 4096 bytes with
                                    // files 0 stores 1 file and 4096 bytes.
                                    if (0 > bytes || 0 > files)
                                    {
                                        manifest.DeleteStatistic(category, fileID, sourceId, -1);
                                    }
                                    else
                                    {
                                        filesSelect = (0 == files) ? 1 : files;
                                        manifest.SetStatistic(category, fileID, sourceId, -1, filesSelect, bytes);
                                    }
                                }
                                }finally
                                {
                                    UserStatisticsManager.Singleton.Unlock(manifest);
                                }
                            }
                        }
                    }

                    // Every user of this destination in the destination map is updated here
                    // without calling FilterRule. Each gets one row per source and destination,
                    // plus one row under source -1 for the destination total.
                    if (-1 != destinationId)
                    {
                        // The whole map is scanned and only the entry whose key equals
                        // destinationId is used; a destination not in the map updates no user.
                        destinations = _mapDestinationToRules.GetEnumerator();
                        while (destinations.MoveNext())
                        {
                            if (destinationId != destinations.Current.Key)
                            {
                                continue;
                            }
                            users = destinations.Current.Value.GetEnumerator();
                            while (users.MoveNext())
                            {
                                if (-1 == users.Current.Key)
                                {
                                    continue;
                                }
                                if (null != lstCategory)
                                {
                                    manifestItem = null;
                                    try
                                    {
                                        
                                        category = null;
                                        manifestItem = UserStatisticsManager.Singleton.Lock(users.Current.Key);
                                        count = lstCategory.Count;
                                        for (j = 0; j < count; ++j)
                                        {
                                            category = lstCategory[j];
                                            if (0 > bytes || 0 > files)
                                            {
                                                // With a known source, both the source row and the
                                                // destination total row under source -1 are removed;
                                                // with sourceId -1, only the total row is removed.
                                                if (-1 != sourceId)
                                                {
                                                    manifestItem.DeleteStatistic(category, fileID, sourceId, destinationId);
                                                }
                                                manifestItem.DeleteStatistic(category, fileID, -1, destinationId);
                                            }
                                            else
                                            {
                                                // Writes split the same way: the source row only
                                                // when sourceId is set, and the -1 total row always.
                                                if (-1 != sourceId)
                                                {
                                                    filesSelect = (0 == files) ? 1 : files;
                                                    manifestItem.SetStatistic(category, fileID, sourceId, destinationId, filesSelect, bytes);
                                                }
                                                filesSelect2 = (0 == files) ? 1 : files;
                                                manifestItem.SetStatistic(category, fileID, -1, destinationId, filesSelect2, bytes);

                                            }
                                        }
                                    }
                                    finally
                                    {
                                        UserStatisticsManager.Singleton.Unlock(manifestItem);
                                    }
                                }
                            }
                        }
                    }

                    // The all-users entry, keyed Int32.MaxValue, is touched only when both ids are
                    // known and the call is a removal. Writes never reach it here, and its
                    // Category.All row is deleted whether or not the extension had categories.
                    if (-1 != sourceId && -1 != destinationId)
                    {
                        if (0 > bytes || 0 > files)            
                        {
                            allUsersManifest = null;
                            try
                            {
                                allUsersManifest = UserStatisticsManager.Singleton.Lock(Int32.MaxValue);
                                allUsersManifest.DeleteStatistic(Category.All.ID, fileID, sourceId, destinationId);
                            }
                            finally
                            {
                                UserStatisticsManager.Singleton.Unlock(allUsersManifest);
                            }
                        }
                    }

                    break;
            }
		}
		finally
		{ }
	}

	static protected Statistics _instance = null;
	/// <summary>
	/// Created on first access; the constructor is protected, so outside subclasses this is the
	/// only way to get an instance.
	/// </summary>
	static public Statistics Singleton
	{
		get
		{
			if ( null == _instance )
			{
				_instance = new Statistics();
			}
			return _instance;
		}
	}

    /// <summary>
    /// Must be set before DoWork runs, since DoWork reads _controller.ShutdownEvent on every pass.
    /// </summary>
    public Controller controller
    {
        set
        {
            _controller = value;
        }
    }
	static protected unsafe void *_hStatisticsEvent;
    static protected unsafe void* _hRulesChangedEvent;
	static protected List<IManifest> _queueBuildStatistics;
	static protected Queue<StatisticsItem> _queueStatistics;

	/// <summary>
	/// Path whose rules are currently loaded in _userRules and _mapDestinationToRules; string.Empty
	/// makes the next AddStatistic or ErrorStatistic reload.
	/// </summary>
	protected string _lastPath;

	/// <summary>
	/// User ID to that user's rules for _lastPath.
	/// </summary>
	protected Dictionary<int, List<BackupRule>> _userRules;
	/// <summary>
	/// Destination ID to user ID to rules, rebuilt from _userRules by
	/// Module1.FilterRulesMapDestinations whenever AddStatistic reloads.
	/// </summary>
	protected Dictionary<long, Dictionary<int, List<BackupRule>>> _mapDestinationToRules;

	/// <summary>
	/// Keeps each extension's category list sorted and free of duplicates. BinarySearch returns the
	/// complement of the insertion point when a category is missing: adding "Images" to [Docs,
	/// Music] returns ~1, so it is inserted at index 1. An existing category is left alone. Sorting
	/// is case-sensitive, even though extension lookup is not.
	/// </summary>
	public void SetFileExtensionToCategory( string extension, string category )
	{
		List<string> lstCategory = null;

		lock (_ExtensionToCategory)
		{
			if ( !_ExtensionToCategory.ContainsKey( extension ) )
			{
				_ExtensionToCategory.Add(extension, new List<string>());
			}
			lstCategory = _ExtensionToCategory[extension];
			int i = lstCategory.BinarySearch(category);
			if ( 0 > i )
			{
				lstCategory.Insert(~i, category);
			}
		}
	}
	/// <summary>
	/// Extension to sorted category names. Its monitor also guards the four pending dictionaries,
	/// the error DataSets and the rule cache in ErrorStatistic.
	/// </summary>
	protected Dictionary<string, List<string>> _ExtensionToCategory;
	/// <summary>
	/// Keyed by "source+destination". The Total pair grows through AddPairPendingTotal and the
	/// Complete pair through AddPairPendingTotalComplete; ResetPairPending zeroes all four.
	/// </summary>
	protected Dictionary<string, long> _PairToCategoryToBytesPendingTotal;
	protected Dictionary<string, long> _PairToCategoryToFilesPendingTotal;
	protected Dictionary<string, long> _PairToCategoryToBytesPendingComplete;
	protected Dictionary<string, long> _PairToCategoryToFilesPendingComplete;


    /// <summary>
    /// Each Add… method enqueues a copy of the item carrying its own kind and sets the statistics
    /// event, both under the queue lock, so a waiting DoWork is woken for it.
    /// </summary>
    public unsafe void AddSourceExtension(StatisticsItem item)
    {
        lock (_queueStatistics)
        {
            _queueStatistics.Enqueue(new StatisticsItem(item, VELVIVIO.StatisticType.Source));
            NativeMethods.SetEvent(_hStatisticsEvent);
        }
	}
	/// <summary>
	/// Uses StatisticType.Source, the same kind as AddSourceExtension, so both take the same path
	/// in AddStatistic.
	/// </summary>
	public unsafe void AddPairBackupExtension(StatisticsItem item)
    {
        lock (_queueStatistics)
        {
            _queueStatistics.Enqueue(new StatisticsItem(item, StatisticType.Source));
            NativeMethods.SetEvent(_hStatisticsEvent);
        }

	}
	/// <summary>
	/// Version, Deleted and Blacklisted items are queued like the others, but AddStatistic has no
	/// case for their kinds.
	/// </summary>
	public unsafe void AddPairVersionsExtension(StatisticsItem item)
	{
		lock (_queueStatistics)
		{
			_queueStatistics.Enqueue(new StatisticsItem(item, StatisticType.Version));
			NativeMethods.SetEvent(_hStatisticsEvent);
		}
	}
	public unsafe void AddPairDeletedExtension(StatisticsItem item)
	{
		lock (_queueStatistics)
		{
			_queueStatistics.Enqueue(new StatisticsItem(item, StatisticType.Deleted));
			NativeMethods.SetEvent(_hStatisticsEvent);
		}
	}
	public unsafe void AddPairBlacklistedExtension(StatisticsItem item)
	{
		lock (_queueStatistics)
		{
			_queueStatistics.Enqueue(new StatisticsItem(item, StatisticType.Blacklisted));
			NativeMethods.SetEvent(_hStatisticsEvent);
		}
	} 

	/// <summary>
	/// Adds to the pair's running totals, creating them at 0 first; two calls with 100 and 50 bytes
	/// leave 150, and negative arguments subtract.
	/// </summary>
	public void AddPairPendingTotal( string source, string destination, long bytes, long files )
	{
		string sourceDestination = null;

		sourceDestination = string.Format("{0}+{1}", source, destination);
		lock (_ExtensionToCategory)
		{
			if (!_PairToCategoryToBytesPendingTotal.ContainsKey(sourceDestination))
			{
				_PairToCategoryToBytesPendingTotal.Add(sourceDestination, 0);
			}
			if (!_PairToCategoryToFilesPendingTotal.ContainsKey(sourceDestination))
			{
				_PairToCategoryToFilesPendingTotal.Add(sourceDestination, 0);
			}
            _PairToCategoryToBytesPendingTotal[sourceDestination] = _PairToCategoryToBytesPendingTotal[sourceDestination] + bytes;
            _PairToCategoryToFilesPendingTotal[sourceDestination] = _PairToCategoryToFilesPendingTotal[sourceDestination] + files;
		}

	}
	public void AddPairPendingTotalComplete( string source, string destination, long bytes, long files )
	{
		string sourceDestination = null;

		sourceDestination = string.Format("{0}+{1}", source, destination);
		lock (_ExtensionToCategory)
		{
			if (!_PairToCategoryToBytesPendingComplete.ContainsKey(sourceDestination))
			{
				_PairToCategoryToBytesPendingComplete.Add(sourceDestination, 0);
			}
			if (!_PairToCategoryToFilesPendingComplete.ContainsKey(sourceDestination))
			{
				_PairToCategoryToFilesPendingComplete.Add(sourceDestination, 0);
			}
            _PairToCategoryToBytesPendingComplete[sourceDestination] = _PairToCategoryToBytesPendingComplete[sourceDestination] + bytes;
            _PairToCategoryToFilesPendingComplete[sourceDestination] = _PairToCategoryToFilesPendingComplete[sourceDestination] + files;
		}

	}
	/// <summary>
	/// Sets existing totals to 0 but keeps their keys; a pair never added stays absent, which the
	/// getters read as 0 anyway.
	/// </summary>
	public void ResetPairPending( string source, string destination )
	{
		string sourceDestination = null;

		sourceDestination = string.Format("{0}+{1}", source, destination);
		lock (_ExtensionToCategory)
		{
			if (_PairToCategoryToBytesPendingTotal.ContainsKey(sourceDestination))
			{
				_PairToCategoryToBytesPendingTotal[sourceDestination] = 0;
			}
			if (_PairToCategoryToFilesPendingTotal.ContainsKey(sourceDestination))
			{
				_PairToCategoryToFilesPendingTotal[sourceDestination] = 0;
			}
			if (_PairToCategoryToBytesPendingComplete.ContainsKey(sourceDestination))
			{
				_PairToCategoryToBytesPendingComplete[sourceDestination] = 0;
			}
			if (_PairToCategoryToFilesPendingComplete.ContainsKey(sourceDestination))
			{
				_PairToCategoryToFilesPendingComplete[sourceDestination] = 0;
			}
		}
	}
	/// <summary>
	/// Outputs are zeroed before the lookups, so an unknown pair yields 0 bytes and 0 files.
	/// </summary>
	public void GetPairPendingTotal( string source, string destination, ref long bytes, ref long files )
	{
		string sourceDestination = null;

		sourceDestination = string.Format("{0}+{1}", source, destination);
		lock (_ExtensionToCategory)
		{
			files = 0;
			bytes = 0;
			if (_PairToCategoryToBytesPendingTotal.ContainsKey(sourceDestination))
			{
				bytes = _PairToCategoryToBytesPendingTotal[sourceDestination];
			}
			if (_PairToCategoryToFilesPendingTotal.ContainsKey(sourceDestination))
			{
				files = _PairToCategoryToFilesPendingTotal[sourceDestination];
			}
		}
	}
	/// <summary>
	/// Same as GetPairPendingTotal, for the completed counters.
	/// </summary>
	public void GetPairPendingTotalComplete(string source, string destination, ref long bytes, ref long files)
	{
		string sourceDestination = null;

		sourceDestination = string.Format("{0}+{1}", source, destination);
		lock (_ExtensionToCategory)
		{
			files = 0;
			bytes = 0;
			if (_PairToCategoryToBytesPendingComplete.ContainsKey( sourceDestination ) )
			{
				bytes = _PairToCategoryToBytesPendingComplete[sourceDestination];
			}
			if (_PairToCategoryToFilesPendingComplete.ContainsKey(sourceDestination))
			{
				files = _PairToCategoryToFilesPendingComplete[sourceDestination];
			}
		}
	}

    const string tableError = "Errors";
    /// <summary>
    /// The primary key (DestinationID, FileID) allows one error row per file and destination;
    /// ErrorStatistic relies on this to find, update or delete that row with Rows.Find.
    /// </summary>
    protected DataTable CreateErrorTable(string name)
    {
        DataTable t = null;
        DataColumn[] keys;
        DataColumn colFileID, colBytes, colError, colDestinationID;
        DataColumn colDirectoryID = null;

        colError = colFileID = colDirectoryID = colDestinationID = null;
        DataColumn colDate;
        colBytes = colError = colDate = null;
        keys = null;

        t = new DataTable(name);

        colDestinationID = new DataColumn("DestinationID", typeof(long));
        colFileID = new DataColumn("FileID", typeof(long));
        colDirectoryID = new DataColumn("DirectoryID", typeof(long));
        colBytes = new DataColumn("Bytes", typeof(long));
        colError = new DataColumn("Error", typeof(int));
        colDate = new DataColumn("Date", typeof(DateTime));

        colBytes.DefaultValue = 0;
        colError.DefaultValue = 0;

        t.Columns.Add(colDestinationID);
        t.Columns.Add(colFileID);
        t.Columns.Add(colDirectoryID);
        t.Columns.Add(colBytes);
        t.Columns.Add(colError);
        t.Columns.Add(colDate);

        keys = new DataColumn[2];
        keys[0] = colDestinationID;
        keys[1] = colFileID;
        t.PrimaryKey = keys;

        return t;
    }

    /// <summary>
    /// Builds a table keyed by (Category, Kind), with a non-null Category and with Files and Bytes
    /// defaulting to 0.
    /// </summary>
    protected DataTable CreateTable(string name)
    {
        DataTable t = null;
        DataColumn[] keys;
        DataColumn colCategory, colFiles, colBytes;
        DataColumn colKind = null;

        colFiles = colCategory = colKind = null;
        colBytes = null;
        keys = null;

        t = new DataTable(name);

        colCategory = new DataColumn("Category", typeof(string));
        colKind = new DataColumn("Kind", typeof(StatisticType));
        colFiles = new DataColumn("Files", typeof(long));
        colBytes = new DataColumn("Bytes", typeof(long));

        colCategory.AllowDBNull = false;
        colFiles.DefaultValue = 0;
        colBytes.DefaultValue = 0;

        t.Columns.Add(colCategory);
        t.Columns.Add(colKind);
        t.Columns.Add(colFiles);
        t.Columns.Add(colBytes);

        keys = new DataColumn[2];
        keys[0] = colCategory;
        keys[1] = colKind;
        t.PrimaryKey = keys;

        return t;
    }

    /// <summary>
    /// User ID to a DataSet holding one error table per source and destination pair; created lazily
    /// under _ExtensionToCategory's lock.
    /// </summary>
    protected Dictionary<int, DataSet> _userStatistics;
    /// <summary>
    /// Records or removes one error in the tables of every user whose rules accept the item's path
    /// and file. It takes _ExtensionToCategory itself, so callers need no extra lock.
    /// </summary>
    protected unsafe void ErrorStatistic(StatisticsItem err)
    {
        DataRow r;
        DataTable t;
        IEnumerator<KeyValuePair<int, List<BackupRule>>> users = null;
        object[] key;
        DataSet ds;
        int userID;
        string table = null;
        users = null;
        uint flag;
        int index;
        List<BackupRule> ruleList = null;
        ds = null;
        t = null;
        key = null;
        r = null;
        lock (_ExtensionToCategory)
        {
            if (null == _userRules)
            {
                _userRules = new Dictionary<int, List<BackupRule>>();
            }
            
            if (NativeMethods.WAIT_OBJECT_0 == NativeMethods.WaitForSingleObject(_hRulesChangedEvent, 0u))
            {
                _lastPath = string.Empty;
            }

            // Unlike AddStatistic, this reloads the rules without the destination map, so it clears
            // _lastPath: the next AddStatistic call then reloads both for its own path.
            if (0 != string.Compare(_lastPath, err.Path))
            {
                // re-read the rules
                Settings.Singleton.GetRulesForSourcePath(err.Path, ref _userRules);
                _lastPath = string.Empty;
            }


            // With source 3 and destination 7 the table is "Errors+3+7"; GetErrorStatistics builds
            // the same name to read it.
            table = string.Format("Errors+{0}+{1}", err.SourceID, err.DestinationID);


            flag = 128u;
            for ( users = _userRules.GetEnumerator(); users.MoveNext(); )
            {
                if (-1 == users.Current.Key)
                {
                    continue;
                }
                ruleList = users.Current.Value;
                if(Module1.FilterRule(ruleList, err.Path, err.File, flag))
                {
                    if ( null == _userStatistics )
                    {
                        _userStatistics = new Dictionary<int, DataSet>( );
                    }
                    userID = users.Current.Key;
                    if ( !_userStatistics.ContainsKey( userID ) )
                    {
                        _userStatistics.Add(userID, new DataSet());
                    }
                    ds = _userStatistics[userID];
                    t = null;

                    index = ds.Tables.IndexOf(table);
                    if (0 > index)
                    {
                        t = CreateErrorTable(table);
                        ds.Tables.Add(t);
                    }
                    else
                    {
                        t = ds.Tables[index];
                    }

                    key = new object[2];
                    key[0] = err.DestinationID;
                    key[1] = err.FileID;
                    r = t.Rows.Find(key);

                    // A delete request for a file that has no row does nothing.
                    if (err.DeleteError)
                    {
                        if (null != r)
                        {
                            // AcceptChanges on the table drops the Deleted row from the collection
                            // instead of leaving it marked for deletion.
                            r.Delete();
                            t.AcceptChanges();
                        }
                    }
                    else if (null == r)
                    {
                        // A new row stores the directory once; later errors for the same key
                        // update only the error code, bytes and time.
                        r = t.NewRow();

                        r["DestinationID"] = err.DestinationID;
                        r["FileID"] = err.FileID;
                        r["DirectoryID"] = err.DirectoryID;
                        r["Error"] = err.hrError;
                        r["Bytes"] = err.Bytes;
                        r["Date"] = DateTime.Now;
                        t.Rows.Add(r);

                        // Accepting each change keeps every row Unchanged, so the tables never
                        // hold pending edits.
                        r.AcceptChanges();
                    }
                    else
                    {
                        r["Error"] = err.hrError;
                        r["Bytes"] = err.Bytes;
                        r["Date"] = DateTime.Now;
                        r.AcceptChanges();
                    }
                }

            }
        }
    }

    protected object _SyncRoot;

    /// <summary>
    /// Enqueues the item unchanged, so its Kind must already be StatisticType.Error for DoWork to
    /// send it to ErrorStatistic; any other kind goes to AddStatistic.
    /// </summary>
    public unsafe void Error(StatisticsItem item)
    {
        lock (_queueStatistics)
        {
            _queueStatistics.Enqueue(item);
            NativeMethods.SetEvent(_hStatisticsEvent);
        }
    }
    /// <summary>
    /// Static, so it works before any instance exists. The next rule check, in AddStatistic or
    /// ErrorStatistic, consumes the signal and clears the shared _lastPath.
    /// </summary>
    public unsafe static void SetRulesChanged()
    {
        NativeMethods.SetEvent(_hRulesChangedEvent);
    }
    /// <summary>
    /// Returns a new table named "Errors" holding a copy of the user's rows for the pair, or an
    /// empty table when the user or the pair has none. The copy is made under the shared lock, so
    /// the caller can read it without holding that lock.
    /// </summary>
    public DataTable GetErrorStatistics( int userID, string source, string destination)
    {
        DataTable r;
        DataSet ds;
        DataTable t;
        int index;
        string table = null;
        t = null;
        ds = null;
        r = null;

        table = string.Format("Errors+{0}+{1}", SourceID(source), DestinationID(destination));
        // Created before the lock is taken, so an empty result exists even when nothing is found.
        t = CreateErrorTable(tableError);

        lock (_ExtensionToCategory)
        {
            // Created under the shared lock, as in ErrorStatistic.
            if (null == _userStatistics)
            {
                _userStatistics = new Dictionary<int, DataSet>();
            }

            if (_userStatistics.ContainsKey(userID))
            {
                ds = _userStatistics[userID];
                if (null != ds)
                {
                    r = null;
                    index = ds.Tables.IndexOf(table);
                    if (0 <= index)
                    {
                        r = ds.Tables[index];
                    }
                    if (null != r)
                    {
                        // OverwriteChanges loads the rows as Unchanged copies; later changes to
                        // the shared table do not reach the returned one.
                        t.Load(r.CreateDataReader(), LoadOption.OverwriteChanges);
                    }
                }
            }
        }

        return t;
    }

    protected Controller _controller;

}
