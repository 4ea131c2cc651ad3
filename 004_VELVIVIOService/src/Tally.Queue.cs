using System;

/// <summary>
/// The TallyQueue table, which comes with the backup pipeline.
/// </summary>
internal partial class Tally
{
	protected static void CreateQueue()
	{
		throw new NotImplementedException("The tally queue comes with the backup pipeline");
	}

	public static void Enqueue(MessageItem[] items)
	{
		throw new NotImplementedException("The tally queue comes with the backup pipeline");
	}
}
