/*
 * A backup rule's filter, serializable because its data members have private setters that only the
 * constructor or the serializer fills. Equals and GetHashCode agree, so filters can be compared
 * and kept in hashed collections.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace VELVIVIO
{
    /// <summary>
    /// One file extension filter of a backup rule ("*.doc"), with whether it includes or
    /// excludes the files and the attribute masks it applies.
    /// </summary>
    [DataContract(Namespace = "")]
    public class FileExtension
    {
        [DataMember] public string Extension { get; private set; }
        [DataMember] public bool Include { get; private set; }
        [DataMember] public FileAttributes IncludeAttributes { get; private set; }
        [DataMember] public FileAttributes ExcludeAttributes { get; private set; }

        public FileExtension(string extension, bool include, FileAttributes includeAttributes, FileAttributes excludeAttributes)
        {
            Extension = extension;
            Include = include;
            IncludeAttributes = includeAttributes;
            ExcludeAttributes = excludeAttributes;
        }

        public override bool Equals(object obj)
        {
            FileExtension other = obj as FileExtension;
            // Two filters are equal only when every field matches, and the extension is compared
            // ordinally ignoring case. "*.DOC" equals "*.doc", but not when Include or either
            // attribute mask differs.
            return null != other && string.Equals(Extension, other.Extension, StringComparison.OrdinalIgnoreCase)
                && Include == other.Include && IncludeAttributes == other.IncludeAttributes && ExcludeAttributes == other.ExcludeAttributes;
        }

        public override int GetHashCode()
        {
            // The hash uses only the upper-cased extension, so filters that Equals finds equal
            // always hash alike, and a null extension hashes as the empty string.
            return (Extension ?? string.Empty).ToUpperInvariant().GetHashCode();
        }
    }
}
