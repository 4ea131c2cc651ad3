/*
 * Exercises the service's workers in two ways. The first tests back up a folder through a running
 * service, then change the source or destination, read the resulting manifest with Query, and wait
 * with Eventually for the queued effects. BackedUp sets the rule and waits for the first copies.
 * The later tests build the tally, scheduler, verify and upgrade workers directly, reaching
 * protected members through small probe subclasses, and check their decisions with no service.
 * They share the process's manifest and settings singletons, so a locked manifest is released in a
 * finally block and manifests are closed before a file is read with SQLite.
 */
extern alias service;

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;
using BackupRule = service::VELVIVIO.BackupRule;
using IBackupManager = service::IBackupManager;
using ItemOp = service::ItemOp;
using MessageItem = service::MessageItem;
using Settings = service::VELVIVIO.Settings;

namespace Tests.VELVIVIOService
{
    /// <summary>
    /// Builds the scheduler with a null argument and exposes its protected list of volumes to look
    /// for.
    /// </summary>
    class SchedulerProbe : service::Scheduler
    {
        public SchedulerProbe() : base(null)
        {
        }

        public List<string> CheckAvailability
        {
            get { return _checkAvailability; }
        }
    }

    /// <summary>
    /// Makes the protected Check callable for one volume.
    /// </summary>
    class VerifyProbe : service::TallyVerify
    {
        public VerifyProbe() : base(null)
        {
        }

        public void Verify(string volume)
        {
            Check(volume);
        }
    }

    /// <summary>
    /// Lets a test add an upgrade bundle, run one poll of the bundles with or without a timeout,
    /// count the bundles left and empty the shared upgrade queue.
    /// </summary>
    class UpgradeProbe : service::Upgrade
    {
        public UpgradeProbe() : base(null)
        {
        }

        public void Add(service::UpgradeBundle bundle)
        {
            _bundles.Add(bundle.ID, bundle);
        }

        public void Wake(bool timedOut)
        {
            Bundles(timedOut);
        }

        public int Count
        {
            get { return _bundles.Count; }
        }

        public static void Drain()
        {
            // Empties the static queue while holding its lock, so the next Wake sees no waiting
            // item.
            lock (_queue)
            {
                _queue.Clear();
            }
        }
    }

    /// <summary>
    /// The workers after the backup pipeline, as a user meets them (changes watched, a destination
    /// going away and coming back, a plan removed, a retrieve folder, an upgrade bundle), then the
    /// decisions they rest on.
    /// </summary>
    [Collection("VELVIVIOService")]
    public class WorkerTests
    {
        /// <summary>
        /// Path-not-found as an HRESULT. unchecked lets a value above int.MaxValue wrap to its
        /// negative int, and that int's decimal text is what the Errors table is compared with.
        /// </summary>
        const int E_PATH_NOT_FOUND = unchecked((int)0x80070003);

        /// <summary>
        /// Names the manifest after the volume's letters and digits only; e.g. /tmp/waits/ gives
        /// tmpwaits.db3 in the data folder.
        /// </summary>
        static string Manifest(RunningService running, string volume)
        {
            return Path.Combine(running.DataFolder, new string(volume.Where(char.IsLetterOrDigit).ToArray()) + ".db3");
        }

        /// <summary>
        /// The first column of a query on an SQLite file, its values joined by commas; "" when the
        /// file is not there or is busy.
        /// </summary>
        static string Query(string file, string sql)
        {
            try
            {
                // Read Only and FailIfMissing keep the query from creating or writing the file, so
                // a missing manifest ends in SQLiteException and the empty result.
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + file + ";Read Only=True;FailIfMissing=True;Enlist=False"))
                {
                    connection.Open();
                    using (SQLiteDataReader reader = new SQLiteCommand(sql, connection).ExecuteReader())
                    {
                        List<string> values = new List<string>();
                        while (reader.Read())
                        {
                            // Convert.ToString renders each value as text, so the checks below
                            // compare strings such as "30,10" or "True".
                            values.Add(Convert.ToString(reader.GetValue(0)));
                        }
                        return string.Join(",", values);
                    }
                }
            }
            catch (SQLiteException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sends one rule for the source of folders and waits until the service has backed up the
        /// given number of files. The assertion makes a timeout fail here rather than later.
        /// </summary>
        static IBackupManager BackedUp(RunningService running, BackupTests.Folders folders, int files)
        {
            IBackupManager client = running.Client();
            client.SetRules(new[] { BackupTests.Rule(client.GetUserID("ann"), folders) });
            RunningService.Eventually(() => files == client.TotalFilesBackedUp);
            Assert.Equal(files, client.TotalFilesBackedUp);
            return client;
        }

        [Fact]
        public void AChangedFileIsBackedUpAgainAsANewInstanceAndADeletedOneIsMarkedDeleted()
        {
            using (RunningService running = new RunningService())
            {
                BackupTests.Folders folders = new BackupTests.Folders(running);
                string changed = folders.Write("docs/a.doc", 10), deleted = folders.Write("docs/b.doc", 20);
                BackedUp(running, folders, 2);
                string manifest = Manifest(running, folders.Destination);

                folders.Write("docs/a.doc", 30);
                File.Delete(deleted);
                // Ordered by Instance, the new 30-byte copy comes before the first 10-byte one, so
                // the latest content holds the lower instance. The deleted file keeps its row,
                // marked deleted.
                RunningService.Eventually(() => "30,10" == Query(manifest, "SELECT [Bytes] FROM [Files] WHERE [FileName] = 'a.doc' ORDER BY [Instance]")
                    && "True" == Query(manifest, "SELECT [Deleted] FROM [Files] WHERE [FileName] = 'b.doc'"));

                Assert.Equal("30,10", Query(manifest, "SELECT [Bytes] FROM [Files] WHERE [FileName] = 'a.doc' ORDER BY [Instance]"));
                // The copy at the destination holds the file's latest bytes.
                Assert.Equal(File.ReadAllBytes(changed), File.ReadAllBytes(folders.Copy(changed)));
                Assert.Equal("True", Query(manifest, "SELECT [Deleted] FROM [Files] WHERE [FileName] = 'b.doc'"));
                // Deleting a file at the source leaves its earlier copy on the destination.
                Assert.True(File.Exists(folders.Copy(deleted)));
            }
        }

        // To back up and backed up, pending and pending complete, all read files and bytes.
        internal static void Totals(IBackupManager client, BackupTests.Folders folders, long files, long bytes)
        {
            // Pending totals come back through ref arguments. Each global counter and each pending
            // pair must equal the given files and bytes, so nothing is left pending.
            long pendingBytes = 0, pendingFiles = 0, completeBytes = 0, completeFiles = 0;
            client.BackupPendingTotal(folders.Source, folders.Destination, ref pendingBytes, ref pendingFiles);
            client.BackupPendingTotalComplete(folders.Source, folders.Destination, ref completeBytes, ref completeFiles);
            Assert.Equal(new[] { files, bytes, files, bytes }, new[] { client.TotalFilesToBackup, client.TotalBytesToBackup, client.TotalFilesBackedUp, client.TotalBytesBackedUp });
            Assert.Equal(new[] { files, bytes, files, bytes }, new[] { pendingFiles, pendingBytes, completeFiles, completeBytes });
        }

        /// <summary>
        /// Seven writes give seven files to back up: 0.doc, then 1.doc to 5.doc, then 1.doc again.
        /// Bytes add up the sizes given to Write: 10 + (1+2+3+4+5) + 9 = 34. So a rewrite is
        /// counted again and no write is counted twice.
        /// </summary>
        [Fact]
        public void EachWriteOfAWatchedFileIsCountedOnceAsToBackUp()
        {
            using (RunningService running = new RunningService())
            {
                BackupTests.Folders folders = new BackupTests.Folders(running);
                folders.Write("0.doc", 10);
                IBackupManager client = BackedUp(running, folders, 1);
                for (int i = 1; i <= 5; ++i)
                {
                    folders.Write(i + ".doc", i);
                }
                RunningService.Eventually(() => 6 == client.TotalFilesBackedUp);
                folders.Write("1.doc", 9);
                RunningService.Eventually(() => 7 == client.TotalFilesBackedUp);

                Totals(client, folders, 7, 34);
            }
        }

        [Fact]
        public void NewFilesWaitWhileTheDestinationIsAwayAndAreCopiedWhenItArrives()
        {
            using (RunningService running = new RunningService())
            {
                BackupTests.Folders folders = new BackupTests.Folders(running);
                string first = folders.Write("first.doc", 10);
                // The first file is dated an hour back before its backup; its copy is later
                // checked to carry the same write time.
                File.SetLastWriteTime(first, DateTime.Now.AddHours(-1));
                IBackupManager client = BackedUp(running, folders, 1);
                string manifest = Manifest(running, folders.Destination);
                // Moving the destination folder aside makes it vanish from the path the rule
                // names.
                string away = folders.Destination.TrimEnd('/') + ".away";

                Directory.Move(folders.Destination, away);
                // The removal is logged before the new file is written, so that file meets a
                // missing destination.
                RunningService.Eventually(() => Log.Read(running).Contains("OnDeviceRemovalComplete " + folders.Destination));
                string waiting = folders.Write("new.doc", 40);
                // The waiting file is recorded in the manifest's Errors table with path-not-found.
                RunningService.Eventually(() => E_PATH_NOT_FOUND.ToString() == Query(manifest, "SELECT [ErrorKey] FROM [Errors]"));
                Assert.Equal(E_PATH_NOT_FOUND.ToString(), Query(manifest, "SELECT [ErrorKey] FROM [Errors]"));

                Directory.Move(away, folders.Destination);
                // Once the folder is back, the waiting file is copied, its error row removed, and
                // the count reaches two.
                RunningService.Eventually(() => File.Exists(folders.Copy(waiting)) && string.Empty == Query(manifest, "SELECT [ErrorKey] FROM [Errors]") && 2 == client.TotalFilesBackedUp);

                Assert.Contains("OnDeviceArrival: " + folders.Destination, Log.Read(running));
                Assert.Equal(File.ReadAllBytes(waiting), File.ReadAllBytes(folders.Copy(waiting)));
                Assert.Equal(string.Empty, Query(manifest, "SELECT [ErrorKey] FROM [Errors]"));
                // The intact copy is left alone, and each file is counted once.
                Assert.DoesNotContain("files to tally again", Log.Read(running));
                Assert.Equal(File.GetLastWriteTime(first).ToString("u"), File.GetLastWriteTime(folders.Copy(first)).ToString("u"));
                // Two files of 10 + 40 = 50 bytes, each counted once.
                Totals(client, folders, 2, 50);
            }
        }

        [Fact]
        public void RemoveBackupPlanRemovesTheRulesAndTheManifestOfItsDestination()
        {
            using (RunningService running = new RunningService())
            {
                BackupTests.Folders folders = new BackupTests.Folders(running);
                folders.Write("a.doc", 10);
                IBackupManager client = BackedUp(running, folders, 1);
                Assert.True(File.Exists(Manifest(running, folders.Destination)));
                // BeginEnumerateStore returns false while the plan's manifest exists and true once
                // RemoveBackupPlan has removed it.
                Assert.False(client.BeginEnumerateStore(folders.Destination, folders.Source));

                client.RemoveBackupPlan(folders.Destination);
                int ann = client.GetUserID("ann");
                RunningService.Eventually(() => 0 == client.GetRulesByUser(ann).Length);

                Assert.Empty(client.GetRulesByUser(ann));
                Assert.False(File.Exists(Manifest(running, folders.Destination)));
                Assert.True(client.BeginEnumerateStore(folders.Destination, folders.Source));
            }
        }

        [Fact]
        public void FilesOfTheRetrieveFolderAreNotBackedUp()
        {
            using (RunningService running = new RunningService())
            {
                BackupTests.Folders folders = new BackupTests.Folders(running);
                folders.Write("docs/a.doc", 10);
                IBackupManager client = BackedUp(running, folders, 1);

                // Files written below restore/ after this call are skipped; the count still
                // reaches two through docs/b.doc.
                client.SetRetrieveContentsFolder(client.GetUserID("ann"), folders.Source + "restore/");
                string retrieved = folders.Write("restore/r.doc", 20);
                string taken = folders.Write("docs/b.doc", 30);
                RunningService.Eventually(() => 2 == client.TotalFilesBackedUp);

                Assert.True(File.Exists(folders.Copy(taken)));
                Assert.False(File.Exists(folders.Copy(retrieved)));
                // The folder is stored per user in the RetrieveContents table of Settings.db3.
                Assert.Equal(client.GetUserID("ann").ToString(), Query(Path.Combine(running.DataFolder, "Settings.db3"), "SELECT [User_ID] FROM [RetrieveContents]"));
            }
        }

        /// <summary>
        /// A bundle written straight into Settings.db3 is upgraded when its destination arrives.
        /// Files missing there are copied, a file already there is left as found, and IsUpgrading
        /// turns false.
        /// </summary>
        [Fact]
        public void ABundleIsUpgradedWhenItsDestinationArrivesAndIsUpgradingAnswersUntilItIsDone()
        {
            string dataHome = RunningService.NewDataHome();
            string destination = Path.Combine(dataHome, "old") + "/";
            string settings;
            BackupRule rule;
            // The first run creates Settings.db3 and a rule for a source folder of its own; the
            // rule's destination is then pointed at the old folder.
            using (RunningService running = new RunningService(dataHome))
            {
                IBackupManager client = running.Client();
                rule = BackupTests.Rule(client.GetUserID("ann"), new BackupTests.Folders(running));
                rule.Destination = destination;
                settings = Path.Combine(running.DataFolder, "Settings.db3");
            }
            // The service is stopped, so the bundle's rows are written with SQLite directly.
            // Directories gets root / as source and the old folder as destination, Upgrade gets
            // bundle 7 joined to both directory IDs, and UpgradeRules gets the rule's text.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + settings + ";Enlist=False"))
            {
                connection.Open();
                SQLiteCommand command = new SQLiteCommand("INSERT INTO [Directories] ([Parent_Directory_ID], [DirectoryName], [IsSource]) VALUES (-1, '/', 1), (-1, @Destination, 0); INSERT INTO [Upgrade] SELECT 7, 'plan', @Destination, [Source].[Directory_ID], [Destination].[Directory_ID] FROM [Directories] AS [Source], [Directories] AS [Destination] WHERE [Source].[DirectoryName] = '/' AND [Destination].[DirectoryName] = @Destination; INSERT INTO [UpgradeRules] VALUES (7, @Rule)", connection);
                command.Parameters.AddWithValue("@Destination", destination);
                command.Parameters.AddWithValue("@Rule", rule.ToString());
                command.ExecuteNonQuery();
            }

            using (RunningService running = new RunningService(dataHome))
            {
                IBackupManager client = running.Client();
                BackupTests.Folders folders = new BackupTests.Folders(running);
                string kept = folders.Write("kept.doc", 10), missing = folders.Write("missing.doc", 20);
                // The bundle is read at start, so it counts as upgrading before its destination
                // arrives.
                Assert.True(client.IsUpgrading("/", destination));

                // A copy of kept.doc is placed by hand at the destination under the same path
                // below the root; Substring(1) drops the source's leading /.
                Directory.CreateDirectory(Path.GetDirectoryName(destination + kept.Substring(1)));
                File.Copy(kept, destination + kept.Substring(1));
                DateTime copied = new DateTime(2020, 1, 2);
                // The fixed write time on the hand-made copy is checked after the upgrade to show
                // the copy was not rewritten.
                File.SetLastWriteTime(destination + kept.Substring(1), copied);
                // Arrive registers the destination and delivers its arrival; DeviceChange answers
                // 1.
                Assert.Equal(1, running.Runner.Arrive(destination));
                RunningService.Eventually(() => !client.IsUpgrading("/", destination));

                Assert.False(client.IsUpgrading("/", destination));
                Assert.Equal(File.ReadAllBytes(missing), File.ReadAllBytes(destination + missing.Substring(1)));
                Assert.Equal(copied, File.GetLastWriteTime(destination + kept.Substring(1)));
                // Both files, the one found and the one copied, appear as instance 0 in the old
                // folder's manifest.
                Assert.Equal("kept.doc,missing.doc", Query(Manifest(running, destination), "SELECT [FileName] FROM [Files] WHERE [Instance] = 0 ORDER BY [FileName]"));
                Assert.Equal(destination, client.GetRulesByUser(rule.UserID).Single().Destination);
                Assert.Contains("Bundle 7 of / to " + destination + " upgraded", Log.Read(running));
            }
        }

        /// <summary>
        /// Removals of five volumes leave their roots, each once and in ordinal order. Both uuid:b\
        /// volumes give uuid:b\, /media/usb/ and /tmp/dst/ give /, and E:\backup\ gives E:\, so the
        /// list is /, E:\, uuid:b\.
        /// </summary>
        [Fact]
        public void UnavailableDestinationsAreKeptSortedAndUniqueByRootAndFilesForThemWaitWithAnError()
        {
            Local.DataPath();
            TallyProbe tally = new TallyProbe();
            foreach (string volume in new[] { "uuid:b\\x\\", "/media/usb/", "uuid:b\\", "E:\\backup\\", "/tmp/dst/" })
            {
                tally.OnDeviceRemovalComplete(new service::DeviceEventArgs(volume));
            }
            Assert.Equal(new[] { "/", "E:\\", "uuid:b\\" }, tally.Unavailable);

            MessageItem item = Local.Item("/data/", "w.doc", 5);
            item.fileID = 77;
            item.destination = "/tmp/waits/";
            // The item's destination /tmp/waits/ lies on root /, now unavailable, so routing
            // records a path-not-found error for file 77 in tmpwaits.db3.
            tally.Route(item);
            // Manifests are closed before their file is read through another connection.
            service::ManifestManager.CloseAll();
            Assert.Equal(E_PATH_NOT_FOUND.ToString(), Query(Local.DataPath() + "tmpwaits.db3", "SELECT [ErrorKey] FROM [Errors] WHERE [File_ID] = 77"));

            // The arrival of /tmp/dst/ clears its root /, leaving the other two.
            tally.OnDeviceArrival(new service::DeviceEventArgs("/tmp/dst/"));
            Assert.Equal(new[] { "E:\\", "uuid:b\\" }, tally.Unavailable);

            // The scheduler keeps only the "uuid:" volumes, to look for them on its ticks.
            SchedulerProbe scheduler = new SchedulerProbe();
            // Of these, / is dropped and the repeated uuid:c\ is kept once, sorted.
            foreach (string volume in new[] { "uuid:c\\", "/", "uuid:a\\", "uuid:c\\" })
            {
                scheduler.OnDeviceRemovalComplete(new service::DeviceEventArgs(volume));
            }
            Assert.Equal(new[] { "uuid:a\\", "uuid:c\\" }, scheduler.CheckAvailability);
            scheduler.OnDeviceArrival(new service::DeviceEventArgs("uuid:a\\"));
            Assert.Equal(new[] { "uuid:c\\" }, scheduler.CheckAvailability);
            scheduler.Dispose();
        }

        /// <summary>
        /// Verify compares a volume's manifest with the files on disk. It queues for tally an
        /// update for each file that changed and a delete for each one gone, and leaves the
        /// manifest rows as they are.
        /// </summary>
        [Fact]
        public void VerifyQueuesForTallyWhatIsGoneOrChangedOnTheVolume()
        {
            // Each run uses a fresh volume folder under the data path, with the source inside it
            // and another folder outside it.
            string volume = Local.DataPath() + "verify/" + Guid.NewGuid().ToString("N") + "/";
            string source = volume + "own/";
            string elsewhere = Local.DataPath() + "elsewhere/";
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(elsewhere);
            File.WriteAllText(source + "same.txt", "same");
            File.WriteAllText(source + "changed.txt", "longer now");
            File.WriteAllText(elsewhere + "copied.txt", "source of a copy");

            service::Manifest manifest = service::ManifestManager.Singleton.Lock(volume);
            try
            {
                long own = manifest.DirectoryID(source), other = manifest.DirectoryID(elsewhere);
                foreach (string file in new[] { "same.txt", "changed.txt", "gone.txt" })
                {
                    // Every row takes same.txt's length and times, so same.txt matches,
                    // changed.txt differs in length (10 bytes against 4), and gone.txt has no
                    // file.
                    FileInfo info = new FileInfo(source + "same.txt");
                    manifest.InsertFile(1, own, file, "u", "h", 128, info.Length, info.CreationTime, info.LastWriteTime);
                }
                // A copy on the volume of a file that lies elsewhere, at the volume + its path below the root: not there.
                manifest.InsertFile(1, other, "copied.txt", "u", "h", 128, 16, DateTime.Now, DateTime.Now);
            }
            finally
            {
                // Unlocked in finally so the lock is released even when an insert throws.
                service::ManifestManager.Singleton.Unlock(manifest);
            }
            new VerifyProbe().Verify(volume);

            List<string> queued = new List<string>();
            // Takes items until the tally queue yields null.
            for (MessageItem item; null != (item = TallyProbe.Take());)
            {
                queued.Add(item.path + item.file + " " + item.op);
            }
            queued.Sort();
            // same.txt is not queued; copied.txt is queued as an update although its directory
            // lies outside the volume.
            Assert.Equal(new[] { elsewhere + "copied.txt update", source + "changed.txt update", source + "gone.txt delete" }, queued);
            manifest = service::ManifestManager.Singleton.Lock(volume);
            try
            {
                // Verify leaves all three rows in the manifest.
                Assert.Equal(new[] { "changed.txt", "gone.txt", "same.txt" }, manifest.CurrentFiles().Select(item => item.file).OrderBy(file => file));
            }
            finally
            {
                service::ManifestManager.Singleton.Unlock(manifest);
            }
        }

        /// <summary>
        /// A bundle is removed only after two quiet polls in a row. Trace: quiet, not quiet, quiet
        /// leaves a run of one. A waiting queue item makes the next timed-out poll not quiet. After
        /// Drain, two quiet polls end the bundle and its row leaves Settings.
        /// </summary>
        [Fact]
        public void ABundleCompletesAfterTwoQuietPollsInARowAndLeavesSettings()
        {
            Local.DataPath();
            // Settings is disposed by the service at its stop; here the test does it.
            using (Settings settings = Settings.Singleton)
            {
                // Bundle 42 has / as source and a destination directory that is not a source.
                settings.AddBundle(42, "plan-42", "/old/", settings.GetDirectoryID("/", true), settings.GetDirectoryID("/nowhere/", false));
                UpgradeProbe upgrade = new UpgradeProbe();
                upgrade.Add(settings.GetUpgradeBundle(42));

                // Quiet polls count only when they follow each other.
                upgrade.Wake(true);
                upgrade.Wake(false);
                upgrade.Wake(true);
                // The poll without a timeout broke the run, so the bundle stays.
                Assert.Equal(1, upgrade.Count);
                // An item waiting in the upgrade's queue is not quiet.
                service::Upgrade.Enqueue(Local.Item("/data/", "u.doc", 1));
                upgrade.Wake(true);
                Assert.Equal(1, upgrade.Count);
                UpgradeProbe.Drain();
                upgrade.Wake(true);
                Assert.Equal(1, upgrade.Count);
                upgrade.Wake(true);

                // The second quiet poll in a row removes the bundle from the upgrade and from
                // Settings.
                Assert.Equal(0, upgrade.Count);
                Assert.Null(settings.GetUpgradeBundle(42));
            }
        }
    }
}
