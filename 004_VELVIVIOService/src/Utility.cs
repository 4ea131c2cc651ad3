using System;
using System.IO;

static class Utility
{
  /// <summary>
  /// A new unique name for a stored copy of a file: a GUID with the file's own extension, so
  /// the copy keeps its type ("report.doc" gives e.g. "{0F8FAD5B-D9CB-469F-A165-70867728950E}.doc").
  /// It is kept in the manifest's Files.GUID.
  /// </summary>
  public static string CreateUID( string file)
  {
    return Guid.NewGuid().ToString( "B").ToUpperInvariant() + Path.GetExtension( file);
  }
}
