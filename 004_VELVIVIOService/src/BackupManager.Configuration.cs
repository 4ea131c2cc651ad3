using System.IO;
using System.Reflection;
using System.Xml;
using VELVIVIO;

/// <summary>
/// Where the configuration is kept, and the end of the WCF host.
/// </summary>
public partial class BackupManager
{
  /// <summary>
  /// Keeps configuration.xml in dataPath (which ends in a separator) and loads it when it exists.
  /// A configuration without a version gets the service's.
  /// </summary>
  public void LoadConfiguration( string dataPath)
  {
    _dataPath = dataPath;
    _configuration.Version = Assembly.GetExecutingAssembly().GetName().Version;
    string path = string.Format( "{0}configuration.xml", _dataPath);
    if ( File.Exists( path))
    {
      using ( XmlReader reader = XmlReader.Create( path))
      {
        _configuration.ReadXml( reader);
      }
    }
  }

  public void CloseWCF()
  {
    if ( null != _backupServiceHost)
    {
      _backupServiceHost.Close();
      _backupServiceHost = null;
    }
  }
}
