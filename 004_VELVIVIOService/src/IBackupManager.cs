/*
 * Defines the service contract, in the urn:VELVIVIO namespace, that clients call through
 * System.ServiceModel. Each property accessor marked OperationContract is an operation of its own,
 * so the four totals and MachineStore can only be read, while the other properties can also be
 * set. Rules are read and written either as whole arrays or one at a time between Begin and End
 * calls. Several totals come back through ref parameters.
 */
using System.Data;
using System.ServiceModel;
using VELVIVIO;

/// <summary>
/// The service contract BackupManager serves to the user interface: rules, users, configuration,
/// statistics, errors, pending totals, paths and file names of a store, and plans.
/// </summary>
[ServiceContract( Namespace = "urn:VELVIVIO")]
public interface IBackupManager
{
  ThrottleLevel Throttle { [OperationContract] get; [OperationContract] set; }
  long TotalFilesToBackup { [OperationContract] get; }
  long TotalBytesToBackup { [OperationContract] get; }
  long TotalFilesBackedUp { [OperationContract] get; }
  long TotalBytesBackedUp { [OperationContract] get; }
  bool IsBackupPaused { [OperationContract] get; [OperationContract] set; }
  int Instances { [OperationContract] get; [OperationContract] set; }
  string DestinationRoot { [OperationContract] get; [OperationContract] set; }
  string MachineStore { [OperationContract] get; }

  [OperationContract]
  int GetUserID( string userName);

  [OperationContract]
  BackupRule[] GetRulesByUser( int userID);

  [OperationContract]
  BackupRule[] GetRulesBySourceDestinationUser( string source, string destination, int userID);

  [OperationContract]
  void SetRules( BackupRule[] rules);

  [OperationContract]
  void RemoveGlobalRules();

  /// <summary>
  /// BeginEnumerateStore and EndEnumerateStore take the same store root and source volume, and the
  /// bool is the only result of the pair.
  /// </summary>
  [OperationContract]
  bool BeginEnumerateStore( string storeRooth, string sourceVolume);

  [OperationContract]
  void EndEnumerateStore( string storeRooth, string sourceVolume);

  [OperationContract]
  bool IsUpgrading( string source, string destination);

  [OperationContract]
  void RemoveBackupPlan( string destination);

  [OperationContract]
  DataTable Errors( int userID, string source, string destination);

  /// <summary>
  /// Returns nothing itself: the file and byte counts and both destination flags come back through
  /// the ref arguments, which are sent both ways.
  /// </summary>
  [OperationContract]
  void ErrorTotals( int userID, string source, string destination, ref long files, ref long bytes, ref bool destinationFull, ref bool destinationUnavailable);

  [OperationContract]
  string GetPath( string volume, long ID);

  [OperationContract]
  string GetFileName( string volume, long DirectoryID, long FileID);

  /// <summary>
  /// The bytes come before the files here, the reverse of the order ErrorTotals uses.
  /// </summary>
  [OperationContract]
  void BackupPendingTotal( string source, string destination, ref long bytes, ref long files);

  [OperationContract]
  void BackupPendingTotalComplete( string source, string destination, ref long bytes, ref long files);

  [OperationContract]
  string[] GetUsers();

  [OperationContract]
  DataTable GetStatistics( int userID, string source, string destination);

  /// <summary>
  /// The int is all this call returns; rules are then fetched one per call, by index, with
  /// GetRuleBySourceDestinationUser.
  /// </summary>
  [OperationContract]
  int BeginGetRulesBySourceDestinationUser( string source, string destination, int userID);

  [OperationContract]
  BackupRule GetRuleBySourceDestinationUser( int index, string source, string destination, int userID);

  [OperationContract]
  void EndGetRulesBySourceDestinationUser( string source, string destination, int userID);

  [OperationContract]
  int BeginGetRulesByUser( int userID);

  [OperationContract]
  BackupRule GetRuleByUser( int index, int userID);

  [OperationContract]
  void EndGetRulesByUser( int userID);

  /// <summary>
  /// SetRule calls for a user go between BeginSetRules and EndSetRules for that same user.
  /// </summary>
  [OperationContract]
  void BeginSetRules( int userID);

  [OperationContract]
  void SetRule( int userID, BackupRule rule);

  [OperationContract]
  void EndSetRules( int userID);

  [OperationContract]
  void SetRetrieveContentsFolder( int userID, string path);
}
