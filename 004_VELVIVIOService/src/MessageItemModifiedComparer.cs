/*
 * Orders message items by Modified time at full tick precision, finer than Tally's second-level
 * DatesAreEqual check.
 */
using System;
using System.Collections.Generic;

internal class MessageItemModifiedComparer : IComparer<MessageItem>
{
	///////////////////////////////////////////////////////////////////////////
	// Interface methods.

	public virtual int Compare(MessageItem a, MessageItem b)
	{
		// Neither item may be null; DateTime comparison ignores Kind.
		return a.Modified.CompareTo(b.Modified);
	}
}
