/*
 * Orders message items by pathID, so items from the same directory sort next to each other.
 */
using System;
using System.Collections.Generic;

internal class MessageItemPathIDComparer : IComparer<MessageItem>
{
	///////////////////////////////////////////////////////////////////////////
	// Interface methods.

	public virtual int Compare(MessageItem a, MessageItem b)
	{
		// Neither item may be null; an unset pathID of -1 sorts before any non-negative ID.
		return a.pathID.CompareTo(b.pathID);
	}
}
