/*
 * Checks that the converter's entry point turns a folder of SQLite catalog files into a settings
 * database and one manifest database per volume. Each test gets its own temporary root with an sdf
 * folder for input and an out folder for output. WriteCatalog and Execute build the input tables,
 * Main runs the conversion on the two folders, and Query flattens the result rows into pipe-joined
 * strings for comparison. The last theory checks BackupRule.RootFromPath on its own.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using VELVIVIO;
using Xunit;

namespace Tests.ConvertSCE
{
    public class ConvertSCETests : IDisposable
    {
        readonly string _sdf;
        readonly string _output;
        static readonly DateTime Created = new DateTime(2009, 3, 4, 5, 6, 7);
        static readonly DateTime Modified = new DateTime(2010, 8, 9, 10, 11, 12);

        public ConvertSCETests()
        {
            // A fresh GUID name keeps runs from sharing files. Both folder paths end with a
            // separator because file names are appended directly, as in _sdf + "VELVIVIO.sdf".
            string root = Path.Combine(Path.GetTempPath(), "convertsce-" + Guid.NewGuid().ToString("N"));
            _sdf = Path.Combine(root, "sdf") + Path.DirectorySeparatorChar;
            _output = Path.Combine(root, "out") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(_sdf);
            Directory.CreateDirectory(_output);
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep the database files open, so the pools are cleared
            // before the folder is deleted.
            SQLiteConnection.ClearAllPools();
            // Trimming the trailing separator makes GetDirectoryName return the temporary root
            // rather than the sdf folder, so both sdf and out are removed.
            Directory.Delete(Path.GetDirectoryName(_sdf.TrimEnd(Path.DirectorySeparatorChar)), true);
        }

        static void Main(params string[] args)
        {
            // The converter's Main is static and non-public, so it is called through reflection.
            // The args array is wrapped in an object array so that it binds as the single string[]
            // parameter. An exception thrown inside arrives wrapped in TargetInvocationException.
            typeof(global::ConvertSCE.Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }

        static void Execute(string file, string sql, params object[] values)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + file))
            {
                connection.Open();
                SQLiteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; ++i)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        static List<string> Query(string file, string sql)
        {
            List<string> rows = new List<string>();
            // FailIfMissing makes a query on a database the converter never wrote throw, instead
            // of silently creating an empty file.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + file + ";FailIfMissing=True"))
            {
                connection.Open();
                SQLiteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string[] cells = new string[reader.FieldCount];
                        for (int i = 0; i < cells.Length; ++i)
                        {
                            // DateTime cells use the sortable "s" format, e.g.
                            // 2009-03-04T05:06:07, so the expected strings don't depend on
                            // culture. Other cells go through Convert.ToString, which renders the
                            // bit columns as True or False.
                            cells[i] = reader.GetValue(i) is DateTime ? reader.GetDateTime(i).ToString("s") : Convert.ToString(reader.GetValue(i));
                        }
                        rows.Add(string.Join("|", cells));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// A catalog as the service kept it: Directories, Rules, FileExtensions and the source Files.
        /// </summary>
        void WriteCatalog(string[] directories, string rules, string extensions, string files)
        {
            string file = _sdf + "VELVIVIO.sdf";
            Execute(file, "CREATE TABLE Directories (Directory_ID bigint, Parent_Directory_ID bigint, DirectoryName nvarchar(255));" +
                "CREATE TABLE Rules (Rule_ID int, Directory_ID bigint, Destination_ID bigint, Include bit, IncludeSubPaths bit, Enabled bit, IncludeAttributes int, ExcludeAttributes int);" +
                "CREATE TABLE FileExtensions (Rule_ID int, Extension nvarchar(25), Include bit, IncludeAttributes int, ExcludeAttributes int);" +
                "CREATE TABLE Files (Directory_ID bigint, FileName nvarchar(255), Extension nvarchar(25), Hash nvarchar(40), Bytes bigint, GUID nvarchar(255), Created datetime, Modified datetime, Root_ID bigint);");
            for (int i = 0; i < directories.Length; i += 2)
            {
                // directories holds pairs of parent ID and name, and IDs are assigned by position
                // starting at 1. For example, { "-1", "C:\\", "1", "Users\\" } makes C:\ directory
                // 1 with no parent and Users\ directory 2 under it.
                Execute(file, "INSERT INTO Directories VALUES (@p0, @p1, @p2)", i / 2 + 1, int.Parse(directories[i]), directories[i + 1]);
            }
            Execute(file, rules + extensions);
            if (null != files)
            {
                // Every Files insert uses @p0 and @p1, so all source files share the fixed Created
                // and Modified times.
                Execute(file, files, Created, Modified);
            }
        }

        [Fact]
        public void Converts_rules_sources_and_destination_into_settings_and_manifests()
        {
            // 1 C:\  2 Users\  3 Bob\  4 D:\  5 Data\  6 E:\
            WriteCatalog(new[] { "-1", "C:\\", "1", "Users\\", "2", "Bob\\", "-1", "D:\\", "4", "Data\\", "-1", "E:\\" },
                "INSERT INTO Rules VALUES (10, 1, 6, 1, 1, 1, 0, 16); INSERT INTO Rules VALUES (11, 4, 6, 1, 0, 1, 0, 0); INSERT INTO Rules VALUES (12, 3, 6, 0, 1, 1, 0, 0);",
                "INSERT INTO FileExtensions VALUES (12, '*.doc', 1, 0, 0); INSERT INTO FileExtensions VALUES (11, '*.SDB', 0, 0, 2);",
                "INSERT INTO Files VALUES (3, 'a.doc', '*.doc', 'aaaa', 100, 'g1', @p0, @p1, 1);" +
                "INSERT INTO Files VALUES (2, 'b.jpg', '*.jpg', 'bbbb', 200, 'g2', @p0, @p1, 1);" +
                "INSERT INTO Files VALUES (5, 'c.sdb', '*.sdb', 'cccc', 300, 'g3', @p0, @p1, 4);");
            // The destination catalog E.sdf: E:\ 1, C\ 2, Users\ 3
            string destination = _sdf + "E.sdf";
            // A second catalog in the sdf folder, named after the destination volume. Its file is
            // expected in E.db3 with its Instance, Attributes and flags carried over.
            Execute(destination, "CREATE TABLE Directories (Directory_ID bigint, Parent_Directory_ID bigint, DirectoryName nvarchar(255));" +
                "INSERT INTO Directories VALUES (1, -1, 'E:\\'); INSERT INTO Directories VALUES (2, 1, 'C\\'); INSERT INTO Directories VALUES (3, 2, 'Users\\');" +
                "CREATE TABLE Files (Directory_ID bigint, FileName nvarchar(255), Extension nvarchar(25), Hash nvarchar(40), Instance int, GUID nvarchar(255), Bytes bigint, Attributes int, Created datetime, Modified datetime, Deleted bit, Blacklisted bit, Purgeable bit, Root_ID bigint);" +
                "INSERT INTO Files VALUES (3, 'b.jpg', '*.jpg', 'dddd', 2, 'g4', 200, 32, @p0, @p1, 0, 1, 0, 1);", Created, Modified);

            Main(_sdf, _output);

            string settings = _output + "Settings.db3";
            // Rules come back in Rule_ID order, with source paths rebuilt through up to two
            // parents. Rule 12 points at directory 3, whose chain 3→2→1 gives the three-level C:\
            // path. Every rule gets User_ID -1 and keeps its flags and attribute masks.
            Assert.Equal(new[] { "C:\\|E:\\|-1|True|True|True|0|16", "D:\\|E:\\|-1|True|False|True|0|0", "C:\\Users\\Bob\\|E:\\|-1|False|True|True|0|0" },
                Query(settings, "SELECT COALESCE(p2.DirectoryName, '') || COALESCE(p1.DirectoryName, '') || s.DirectoryName, d.DirectoryName, User_ID, Include, IncludeSubPaths, Enabled, IncludeAttributes, ExcludeAttributes FROM Rules r " +
                    "JOIN Directories s ON s.Directory_ID = r.Directory_ID LEFT JOIN Directories p1 ON p1.Directory_ID = s.Parent_Directory_ID " +
                    "LEFT JOIN Directories p2 ON p2.Directory_ID = p1.Parent_Directory_ID JOIN Directories d ON d.Directory_ID = r.Destination_ID ORDER BY r.Rule_ID"));
            Assert.Equal(new[] { "*.sbd|False|0|2", "*.doc|True|0|0" },
                Query(settings, "SELECT Extension, e.Include, e.IncludeAttributes, e.ExcludeAttributes FROM FileExtensions e JOIN Rules r ON r.Rule_ID = e.Rule_ID ORDER BY r.Rule_ID"));

            // Source files are split by Root_ID: root 1 (C:\) goes to C.db3 and root 4 (D:\) to
            // D.db3. The source Files table has no Instance column, so these rows come out with 0.
            Assert.Equal(new[] { "C:\\Users\\Bob\\a.doc|*.doc|aaaa|g1|0|100|2009-03-04T05:06:07|2010-08-09T10:11:12|C:\\", "C:\\Users\\b.jpg|*.jpg|bbbb|g2|0|200|2009-03-04T05:06:07|2010-08-09T10:11:12|C:\\" },
                ManifestFiles(_output + "C.db3"));
            Assert.Equal(new[] { "D:\\Data\\c.sdb|*.sdb|cccc|g3|0|300|2009-03-04T05:06:07|2010-08-09T10:11:12|D:\\" }, ManifestFiles(_output + "D.db3"));
            Assert.Equal(new[] { "E:\\C\\Users\\b.jpg|*.jpg|dddd|g4|2|200|2009-03-04T05:06:07|2010-08-09T10:11:12|E:\\" }, ManifestFiles(_output + "E.db3"));
            // The destination file's Attributes 32 and Blacklisted 1 survive the conversion, and
            // Blacklisted reads back as True.
            Assert.Equal(new[] { "32|False|True|False" }, Query(_output + "E.db3", "SELECT Attributes, Deleted, Blacklisted, Purgeable FROM Files"));
        }

        /// <summary>
        /// Each manifest file with its folder chain rebuilt from Directories (up to three levels).
        /// </summary>
        static List<string> ManifestFiles(string manifest)
        {
            // Folder chains deeper than three parents would be cut short. The extra join on
            // Root_ID appends the root folder's name as the last cell.
            return Query(manifest, "SELECT COALESCE(p3.DirectoryName, '') || COALESCE(p2.DirectoryName, '') || COALESCE(p1.DirectoryName, '') || d.DirectoryName || FileName, Extension, Hash, GUID, Instance, Bytes, Created, Modified, r.DirectoryName FROM Files f " +
                "JOIN Directories d ON d.Directory_ID = f.Directory_ID LEFT JOIN Directories p1 ON p1.Directory_ID = d.Parent_Directory_ID " +
                "LEFT JOIN Directories p2 ON p2.Directory_ID = p1.Parent_Directory_ID LEFT JOIN Directories p3 ON p3.Directory_ID = p2.Parent_Directory_ID " +
                "JOIN Directories r ON r.Directory_ID = f.Root_ID ORDER BY FileName");
        }

        [Fact]
        public void A_missing_catalog_leaves_the_exception_in_conversion_log()
        {
            // No catalog was written, so the converter is expected to leave the failure in
            // conversion.log in the input folder and create no Settings.db3.
            Main(_sdf, _output);

            Assert.NotEmpty(File.ReadAllText(_sdf + "conversion.log"));
            Assert.False(File.Exists(_output + "Settings.db3"));
        }

        [Fact]
        public void A_path_of_this_machine_keeps_its_folder_chain_under_the_root()
        {
            // A forward-slash root with two folders beneath it. Rule 1 maps directory 3 to
            // directory 4.
            WriteCatalog(new[] { "-1", "/", "1", "home/", "2", "bob/", "-1", "E:\\" },
                "INSERT INTO Rules VALUES (1, 3, 4, 1, 1, 1, 0, 0);", "", null);

            Main(_sdf, _output);

            // IDs and parent links pass through unchanged. IsSource is True along the source chain
            // 1→2→3 and False for destination 4.
            Assert.Equal(new[] { "1|-1|/|True", "2|1|home/|True", "3|2|bob/|True", "4|-1|E:\\|False" },
                Query(_output + "Settings.db3", "SELECT Directory_ID, Parent_Directory_ID, DirectoryName, IsSource FROM Directories ORDER BY Directory_ID"));
        }

        [Theory]
        [InlineData("C:\\A\\B", "C:\\")]
        [InlineData("e:", "e:\\")]
        [InlineData("\\\\server\\share\\A\\B", "\\\\server\\share\\")]
        [InlineData("uuid:1234-abcd\\A\\", "uuid:1234-abcd\\")]
        [InlineData("/home/bob/", "/")]
        public void RootFromPath_gives_the_volume_root_with_its_separator(string path, string root)
        {
            // The cases cover one root form each: a drive letter with a path, a bare drive that
            // gains its separator, a UNC share, a uuid-prefixed volume and a slash root.
            Assert.Equal(root, BackupRule.RootFromPath(path));
        }
    }
}
