using System.Collections.Generic;
using VELVIVIO;

/// <summary>
/// The service's module-level functions.
/// </summary>
static class Module1
{
  /// <summary>
  /// Regroups each user's rules by the destination they back up to.
  /// </summary>
  public static void FilterRulesMapDestinations( Dictionary<int, List<BackupRule>> userRules, ref Dictionary<long, Dictionary<int, List<BackupRule>>> byDestination)
  {
    foreach ( KeyValuePair<int, List<BackupRule>> user in userRules)
    {
      foreach ( BackupRule rule in user.Value)
      {
        if ( !byDestination.ContainsKey( rule.DestinationID))
        {
          byDestination.Add( rule.DestinationID, new Dictionary<int, List<BackupRule>>());
        }
        Dictionary<int, List<BackupRule>> users = byDestination[ rule.DestinationID];
        if ( !users.ContainsKey( user.Key))
        {
          users.Add( user.Key, new List<BackupRule>());
        }
        users[ user.Key].Add( rule);
      }
    }
  }

  /// <summary>
  /// Whether a user's rules for a path take in the file path\file with the attributes flag. A rule
  /// applies to its own path, and to the paths below it when it includes sub-paths. It selects a
  /// file by its attribute masks (IncludeAttributes: one of them must be set, ExcludeAttributes:
  /// none may be) and its extensions: a listed extension (or "*.*") selects by its own Include and
  /// masks; an extension not listed is not selected when the rule lists an included extension.
  /// The file is taken when an enabled rule with Include that applies selects it, and no enabled
  /// rule without Include (an exclusion) that applies selects it.
  /// </summary>
  public static bool FilterRule( List<BackupRule> rules, string path, string file, uint flag)
  {
    bool taken = false;
    foreach ( BackupRule rule in rules)
    {
      if ( !rule.Enabled || !path.StartsWith( rule.Path, System.StringComparison.OrdinalIgnoreCase)
        || ( !rule.IncludeSubPaths && path.Length != rule.Path.Length))
      {
        continue;
      }
      bool include = Attributes( flag, rule.IncludeAttributes, rule.ExcludeAttributes);
      bool listsIncluded = false;
      FileExtension listed = null;
      foreach ( FileExtension extension in rule.Extensions ?? new FileExtension[ 0])
      {
        listsIncluded |= extension.Include;
        if ( 0 == string.Compare( extension.Extension, FileHelpers.GetExtension( file), true) || ( null == listed && "*.*" == extension.Extension))
        {
          listed = extension;
        }
      }
      if ( null != listed)
      {
        include = include && listed.Include && Attributes( flag, (int) listed.IncludeAttributes, (int) listed.ExcludeAttributes);
      }
      else if ( listsIncluded)
      {
        include = false;
      }
      if ( include && !rule.Include)
      {
        return false;
      }
      taken |= include;
    }
    return taken;
  }

  static bool Attributes( uint flag, int includeAttributes, int excludeAttributes)
  {
    return ( 0 == includeAttributes || 0 != ( flag & (uint) includeAttributes)) && 0 == ( flag & (uint) excludeAttributes);
  }

  /// <summary>
  /// Whether two dates fall in the same second.
  /// </summary>
  public static bool SameSecond( System.DateTime a, System.DateTime b)
  {
    return a.Ticks / System.TimeSpan.TicksPerSecond == b.Ticks / System.TimeSpan.TicksPerSecond;
  }

  /// <summary>
  /// Whether a path (ending in its separator) lies in one of the users' retrieve folders, which
  /// are read from Settings when folders is null.
  /// </summary>
  public static bool InRetrieveFolders( string path, ref string[] folders)
  {
    if ( null == folders)
    {
      Settings.Singleton.Lock();
      try
      {
        folders = Settings.Singleton.GetRetrieveContentsFolders();
      }
      finally
      {
        Settings.Singleton.Unlock();
      }
    }
    return System.Array.Exists( folders, folder => path.StartsWith( folder, System.StringComparison.OrdinalIgnoreCase));
  }
}
