using System;

/// <summary>
/// The BackupQueue table, which comes with the backup pipeline.
/// </summary>
internal partial class Backup
{
	protected static void CreateQueue()
	{
		throw new NotImplementedException("The backup queue comes with the backup pipeline");
	}

	public static void Enqueue(MessageItem[] items)
	{
		throw new NotImplementedException("The backup queue comes with the backup pipeline");
	}
}
