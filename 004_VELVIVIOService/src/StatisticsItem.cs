/*
 * Holds one statistics record: file, path and derived extension, byte and file counts, the IDs
 * tying it to a source, destination and directory, and error flags; two constructors clone another
 * record.
 */
using System;

class StatisticsItem
{
    protected string _file;
    /// <summary>
    /// A non-empty value also recomputes Extension through FileHelpers.GetExtension; a null or
    /// empty value leaves the previous Extension in place.
    /// </summary>
    public string File { get { return _file; } set { _file = value; if (!String.IsNullOrEmpty(_file)) Extension = FileHelpers.GetExtension(_file); } }
    public VELVIVIO.StatisticType Kind;
    public string Path;
    public string Extension;
    public Int64 Bytes, Files, FileID, DestinationID, SourceID, DirectoryID;
    public Int32 hrError;
    public bool DeleteError;

    // Constructors.
    public StatisticsItem(StatisticsItem src, VELVIVIO.StatisticType kind)
    {
        this._file = src._file;
        this.Path = src.Path;
        this.Extension = src.Extension;
        this.Bytes = src.Bytes;
        this.Files = src.Files;
        this.FileID = src.FileID;
        this.DestinationID = src.DestinationID;
        this.SourceID = src.SourceID;
        this.DeleteError = false;
        this.Kind = kind;
    }

    /// <summary>
    /// Copies src but with new counts; Kind is not assigned here, and neither clone copies hrError
    /// or DirectoryID.
    /// </summary>
    public StatisticsItem(StatisticsItem src, Int64 bytes, Int64 files)
    {
        this._file = src._file;
        this.Path = src.Path;
        this.Extension = src.Extension;
        this.Bytes = bytes;
        this.Files = files;
        this.FileID = src.FileID;
        this.DestinationID = src.DestinationID;
        this.SourceID = src.SourceID;
        this.DeleteError = false;
    }

    public StatisticsItem()
    {
        this.Kind = VELVIVIO.StatisticType.DestinationType;
        this.DeleteError = false;
    }

}
