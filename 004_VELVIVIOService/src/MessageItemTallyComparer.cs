using System;
using System.Collections.Generic;

internal class MessageItemTallyComparer : IComparer<MessageItem>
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
			// "AB+1" sorts before "ABC+1" whatever the characters. A null item sorts before any
			// non-null one.
			ii = a.PendingTallyCompare.Length.CompareTo(b.PendingTallyCompare.Length);
			if (0 != ii)
			{
				ret = ii;
			}
			else
			{
				ret = a.PendingTallyCompare.CompareTo(b.PendingTallyCompare);
			}
		}
		return ret;
	}
}
