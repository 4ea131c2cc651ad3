using System.IO;

static class FileHelpers
{
  /// <summary>
  /// The extension of a file in the form the categories and the extension filters use:
  /// "*.doc" for "report.doc", "*." for a file without one.
  /// </summary>
  public static string GetExtension( string file)
  {
    return "*." + Path.GetExtension( file).TrimStart( '.');
  }
}
