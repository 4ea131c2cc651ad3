/*
 * Declares the XML and data types a file-management service shares, plus a global slot for an
 * unmanaged volume-handle callback. A string-keyed dictionary writes its plain entries as "pair"
 * elements and a nested per-user map of category sizes as a "categories" tree, but reads back only
 * the pairs. Several exception classes carry a MessageItem and report the base HResult. Two small
 * classes are rebuilt from XML text by XmlSerializer, with the reader's resolver turned off.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.ServiceModel.Configuration;
using System.Data.SQLite;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Services;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using Microsoft.Win32;
using Microsoft.VisualC;
using VELVIVIO;

/// <summary>
/// Holds one process-wide delegate; assigning it replaces any earlier callback.
/// </summary>
class GlobalObjects
{
	public static GetHandleForVolumeEx _callback;
}

/// <summary>
/// The bool crosses to native code as a single byte (U1), and the overlapped pointer and returned
/// handle pass through as raw pointers, so callers need an unsafe context.
/// </summary>
unsafe delegate void* GetHandleForVolumeEx(
    string volume,
    UInt32 dwAccess,
    [MarshalAs(UnmanagedType.U1)] bool fAsyncIO,
    _OVERLAPPED* pAsync
    );

// Dictionary that serializes its keys and values as XML.
[XmlRootAttribute( "format" )]
public class SerializableDictionary 
	: Dictionary<string, object>, 
		IXmlSerializable
{
	/// <summary>
	/// Called from WriteXml, so the result becomes an element name. Any ID that matches none of the
	/// six categories becomes "Unknown", so one user can end up with several "Unknown" elements.
	/// </summary>
	protected string CategoryIdToTagName( string id )
	{
		String tag;

		if ( 0 == String.Compare( Category.Documents.ID, id ) )
			tag = Category.Documents.Tag;
		else if ( 0 == String.Compare( Category.Mail.ID, id ) )
			tag = Category.Mail.Tag;
		else if ( 0 == String.Compare( Category.Movies.ID, id ) )
			tag = Category.Movies.Tag;
		else if ( 0 == String.Compare( Category.Music.ID, id ) )
			tag = Category.Music.Tag;
		else if ( 0 == String.Compare( Category.Other.ID, id ) )
			tag = Category.Other.Tag;
		else if ( 0 == String.Compare( Category.Pictures.ID, id ) )
			tag = Category.Pictures.Tag;
		else
			tag = "Unknown";

		return tag;
	}

	public virtual XmlSchema GetSchema()
	{
		return ( null );
	}

	/// <summary>
	/// Only "pair" entries are restored, with their values as strings; the "categories" subtree is
	/// skipped, so per-user sizes written by WriteXml do not come back on read. The reader may
	/// stand before the document or on its "format" element; both are read to their end.
	/// </summary>
	public virtual void ReadXml( XmlReader reader )
	{
		string user = null;
		reader.MoveToContent();
		// This is read before ReadStartElement moves past the start tag. For "<format/>" there is
		// no end tag, and calling ReadEndElement would throw.
		bool wasEmpty = reader.IsEmptyElement;
		reader.ReadStartElement( "format" );
		if ( !wasEmpty )
		{
			string val = null;

			while ( reader.NodeType != XmlNodeType.EndElement )
			{
				if ( reader.Name.Equals( "pair" ) )
				{
					// A missing "key" attribute yields null, which Add rejects. A repeated key
					// also makes Add throw, so duplicate pairs abort the whole read.
					user = reader.GetAttribute( "key" );
					val = reader.GetAttribute( "val" );
					this.Add( user, val );
					// Moving on with Read assumes each "pair" is empty; child content would be
					// walked as further loop nodes.
					reader.Read();
				}
				else if ( reader.Name.Equals( "categories" ) )
				{
					reader.Skip();
				}
				else
				{
					// Whitespace, text and unknown elements are skipped here too, which keeps the
					// reader advancing until the "format" end tag ends the loop.
					reader.Skip();
				}
			}
			reader.ReadEndElement();
		}
	}

	public virtual void WriteXml( XmlWriter writer )
	{
		IEnumerator<KeyValuePair<string, object>> e = null;
		IEnumerator<KeyValuePair<string, long>> e1 = null;
		IEnumerator<KeyValuePair<string, Dictionary<string, long>>> e2 = null;

		// A new writer gets a whole document with its own "format" element; under the XML
		// serializer, which has already opened the "format" root element, the pairs go into it.
		bool document = WriteState.Start == writer.WriteState;
		if ( document )
		{
			writer.WriteStartDocument();
			writer.WriteStartElement( "format" );
		}
		// The attribute lands on the "format" element, whether it was opened above or by the
		// serializer.
		writer.WriteAttributeString( "version", "1.0" );

		e = this.GetEnumerator();
		while ( e.MoveNext() )
		{
			// The "categories" entry holds a nested dictionary and is written separately below. A
			// null value in any other entry makes ToString throw.
			if ( !e.Current.Key.Equals( "categories" ) )
			{
				writer.WriteStartElement( "pair" );
				KeyValuePair<string, object> pair = e.Current;
				writer.WriteAttributeString( "key", pair.Key );
				writer.WriteAttributeString( "val", pair.Value.ToString() );
				writer.WriteEndElement();
			}

		}

		if ( this.ContainsKey( "categories" ) )
		{
			// If "categories" holds any other type, the cast yields null and that entry is written
			// nowhere, neither as a pair nor as a tree.
			Dictionary<string, Dictionary<string, long>> categories = this[ "categories" ] as Dictionary<string, Dictionary<string, long>>;
			if ( null != categories )
			{
				writer.WriteStartElement( "categories" );

				e2 = categories.GetEnumerator();

				while ( e2.MoveNext() )
				{
					writer.WriteStartElement( "user" );
					KeyValuePair<string, Dictionary<string, long>> user = e2.Current;
					writer.WriteAttributeString( "val", user.Key );
					
					e1 = user.Value.GetEnumerator();
					while ( e1.MoveNext() )
					{
						KeyValuePair<string, long> pair1 = e1.Current;
						// An inner entry mapping the Music ID to 2048 for user U is written as
						// <Music-tag size="2048"/> inside <user val="U">, all under one
						// <categories> element.
						writer.WriteStartElement( CategoryIdToTagName( pair1.Key ) );
						writer.WriteAttributeString( "size", pair1.Value.ToString() );
						writer.WriteEndElement();
					}

					writer.WriteEndElement();
				}

				writer.WriteEndElement();
			}
		}

		// Only the element opened in this method is closed here. When the serializer opened
		// "format", it closes it itself.
		if ( document )
			writer.WriteEndElement();
	}
}

[Serializable]
class FileLockedException : Exception
{
	protected MessageItem _item;
	protected UInt32 _dwError;

	public MessageItem Item
	{
		get
		{
			return ( _item );
		}
	}
	/// <summary>
	/// Returns the base Exception.HResult, not _dwError. The same pattern repeats in each of the
	/// exception classes below.
	/// </summary>
	public Int32 hrError
	{
		get
		{
			return ( this.HResult );
		}
	}
};

[Serializable]
class DeviceUnavailableException : Exception
{
	protected MessageItem _item;
	protected UInt32 _dwError;

	public MessageItem Item
	{
		get
		{
			return ( _item );
		}
	}
	public Int32 hrError
	{
		get
		{
			return ( this.HResult );
		}
	}
};

[Serializable]
class DeviceFullException : Exception
{
	protected MessageItem _item;
	protected UInt32 _dwError;

	public MessageItem Item
	{
		get
		{
			return ( _item );
		}
	}
	public Int32 hrError
	{
		get
		{
			return ( this.HResult );
		}
	}
};

[Serializable]
class FileCopyException : Exception
{
	protected MessageItem _item;
	protected UInt32 _dwError;

	public MessageItem Item
	{
		get
		{
			return ( _item );
		}
	}
	public Int32 hrError
	{
		get
		{
			return ( this.HResult );
		}
	}
};

[Serializable]
class FileNotFoundException2 : Exception
{
	protected MessageItem _item;
	protected UInt32 _dwError;

	public MessageItem Item
	{
		get
		{
			return ( _item );
		}
	}
	public Int32 hrError
	{
		get
		{
			return ( this.HResult );
		}
	}
};

[Serializable]
class ShuttingdownException : Exception
{
	/// <summary>
	/// The fixed message text is the only thing that sets this exception apart from a plain
	/// Exception carrying the same message.
	/// </summary>
	public ShuttingdownException() : base( "VELVIVIO_SHUTDOWN" )
	{
	}
}

internal class ChangeItem
{
	public string file;
	public string path;
	public UInt32 reason;
	public UInt32 attributes;
	public UInt64 reference;
};

interface IManifest
{
	void Open( bool @readonly );
	void Open();
	void Close();
	unsafe void CreateStatistics( Statistics stats, string destination, void* ShutdownEvent );
	string GetPath( long ID );
}
public delegate void DeviceArrivalNotification( DeviceEventArgs evt );
public delegate void DeviceRemoveCompleteNotification( DeviceEventArgs evt );

public class ProcessingRule
{
	protected string _description;
	protected string _providerID;
	protected string _action;
	protected string _path;

	public ProcessingRule()
	{
	}

	public string Description
	{
		get { return ( _description ); }
		set { _description = value; }
	}
	public string ProviderID
	{
		get { return ( _providerID ); }
		set { _providerID = value; }
	}
	public string Action
	{
		get { return ( _action ); }
		set { _action = value; }
	}
	public string Path
	{
		get { return ( _path ); }
		set { _path = value; }
	}
}

public class PlanInfo
{
	protected string _machine;
	protected string _category;

	public PlanInfo()
	{
	}

	public string Machine
	{
		get { return ( _machine ); }
		set { _machine = value; }
	}
	public string Category
	{
		get { return ( _category ); }
		set { _category = value; }
	}

	/// <summary>
	/// Deserialize throws InvalidOperationException on malformed XML or a root element other than
	/// "PlanInfo"; the finally still closes the reader. With XmlResolver set to null, no external
	/// resource is fetched while parsing.
	/// </summary>
	public static PlanInfo FromString( string value )
	{
		StringReader sr = new StringReader( value );

		XmlSerializer mySerializer = null;
		XmlTextReader reader = null;
		PlanInfo deserialized = null;
		try
		{
			reader = new XmlTextReader( sr );
			reader.XmlResolver = null;

			// Create an instance of the XmlSerializer specifying type.
			mySerializer = new XmlSerializer( typeof( PlanInfo ) );

			deserialized = mySerializer.Deserialize( reader ) as PlanInfo;
		}
		finally
		{
			if ( reader != null )
				reader.Close();
		}

		return ( deserialized );
	}
}

/// <summary>
/// XmlSerializer sees created and modified only as strings, so dates go through text both ways.
/// </summary>
[System.Xml.Serialization.XmlRootAttribute( "FileInstance" )]
public class FileInstance
{
	protected string _name;
	protected string _checksum;
	protected int _attributes;
	protected long _length;
	protected DateTime _created;
	protected DateTime _modified;
	protected string _storelocation;

	public FileInstance()
	{
	}

	public string name
	{
		get { return ( _name ); }
		set { _name = value; }
	}
	public string checksum
	{
		get { return ( _checksum ); }
		set { _checksum = value; }
	}
	public int attributes
	{
		get { return ( _attributes ); }
		set { _attributes = value; }
	}
	public long length
	{
		get { return ( _length ); }
		set { _length = value; }
	}
	public string storelocation
	{
		get { return ( _storelocation ); }
		set { _storelocation = value; }
	}
	public string created
	{
		get { return ( _created.ToString() ); }
		// ToString and TryParse both use the current culture, so text written under one culture
		// may not parse under another. On a failed parse, TryParse sets the field to
		// DateTime.MinValue instead of keeping the old value.
		set { DateTime.TryParse( value, out _created ); }
	}
	public string modified
	{
		get { return ( _modified.ToString() ); }
		set { DateTime.TryParse( value, out _modified ); }
	}

	/// <summary>
	/// Works like PlanInfo.FromString, but the XML root must be "FileInstance", as set by the class
	/// attribute.
	/// </summary>
	public static FileInstance FromString( string value )
	{
		StringReader sr = new StringReader( value );

		XmlSerializer mySerializer = null;
		XmlTextReader reader = null;
		FileInstance deserialized = null;
		try
		{
			reader = new XmlTextReader( sr );
			reader.XmlResolver = null;

			// Create an instance of the XmlSerializer specifying type.
			mySerializer = new XmlSerializer( typeof( FileInstance ) );

			deserialized = mySerializer.Deserialize( reader ) as FileInstance;
		}
		finally
		{
			if(reader != null)
				reader.Close();
		}

		return ( deserialized );
	}
}
