using System;
using System.Collections.Generic;

internal class MessageItemPendingComparer : IComparer<MessageItem>
{
	///////////////////////////////////////////////////////////////////////////
	// Interface methods.

	public virtual int Compare(MessageItem a, MessageItem b)
	{
		int ret = 0;
		if (null == a)
		{
			if (null == b)
			{
				// Equal
				ret = 0;
			}
			else
			{
				// a < b
				ret = -1;
			}
		}
		else if (null == b)
		{
			// a > b
			ret = 1;
		}
		else
		{
			// Length of the compare string first, then the compare string itself.
			Int32 ii;
			// Shorter keys sort first, then a culture-sensitive string compare decides; e.g.
			// "A+E:\" sorts before "AB+E:\". A null item sorts before any non-null one, and two
			// nulls are equal.
			ii = a.PendingBackupCompare.Length.CompareTo(b.PendingBackupCompare.Length);
			if (0 != ii)
			{
				ret = ii;
			}
			else
			{
				ret = a.PendingBackupCompare.CompareTo(b.PendingBackupCompare);
			}
		}
		return ret;
	}
}
