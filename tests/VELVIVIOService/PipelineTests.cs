/*
 * Tests the service's classes inside the test's own app domain, without WCF. Local points the
 * service's data folder at a fresh temporary directory by reflection and builds queue items. The
 * probe subclasses open protected members of Tally, Backup and Statistics, and
 * StatisticsProbe.Install makes its instance the one the service reads. The tests check rule
 * filtering, tally decisions, queue order, manifest lookups, error totals, statistics rows and XML
 * round trips. Queues and singletons are shared static state, so tests call Local.DataPath before
 * touching them, and the shared xUnit collection keeps these tests from running in parallel with
 * the service tests.
 */
extern alias service;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Xunit;
using BackupRule = service::VELVIVIO.BackupRule;
using FileExtension = service::VELVIVIO.FileExtension;
using ItemOp = service::ItemOp;
using MessageItem = service::MessageItem;
using static Tests.VELVIVIOService.Rules;

namespace Tests.VELVIVIOService
{
    /// <summary>
    /// The service's classes in this test domain, with a data folder of their own.
    /// </summary>
    static class Local
    {
        /// <summary>
        /// Set once per app domain and reused by every later call, so all tests here share one data
        /// folder.
        /// </summary>
        static string _dataPath;

        /// <summary>
        /// The data folder, for this thread: Mono's WCF client leaves an ambient transaction on the
        /// threads of the service tests, and an SQLite connection opened under it would enlist in it.
        /// </summary>
        public static string DataPath()
        {
            // Cleared on every call, not only the first, because the ambient transaction belongs
            // to the calling thread and each test may run on another one.
            System.Transactions.Transaction.Current = null;
            if (null == _dataPath)
            {
                // A new GUID keeps each run's folder apart; the trailing "/" lets file names be
                // appended directly, as the manifest test does with "mntbackup.db3".
                _dataPath = Path.Combine(Path.GetTempPath(), "velvivio-local-" + Guid.NewGuid().ToString("N")) + "/";
                // Writes the Controller's private static field, so the service's classes in this
                // domain keep their data in the temporary folder.
                typeof(service::Controller).GetField("_dataPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, _dataPath);
                // The folder and everything in it are removed when the domain unloads.
                AppDomain.CurrentDomain.DomainUnload += (s, e) => Directory.Delete(_dataPath, true);
            }
            return _dataPath;
        }

        public static MessageItem Item(string path, string file, long bytes, ItemOp op = ItemOp.update)
        {
            MessageItem item = new MessageItem();
            item.path = path;
            item.file = file;
            item.bytes = bytes;
            // Created carries 250 milliseconds and Modified whole seconds; the tally test shifts
            // these to probe how finely each is compared.
            item.Created = new DateTime(2024, 3, 1, 10, 15, 30, 250);
            item.Modified = new DateTime(2024, 3, 2, 11, 0, 0);
            item.attribs = FileAttributes.Normal;
            item.op = op;
            return item;
        }
    }

    class TallyProbe : service::Tally
    {
        public TallyProbe() : base(null)
        {
        }

        /// <summary>
        /// Returns the operation the item needs, or null when nothing is to be done, as the tally
        /// test asserts.
        /// </summary>
        public ItemOp? Decide(MessageItem item, long fileID, long bytes, DateTime created, DateTime modified)
        {
            return Compare(item, fileID, bytes, created, modified);
        }

        public static MessageItem Take()
        {
            return Dequeue();
        }

        public void Route(MessageItem item)
        {
            EnqueueForBackup(item);
        }

        public List<string> Unavailable
        {
            get { return _unavailableDestinations; }
        }
    }

    class BackupProbe : service::Backup
    {
        public BackupProbe() : base(null)
        {
        }

        public static MessageItem Take()
        {
            return Dequeue();
        }
    }

    /// <summary>
    /// Records errors straight into the statistics BackupManager reads them from.
    /// </summary>
    class StatisticsProbe : service::Statistics
    {
        public static StatisticsProbe Install()
        {
            StatisticsProbe probe = new StatisticsProbe();
            // Replaces the Statistics singleton field, so code that reads it, such as
            // BackupManager's error totals, sees what Record writes.
            _instance = probe;
            return probe;
        }

        public void Record(service::StatisticsItem item)
        {
            ErrorStatistic(item);
        }
    }

    /// <summary>
    /// The rules, decisions, queues and error codes the backup pipeline rests on.
    /// </summary>
    [Collection("VELVIVIOService")]
    public class PipelineTests
    {
        static bool Takes(BackupRule rule, string path, string file, FileAttributes attributes = FileAttributes.Normal)
        {
            // FilterRule takes the attributes as a uint, so the enum is cast; the result says
            // whether the rule list takes the file.
            return service::Module1.FilterRule(new List<BackupRule> { rule }, path, file, (uint)attributes);
        }

        [Fact]
        public void ARuleTakesItsPathAndItsSubPathsOnlyWhenItIncludesThem()
        {
            // A rule from Rules.Rule does not include sub-paths, so only files directly in /data/
            // pass.
            BackupRule rule = Rule(1, "/data/", "/dst/");
            Assert.True(Takes(rule, "/data/", "a.doc"));
            Assert.False(Takes(rule, "/data/sub/", "a.doc"));
            rule.IncludeSubPaths = true;
            Assert.True(Takes(rule, "/data/sub/deeper/", "a.doc"));
            Assert.False(Takes(rule, "/other/", "a.doc"));
            // A disabled rule takes nothing, even on its own path.
            rule.Enabled = false;
            Assert.False(Takes(rule, "/data/", "a.doc"));

            // An exclusion rule for a sub-path leaves out what an including rule above takes.
            BackupRule exclusion = Rule(1, "/data/", "/dst/");
            exclusion.Include = false;
            // With both rules on the same path, the exclusion wins although the including rule
            // comes first in the list; 128 is FileAttributes.Normal.
            Assert.False(service::Module1.FilterRule(new List<BackupRule> { Rule(1, "/data/", "/dst/"), exclusion }, "/data/", "a.doc", 128));
        }

        [Fact]
        public void ExtensionsAndAttributesSelectTheFilesOfARule()
        {
            BackupRule onlyDocs = Rule(1, "/data/", "/dst/", new FileExtension("*.doc", true, 0, 0));
            // Extension matching ignores case.
            Assert.True(Takes(onlyDocs, "/data/", "A.DOC"));
            Assert.False(Takes(onlyDocs, "/data/", "a.jpg"));

            BackupRule noMusic = Rule(1, "/data/", "/dst/", new FileExtension("*.mp3", false, 0, 0));
            Assert.True(Takes(noMusic, "/data/", "a.jpg"));
            // With only an excluding entry, anything that does not match it is taken, names
            // without an extension included.
            Assert.True(Takes(noMusic, "/data/", "noextension"));
            Assert.False(Takes(noMusic, "/data/", "s.mp3"));

            // "*.*" included takes every name, and Hidden in the fourth argument leaves out hidden
            // files.
            BackupRule allButHidden = Rule(1, "/data/", "/dst/", new FileExtension("*.*", true, 0, FileAttributes.Hidden));
            Assert.True(Takes(allButHidden, "/data/", "a.jpg"));
            Assert.False(Takes(allButHidden, "/data/", "a.jpg", FileAttributes.Hidden));
            BackupRule onlyArchived = Rule(1, "/data/", "/dst/");
            onlyArchived.IncludeAttributes = (int)FileAttributes.Archive;
            Assert.False(Takes(onlyArchived, "/data/", "a.jpg"));
            // Archive must be present, and extra attributes such as ReadOnly do not stop the file.
            Assert.True(Takes(onlyArchived, "/data/", "a.jpg", FileAttributes.Archive | FileAttributes.ReadOnly));
        }

        [Fact]
        public void TallyTellsNewChangedUnchangedAndDeletedFiles()
        {
            TallyProbe tally = new TallyProbe();
            MessageItem item = Local.Item("/data/", "a.doc", 100);
            // created is 10:15:30.750, in the same second as the item's 10:15:30.250; with it the
            // file is judged unchanged, so a shift within that second is no change.
            DateTime created = item.Created.AddMilliseconds(500), modified = item.Modified;

            // A fileID of -1 means no manifest entry: a file never seen before needs an update.
            Assert.Equal(ItemOp.update, tally.Decide(item, -1, 0, DateTime.MinValue, DateTime.MinValue));
            // Same size, creation in the same second and equal modification: nothing to do.
            Assert.Null(tally.Decide(item, 7, 100, created, modified));
            Assert.Equal(ItemOp.update, tally.Decide(item, 7, 101, created, modified));
            // One second of modification, like one extra byte above or a day of creation below, is
            // enough for an update.
            Assert.Equal(ItemOp.update, tally.Decide(item, 7, 100, created, modified.AddSeconds(1)));
            Assert.Equal(ItemOp.update, tally.Decide(item, 7, 100, created.AddDays(1), modified));
            MessageItem deleted = Local.Item("/data/", "a.doc", 100, ItemOp.delete);
            Assert.Equal(ItemOp.delete, tally.Decide(deleted, 7, 100, created, modified));
            // A delete for a file the manifest never held is dropped.
            Assert.Null(tally.Decide(deleted, -1, 0, DateTime.MinValue, DateTime.MinValue));
        }

        [Fact]
        public void QueuesGiveBackTheirItemsInOrder()
        {
            // Sets the data folder before the service's static queues are touched.
            Local.DataPath();
            MessageItem first = Local.Item("/data/sub/", "a.doc", 100);
            MessageItem second = Local.Item("/data/", "b.jpg", 200, ItemOp.delete);
            // Tally's queue is static, so TallyProbe.Take reads what was enqueued through the base
            // class.
            service::Tally.Enqueue(new[] { first, second });

            MessageItem taken = TallyProbe.Take();
            // The first item comes back first and whole, keeping the 250 ms of Created: the queue
            // is first in, first out.
            Assert.Equal(new object[] { "/data/sub/", "a.doc", 100L, first.Created, first.Modified, ItemOp.update }, new object[] { taken.path, taken.file, taken.bytes, taken.Created, taken.Modified, taken.op });
            taken = TallyProbe.Take();
            Assert.Equal(new object[] { "b.jpg", ItemOp.delete }, new object[] { taken.file, taken.op });
            // An empty queue yields null.
            Assert.Null(TallyProbe.Take());

            first.AddPendingBackup(5, "/dst/", 1, 4, -1, 0, string.Empty);
            first.AddPendingBackup(9, "/other/", 1, 2, 8, 90, "AB");
            // Each Enqueue sends the pending backup at the front at that moment: the first take
            // shows destination 5 with no manifest file (-1), and after PopPendingBackup the next
            // shows destination 9 with manifest file 8, 90 bytes and hash "AB".
            service::Backup.Enqueue(first);
            first.PopPendingBackup();
            service::Backup.Enqueue(first);
            taken = BackupProbe.Take();
            Assert.Equal(new object[] { "/data/sub/", "/", "a.doc", 5L, "/dst/", 4L, -1L }, new object[] { taken.path, taken.root, taken.file, taken.destinationID, taken.destination, taken.manifestPathID, taken.manifestFileID });
            taken = BackupProbe.Take();
            Assert.Equal(new object[] { 9L, "/other/", 8L, 90L, "AB" }, new object[] { taken.destinationID, taken.destination, taken.manifestFileID, taken.manifestBytes, taken.manifestHash });
            Assert.Null(BackupProbe.Take());
        }

        [Fact]
        public void ManifestsKeepSourceAndDestinationApartAndFindTheNewestInstance()
        {
            Local.DataPath();
            // The source manifest is unlocked at once and the destination one only in finally, so
            // a failing assertion still releases it.
            service::Manifest source = service::ManifestManager.Singleton.Lock("/");
            service::ManifestManager.Singleton.Unlock(source);
            service::Manifest destination = service::ManifestManager.Singleton.Lock("/mnt/backup/");
            try
            {
                Assert.NotSame(source, destination);
                // DirectoryID returns the same ID for a path on every call, and GetPath maps that
                // ID back to the path.
                long root = destination.DirectoryID("/"), path = destination.DirectoryID("/data/sub/");
                Assert.Equal(path, destination.DirectoryID("/data/sub/"));
                Assert.Equal("/data/sub/", destination.GetPath(path));
                destination.InsertFile(root, path, "a.doc", "{1}.doc", "01", 100, 10, DateTime.Now, DateTime.Now);
                destination.IncrementFileInstance(path, "a.doc");
                // The second instance, added after IncrementFileInstance, is stored as "{2}.doc"
                // but keeps "a.doc" as its name.
                long newest = destination.InsertFile(root, path, "a.doc", "{2}.doc", "02", FileAttributes.Normal, 20, DateTime.Now, DateTime.Now);

                long bytes;
                DateTime created, modified;
                string hash;
                // FindFile returns the newest instance's ID with its size 20 and hash "02", not
                // those of the first instance.
                Assert.Equal(newest, destination.FindFile(path, "a.doc", out bytes, out created, out modified, out hash));
                Assert.Equal(new object[] { 20L, "02", "a.doc" }, new object[] { bytes, hash, destination.GetFileName(newest) });
                // A name the manifest does not hold gives -1, the same no-entry value the tally
                // test passes in.
                Assert.Equal(-1, destination.FindFile(path, "b.doc", out bytes, out created, out modified, out hash));
            }
            finally
            {
                service::ManifestManager.Singleton.Unlock(destination);
            }
            // Manifest files are named from the letters and digits of their path: "/mnt/backup/"
            // gives "mntbackup.db3" and "/" gives ".db3".
            Assert.True(File.Exists(Local.DataPath() + "mntbackup.db3"));
            Assert.True(File.Exists(Local.DataPath() + ".db3"));
        }

        [Fact]
        public void ErrorTotalsCountEveryErrorAndReadTheFlagsFromFacilityAndCode()
        {
            Local.DataPath();
            // Settings is disposed by the service at its stop; here the test does it.
            using (service::VELVIVIO.Settings settings = service::VELVIVIO.Settings.Singleton)
            {
                // Stores and caches user 3's rule, the one ErrorTotals is asked about below.
                settings.SetBackupRule(Rule(3, "/errors/", "/errors-dst/"));
                settings.CacheRules();
                StatisticsProbe statistics = StatisticsProbe.Install();
                service::Manifest root = service::ManifestManager.Singleton.Lock("/");
                long sourceID = root.DirectoryID("/");
                service::ManifestManager.Singleton.Unlock(root);
                long destinationID = settings.GetDirectoryID("/errors-dst/", false);
                int fileID = 0;
                // Each call records one more error with a new file ID and the given code, then
                // asserts that ErrorTotals counts all errors so far: after n calls of 10, 20, ...
                // bytes the total is 10·n(n+1)/2, e.g. 60 after three.
                Func<int, long, bool[]> totals = (hr, bytes) =>
                {
                    service::StatisticsItem error = new service::StatisticsItem();
                    error.Kind = service::VELVIVIO.StatisticType.Error;
                    error.Path = "/errors/";
                    error.File = "f" + fileID + ".doc";
                    error.FileID = ++fileID;
                    error.SourceID = sourceID;
                    error.DestinationID = destinationID;
                    error.hrError = hr;
                    error.Bytes = bytes;
                    statistics.Record(error);
                    long files = 0, total = 0;
                    bool full = false, unavailable = false;
                    service::BackupManager.Singleton.ErrorTotals(3, "/errors/", "/errors-dst/", ref files, ref total, ref full, ref unavailable);
                    Assert.Equal(new[] { (long)fileID, 10L * fileID * (fileID + 1) / 2 }, new[] { files, total });
                    return new[] { full, unavailable };
                };

                // Neither flag is set; 0x80040070 shares its low code with the next value but has
                // facility 4 instead of 7, and only the facility-7 one sets full.
                Assert.Equal(new[] { false, false }, totals(unchecked((int)0x80070005), 10));
                Assert.Equal(new[] { false, false }, totals(unchecked((int)0x80040070), 20));
                Assert.Equal(new[] { true, false }, totals(unchecked((int)0x80070070), 30));
                // Totals cover all errors recorded so far, so the earlier 0x80070070 error is
                // still among them; 0x80070003 does not set unavailable.
                Assert.Equal(new[] { true, false }, totals(unchecked((int)0x80070003), 40));
            }
        }

        [Fact]
        public void StatisticsCountAFileForTheUsersOfItsPathAndForThoseOfItsOwnDestination()
        {
            Local.DataPath();
            using (service::VELVIVIO.Settings settings = service::VELVIVIO.Settings.Singleton)
            {
                // Users 5 and 6 share the source /stats/a/ with different destinations, and user
                // 7's /stats/b/ also goes to /stats-one/.
                settings.SetBackupRule(Rule(5, "/stats/a/", "/stats-one/"));
                settings.SetBackupRule(Rule(6, "/stats/a/", "/stats-two/"));
                settings.SetBackupRule(Rule(7, "/stats/b/", "/stats-one/"));
                settings.CacheRules();
                StatisticsProbe statistics = StatisticsProbe.Install();
                // Maps *.doc to the Documents category that the documents function selects.
                statistics.SetFileExtensionToCategory("*.doc", "Documents");
                service::Manifest root = service::ManifestManager.Singleton.Lock("/");
                long sourceID = root.DirectoryID("/");
                service::ManifestManager.Singleton.Unlock(root);
                // Both users are asked for the /stats/a/ to /stats-one/ pair, and each matching
                // row adds its files and bytes to the flat result.
                Func<int, long[]> documents = user => statistics.GetStatistics(user, "/stats/a/", "/stats-one/").Select("Category = 'Documents'")
                    .SelectMany(r => new[] { (long)r["Files"], (long)r["Bytes"] }).ToArray();

                // Backed up to /stats-one/: counted for user 5 only, not for user 6, who backs it up to /stats-two/.
                statistics.AddStatistic(service::VELVIVIO.StatisticType.Source, sourceID, settings.GetDirectoryID("/stats-one/", false), 1, "/stats/a/", "1.doc", "*.doc", 10, 1);
                // An error of /stats/b/ between two files of /stats/a/ leaves the rules of /stats/a/ to the second.
                service::StatisticsItem error = new service::StatisticsItem();
                // Only path, file, ID and code are set on this error; it gets no kind, source or
                // destination.
                error.Path = "/stats/b/";
                error.File = "3.doc";
                error.FileID = 3;
                error.hrError = unchecked((int)0x80070005);
                statistics.Record(error);
                // A destination of -1 makes file 2 count as source only, 20 bytes, for each user
                // whose rule covers /stats/a/.
                statistics.AddStatistic(service::VELVIVIO.StatisticType.Source, sourceID, -1, 2, "/stats/a/", "2.doc", "*.doc", 20, 1);

                // The backed-up row, then the source row.
                Assert.Equal(new[] { 1L, 10L, 1L, 20L }, documents(5));
                // User 6's rule goes to /stats-two/, so the backed-up row stays at zero while the
                // source row matches user 5's.
                Assert.Equal(new[] { 0L, 0L, 1L, 20L }, documents(6));
            }
        }

        [Fact]
        public void XmlFormsReadBackWhatTheyWrite()
        {
            // Two entries, added in the order a then b.
            service::SerializableDictionary dictionary = new service::SerializableDictionary { { "a", "1" }, { "b", "2" } };
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                // Disposing the writer flushes it, so the text is complete before it is read back.
                dictionary.WriteXml(writer);
            }
            service::SerializableDictionary read = new service::SerializableDictionary();
            read.ReadXml(XmlReader.Create(new StringReader(text.ToString())));
            // The pairs come back in the order they were written.
            Assert.Equal(new[] { "a=1", "b=2" }, read.Select(p => p.Key + "=" + p.Value).ToArray());
            XmlSerializer serializer = new XmlSerializer(typeof(service::SerializableDictionary));
            text = new StringWriter();
            // The same dictionary through XmlSerializer must round-trip to the same pairs.
            serializer.Serialize(text, dictionary);
            read = (service::SerializableDictionary)serializer.Deserialize(new StringReader(text.ToString()));
            Assert.Equal(new[] { "a=1", "b=2" }, read.Select(p => p.Key + "=" + p.Value).ToArray());

            service::FileInstance instance = new service::FileInstance { checksum = "3q2+7w==" };
            text = new StringWriter();
            new XmlSerializer(typeof(service::FileInstance)).Serialize(text, instance);
            // FromString parses the serializer's XML form, and the checksum text comes back
            // unchanged.
            Assert.Equal("3q2+7w==", service::FileInstance.FromString(text.ToString()).checksum);

            service::VELVIVIO.Configuration configuration = new service::VELVIVIO.Configuration();
            configuration.Version = new Version(2, 1);
            // VersionText gives the two-part version as "2.1".
            Assert.Equal("2.1", configuration.VersionText);
        }
    }
}
