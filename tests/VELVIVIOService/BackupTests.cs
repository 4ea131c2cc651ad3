/*
 * Drives the running service end to end through its WCF client. Each test writes source files
 * under the service's data home, sends a backup rule and waits for the workers' counters to reach
 * a target. It then checks the copies on disk, the destination's SQLite manifest, the statistics
 * and the error tables. Folders fixes the layout and maps each source file to the place its copy
 * should land, so assertions can compare bytes directly. The second test pauses the service before
 * any rule arrives and removes a file before resuming, to show that one failed file does not hold
 * back the others.
 */
extern alias service;

using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;
using BackupRule = service::VELVIVIO.BackupRule;
using FileExtension = service::VELVIVIO.FileExtension;
using IBackupManager = service::IBackupManager;

namespace Tests.VELVIVIOService
{
    /// <summary>
    /// The backup pipeline as a user meets it: a rule sent over WCF, the service's workers scanning,
    /// tallying and backing up, and the destination, its manifest and the statistics read back.
    /// </summary>
    [Collection("VELVIVIOService")]
    public class BackupTests
    {
        /// <summary>
        /// A source tree and a destination folder under the service's data home.
        /// </summary>
        internal sealed class Folders
        {
            /// <summary>
            /// Both paths end in "/", so a relative name can be appended directly and Copy can drop
            /// one leading character of an absolute path.
            /// </summary>
            public readonly string Source, Destination;

            public Folders(RunningService running)
            {
                // Only the path is built here; the source folder itself comes into being when
                // Write first creates a file's directory.
                Source = Path.Combine(running.DataHome, "src") + "/";
                Destination = Path.Combine(running.DataHome, "dst") + "/";
                // Unlike the source, the destination is made up front, since nothing else in the
                // tests creates it before the service copies into it.
                Directory.CreateDirectory(Destination);
            }

            public string Write(string name, int bytes)
            {
                string file = Source + name;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Each byte is i*7 plus the name's length, cut to a byte, so files whose names
                // differ in length differ in content; "letters/a.doc" (13 characters) starts 13,
                // 20, 27.
                File.WriteAllBytes(file, Enumerable.Range(0, bytes).Select(i => (byte)(i * 7 + name.Length)).ToArray());
                return file;
            }

            // Where the copy of a source file lands: the destination, then the file's path below its root.
            public string Copy(string file)
            {
                // A source "/tmp/h/src/a.doc" becomes Destination + "tmp/h/src/a.doc", so the
                // whole source path is mirrored below the destination; this holds only for paths
                // rooted at "/".
                return Destination + file.Substring(1);
            }
        }

        internal static BackupRule Rule(int user, Folders folders, params FileExtension[] extensions)
        {
            BackupRule rule = Rules.Rule(user, folders.Source, folders.Destination, extensions);
            // Every test file sits in a subfolder of Source, so without this the rule would take
            // none of them.
            rule.IncludeSubPaths = true;
            return rule;
        }

        static string Sha1(string file)
        {
            using (SHA1 sha = SHA1.Create())
            {
                // BitConverter gives upper-case hex pairs joined by dashes; removing the dashes
                // leaves the plain hex string that is compared with the manifest's Hash column.
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
            }
        }

        static DataRow Statistic(DataTable statistics, string category)
        {
            // Rows.Find with two values needs the table's primary key to be the category and type
            // columns; a missing row comes back null and the caller's indexer would then throw.
            return statistics.Rows.Find(new object[] { category, service::VELVIVIO.StatisticType.DestinationType });
        }

        [Fact]
        public void ARuleBacksUpTheFilesItTakesIntoTheDestinationAndItsManifest()
        {
            using (RunningService running = new RunningService())
            {
                IBackupManager client = running.Client();
                int ann = client.GetUserID("ann");
                Folders folders = new Folders(running);
                string[] taken = { folders.Write("letters/a.doc", 120), folders.Write("letters/2019/old/b.doc", 300), folders.Write("pictures/p.jpg", 4000) };
                string song = folders.Write("music/s.mp3", 5000);

                // The extension entry excludes *.mp3, so the three other files are taken and the
                // song is left out.
                client.SetRules(new[] { Rule(ann, folders, new FileExtension("*.mp3", false, 0, 0)) });
                // The counters move as the service's workers run, so the test polls until all
                // three files are reported backed up before it looks at the disk.
                RunningService.Eventually(() => 3 == client.TotalFilesBackedUp);

                Assert.All(taken, file => Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(folders.Copy(file))));
                Assert.False(File.Exists(folders.Copy(song)));
                Assert.Empty(Directory.GetFiles(folders.Destination, "*.mp3", SearchOption.AllDirectories));

                // The manifest is named after the destination with every character except letters
                // and digits removed, plus ".db3", inside the service's data folder.
                string manifest = Path.Combine(running.DataFolder, new string(folders.Destination.Where(char.IsLetterOrDigit).ToArray()) + ".db3");
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + manifest + ";Read Only=True"))
                {
                    connection.Open();
                    SQLiteCommand command = new SQLiteCommand("SELECT [File_ID], [Directory_ID], [Hash] FROM [Files]", connection);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        int files = 0;
                        for (; reader.Read(); ++files)
                        {
                            // Each manifest row holds directory and file IDs; the client turns
                            // them back into a directory and a file name, whose concatenation must
                            // be one of the taken source files and hash to the stored SHA-1.
                            string name = client.GetPath(folders.Destination, reader.GetInt64(1)) + client.GetFileName(folders.Destination, reader.GetInt64(1), reader.GetInt64(0));
                            Assert.Contains(name, taken);
                            Assert.Equal(Sha1(name), reader.GetString(2));
                        }
                        Assert.Equal(3, files);
                    }
                }

                DataTable statistics = client.GetStatistics(ann, folders.Source, folders.Destination);
                // The two .doc files give 120 + 300 = 420 bytes and the picture 4000; the Music
                // row exists but counts nothing, as the mp3 was excluded.
                Assert.Equal(new object[] { 2L, 420L }, new[] { Statistic(statistics, "Documents")["Files"], Statistic(statistics, "Documents")["Bytes"] });
                Assert.Equal(new object[] { 1L, 4000L }, new[] { Statistic(statistics, "Pictures")["Files"], Statistic(statistics, "Pictures")["Bytes"] });
                Assert.Equal(0L, Statistic(statistics, "Music")["Files"]);
                long bytes = 0, count = 0;
                client.BackupPendingTotalComplete(folders.Source, folders.Destination, ref bytes, ref count);
                // 3 files and 120 + 300 + 4000 = 4420 bytes.
                Assert.Equal(new[] { 3L, 4420L }, new[] { count, bytes });
                Assert.Equal(4420L, client.TotalBytesBackedUp);
            }
        }

        [Fact]
        public void WhilePausedFilesWaitAndOneRemovedMeanwhileBecomesAnErrorWithoutHoldingBackTheRest()
        {
            using (RunningService running = new RunningService())
            {
                IBackupManager client = running.Client();
                int ann = client.GetUserID("ann");
                Folders folders = new Folders(running);
                // Paused before any rule arrives, so files get tallied as waiting but none is
                // copied.
                client.IsBackupPaused = true;
                string gone = folders.Write("gone.doc", 70);
                string waits = folders.Write("later/new.doc", 90);
                folders.Write("later/last/note.txt", 5);

                // *.txt is excluded here, so only gone.doc and new.doc are counted: 2 files
                // waiting.
                client.SetRules(new[] { Rule(ann, folders, new FileExtension("*.txt", false, 0, 0)) });
                RunningService.Eventually(() => 2 == client.TotalFilesToBackup);
                Assert.Equal(2, client.TotalFilesToBackup);
                Assert.False(File.Exists(folders.Copy(waits)));
                // The changed rule's scan finds the two waiting files again before note.txt, which
                // it takes now; the waiting ones are not counted again.
                client.SetRules(new[] { Rule(ann, folders) });
                RunningService.Eventually(() => 3 <= client.TotalFilesToBackup);

                // Removing the file while the service is still paused means a worker later meets a
                // queued item whose source is gone.
                File.Delete(gone);
                client.IsBackupPaused = false;
                // Waits until both surviving files are copied and the single error row has
                // appeared.
                RunningService.Eventually(() => 2 == client.TotalFilesBackedUp && 1 == client.Errors(ann, folders.Source, folders.Destination).Rows.Count);

                // To back up: 70 + 90 + 5 = 165 bytes in 3 files; backed up: new.doc and note.txt,
                // 90 + 5 = 95 bytes in 2.
                Assert.Equal(new[] { 3L, 165L, 2L, 95L }, new[] { client.TotalFilesToBackup, client.TotalBytesToBackup, client.TotalFilesBackedUp, client.TotalBytesBackedUp });
                Assert.Equal(File.ReadAllBytes(waits), File.ReadAllBytes(folders.Copy(waits)));
                DataRow error = client.Errors(ann, folders.Source, folders.Destination).Rows.Cast<DataRow>().Single();
                Assert.Equal(unchecked((int)0x80070002), error["Error"]);
                // The error row keeps the missing file's tallied size, 70 bytes, which ErrorTotals
                // then reports.
                Assert.Equal(70L, error["Bytes"]);
                long files = 0, bytes = 0;
                bool full = false, unavailable = false;
                client.ErrorTotals(ann, folders.Source, folders.Destination, ref files, ref bytes, ref full, ref unavailable);
                Assert.Equal(new[] { 1L, 70L }, new[] { files, bytes });
                // File not found counts as the destination being unavailable, as ErrorTotals reads it.
                Assert.True(unavailable);
                Assert.False(full);
            }
        }
    }
}
