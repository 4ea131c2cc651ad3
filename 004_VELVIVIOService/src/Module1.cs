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
  /// Whether a user's rules for a path take in the file path\file with the given attributes.
  /// The rule matching belongs with the statistics of the backup pipeline (issue 6).
  /// </summary>
  public static bool FilterRule( List<BackupRule> rules, string path, string file, uint flag)
  {
    throw new System.NotImplementedException( "Module1.FilterRule comes with the backup pipeline");
  }
}
