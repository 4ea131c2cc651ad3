using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace VELVIVIO
{
    /// <summary>
    /// One backup rule: a source path backed up to a destination for a user, with its
    /// include flags, attribute masks and file extension filters. It crosses the service
    /// contract and is kept as XML in upgrade bundles, so it is a data contract.
    /// </summary>
    [DataContract(Namespace = "")]
    public class BackupRule : IComparable<BackupRule>
    {
        [DataMember] public int ID { get; set; }
        [DataMember] public long SourceID { get; set; }
        [DataMember] public long DestinationID { get; set; }
        [DataMember] public string Path { get; set; }
        [DataMember] public string Destination { get; set; }
        [DataMember] public int UserID { get; set; }
        [DataMember] public bool Include { get; set; }
        [DataMember] public bool IncludeSubPaths { get; set; }
        [DataMember] public bool Enabled { get; set; }
        [DataMember] public int IncludeAttributes { get; set; }
        [DataMember] public int ExcludeAttributes { get; set; }
        [DataMember] public FileExtension[] Extensions { get; set; }

        public BackupRule()
        {
            ID = -1;
            SourceID = -1;
            DestinationID = -1;
            UserID = -1;
            Extensions = new FileExtension[0];
        }

        /// <summary>
        /// The volume root of a path, with its trailing separator: "C:\" for "C:\A\B",
        /// "\\server\share\" for a UNC path, "uuid:{id}\" for a volume named by its id,
        /// and "/" for a path of this machine's file system.
        /// </summary>
        public static string RootFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            if (path[0] == '/')
            {
                return "/";
            }
            if (path.StartsWith("uuid:", StringComparison.OrdinalIgnoreCase))
            {
                int end = path.IndexOfAny(new char[] { '\\', '/' });
                return end < 0 ? path + "\\" : path.Substring(0, end + 1);
            }
            if (path.StartsWith("\\\\"))
            {
                int server = path.IndexOf('\\', 2);
                int share = server < 0 ? -1 : path.IndexOf('\\', server + 1);
                if (share < 0)
                {
                    return path.EndsWith("\\") ? path : path + "\\";
                }
                return path.Substring(0, share + 1);
            }
            if (path.Length >= 2 && path[1] == ':')
            {
                return path.Substring(0, 2) + "\\";
            }
            return System.IO.Path.GetPathRoot(path);
        }

        /// <summary>
        /// The volume string of a drive string ("C:\" gives "\\.\C:"), the form in which a
        /// volume is registered for device notifications; any other drive string (a mount
        /// point of this machine) is its own volume.
        /// </summary>
        public static string PathAsVolume(string driveString)
        {
            if (null != driveString && driveString.Length >= 2 && driveString[1] == ':')
            {
                return "\\\\.\\" + driveString.Substring(0, 2);
            }
            return driveString;
        }

        /// <summary>
        /// Rebuilds a rule from the XML that ToString gives.
        /// </summary>
        public static BackupRule FromString(string xml)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                return (BackupRule)new DataContractSerializer(typeof(BackupRule)).ReadObject(reader);
            }
        }

        public override string ToString()
        {
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new DataContractSerializer(typeof(BackupRule)).WriteObject(writer, this);
            }
            return text.ToString();
        }

        /// <summary>
        /// Two rules are equal when what a user sets is equal: the database ids are left out,
        /// so a rule sent by a client compares equal to the stored rule it repeats.
        /// </summary>
        public override bool Equals(object obj)
        {
            BackupRule other = obj as BackupRule;
            if (null == other)
            {
                return false;
            }
            if (!(string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Destination, other.Destination, StringComparison.OrdinalIgnoreCase)
                && UserID == other.UserID && Include == other.Include && IncludeSubPaths == other.IncludeSubPaths
                && Enabled == other.Enabled && IncludeAttributes == other.IncludeAttributes && ExcludeAttributes == other.ExcludeAttributes))
            {
                return false;
            }
            FileExtension[] mine = Extensions ?? new FileExtension[0];
            FileExtension[] theirs = other.Extensions ?? new FileExtension[0];
            if (mine.Length != theirs.Length)
            {
                return false;
            }
            for (int i = 0; i < mine.Length; ++i)
            {
                if (!Array.Exists(theirs, e => e.Equals(mine[i])))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            return (Path ?? string.Empty).ToUpperInvariant().GetHashCode() ^ (Destination ?? string.Empty).ToUpperInvariant().GetHashCode() ^ UserID;
        }

        /// <summary>
        /// Rules sort by user, then by source path, destination and id.
        /// </summary>
        public int CompareTo(BackupRule other)
        {
            if (null == other)
            {
                return 1;
            }
            int result = UserID.CompareTo(other.UserID);
            if (0 == result)
            {
                result = string.Compare(Path, other.Path, StringComparison.OrdinalIgnoreCase);
            }
            if (0 == result)
            {
                result = string.Compare(Destination, other.Destination, StringComparison.OrdinalIgnoreCase);
            }
            return 0 == result ? ID.CompareTo(other.ID) : result;
        }
    }
}
