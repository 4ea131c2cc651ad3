/*
 * Holds the service's configuration settings and reads and writes them as a Configuration XML
 * element. ReadXml accepts the child elements in any order, sets each through its property and
 * skips unknown ones. WriteXml emits all eight elements in a fixed order after an XML declaration.
 * Values pass through the property setters when read, so Instances is clamped and the version is
 * parsed from text.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System;

namespace VELVIVIO
{
    // Configuration information
    public class Configuration
    {
        protected string _destinationRoot;
        protected string _pathPTL;
        protected string _pathMachineStore;
        protected string _machineSerialNumber;

        /// <summary>
        /// Kept within 1 to 25 by the Instances setter.
        /// </summary>
        protected int    _instances;
        protected bool   _paused;
        protected ThrottleLevel _throttleLevel;
        
        /// <summary>
        /// Null until Version or VersionText is set; VersionText's getter reads it, so WriteXml
        /// needs it set first.
        /// </summary>
        protected System.Version _version;

        /// <summary>
        /// Fields whose elements are absent keep their current values; reading resets nothing.
        /// </summary>
        public virtual void ReadXml(XmlReader reader)
        {
            string throttleLevel = null;

            // IsEmptyElement is taken from Configuration itself, before ReadStartElement consumes
            // its start tag.
            reader.MoveToContent();
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement("Configuration");

            // A self-closing Configuration element is fully consumed by ReadStartElement and has
            // no end tag, so both the loop and ReadEndElement must be skipped for it.
            if (!isEmpty)
            {
                // Each pass expects the reader on a child element (whitespace before the first is
                // skipped); the loop stops at Configuration's end tag, which is then consumed by
                // ReadEndElement below.
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    // Names are compared exactly and case-sensitively against reader.Name.
                    if (string.Equals(reader.Name, "Paused"))
                    {
                        // Convert.ToBoolean takes "true" or "false" in any case and throws
                        // FormatException on other text, which ends the read with earlier fields
                        // already set.
                        Paused = System.Convert.ToBoolean(reader.ReadElementContentAsString());
                    }
                    else
	                {
                        if (string.Equals(reader.Name, "Instances"))
                        {
                            // Non-numeric text throws. A number outside 1 to 25 is clamped by the
                            // setter, for example 0 becomes 1 and 40 becomes 25.
                            Instances = System.Convert.ToInt32(reader.ReadElementContentAsString());
                        }
                        else
	                    {
                            if (string.Equals(reader.Name, "Version"))
                            {
                                // Parsed by System.Version, which needs two to four dot-separated
                                // numbers such as "1.2.3" and throws otherwise.
                                VersionText = reader.ReadElementContentAsString();
                            }
                            else
	                        {
                                if (string.Equals(reader.Name, "PathPTL"))
                                {
                                    PathPTL = reader.ReadElementContentAsString();
                                }
                                else
	                            {
                                    if (string.Equals(reader.Name, "MachineStore"))
                                    {
                                        MachineStore = reader.ReadElementContentAsString();
                                    }
                                    else
	                                {
                                        if (string.Equals(reader.Name, "MachineSerialNumber"))
                                        {
                                            MachineSerialNumber = reader.ReadElementContentAsString();
                                        }
                                        else
	                                    {
                                            if (string.Equals(reader.Name, "DestinationRoot"))
                                            {
                                                DestinationRoot = reader.ReadElementContentAsString();
                                            }
                                            else
	                                        {
                                                if (string.Equals(reader.Name, "Throttle"))
                                                {
                                                    // The text must equal an enum name exactly, as
                                                    // WriteXml writes it with Throttle.ToString().
                                                    // Unmatched text, including a different letter case,
                                                    // leaves Throttle as it was.
                                                    throttleLevel = reader.ReadElementContentAsString();

                                                    if (string.Equals(throttleLevel, ThrottleLevel.High.ToString()))
                                                    {
                                                        Throttle = ThrottleLevel.High;
                                                    }
                                                    else
                                                    {
                                                        if (string.Equals(throttleLevel, ThrottleLevel.Idle.ToString()))
                                                        {
                                                            Throttle = ThrottleLevel.Idle;
                                                        }
                                                        else
                                                        {
                                                            if (string.Equals(throttleLevel, ThrottleLevel.Low.ToString()))
                                                            {
                                                                Throttle = ThrottleLevel.Low;
                                                            }
                                                            else
                                                            {
                                                                if (string.Equals(throttleLevel, ThrottleLevel.MaximumLow.ToString()))
                                                                {
                                                                    Throttle = ThrottleLevel.MaximumLow;
                                                                }
                                                                else
                                                                {
                                                                    if (string.Equals(throttleLevel, ThrottleLevel.MinimumLow.ToString()))
                                                                    {
                                                                        Throttle = ThrottleLevel.MinimumLow;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (string.Equals(throttleLevel, ThrottleLevel.Normal.ToString()))
                                                                        {
                                                                            Throttle = ThrottleLevel.Normal;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else
	                                            {
                                                    // Skip steps over an unrecognised element together
                                                    // with everything inside it, so it does not stop the
                                                    // read.
                                                    reader.Skip();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    
                    // ReadElementContentAsString and Skip already move past the element; this
                    // passes over whitespace that follows, up to the next element or end tag.
                    reader.MoveToContent();
                }

                reader.ReadEndElement();
            }
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            // WriteStartDocument writes the XML declaration, so the writer must not have written
            // anything yet. The last WriteEndElement closes Configuration.
            writer.WriteStartDocument();

			writer.WriteStartElement("Configuration");

            // XmlWriter writes a bool as "true" or "false", which Convert.ToBoolean reads back.
            writer.WriteStartElement("Paused");
            writer.WriteValue(Paused);
            writer.WriteEndElement();
            
            writer.WriteStartElement("Instances");
            writer.WriteValue(Instances);
            writer.WriteEndElement();
            
            writer.WriteStartElement("PathPTL");
            writer.WriteValue(PathPTL);
            writer.WriteEndElement();
            
            writer.WriteStartElement("MachineStore");
            writer.WriteValue(MachineStore);
            writer.WriteEndElement();
            
            writer.WriteStartElement("MachineSerialNumber");
            writer.WriteValue(MachineSerialNumber);
            writer.WriteEndElement();
            
            writer.WriteStartElement("DestinationRoot");
            writer.WriteValue(DestinationRoot);
            writer.WriteEndElement();
            
            // The enum member name, matched back by the Throttle branch of ReadXml.
            writer.WriteStartElement("Throttle"); 
            writer.WriteValue(Throttle.ToString()); 
            writer.WriteEndElement();
            
            writer.WriteStartElement("Version");
            writer.WriteValue(VersionText);
            writer.WriteEndElement();
            
            writer.WriteEndElement();
        }

        public virtual XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// XmlSerializer leaves out this object form; VersionText stands in for it as the Version
        /// element.
        /// </summary>
        [XmlIgnore]
        public System.Version Version
        {
            get { return _version; }
            // Keeps a copy of the caller's object, with as many components as it has; a null value
            // throws.
            set { _version = (System.Version)value.Clone(); }
        }

        [XmlElement("Version")]
        public string VersionText
        {
            // Throws if no version has been set. The text keeps as many components as the Version
            // has, for example 1.2 stays "1.2".
            get { return _version.ToString(); }
            set { _version = new System.Version(value); }
        }

        /// <summary>
        /// Virtual, so a derived class can change how the level is stored; ReadXml and WriteXml
        /// both go through this property.
        /// </summary>
        public virtual ThrottleLevel Throttle
        {
            get { return _throttleLevel; }
            set { _throttleLevel = value; }
        }

        public string DestinationRoot
        {
            get { return _destinationRoot; }
            set { _destinationRoot = value; }
        }

        public string MachineSerialNumber
        {
            get { return _machineSerialNumber; }
            set { _machineSerialNumber = value; }
        }
        
        public string MachineStore
        {
            get { return _pathMachineStore; }
            set { _pathMachineStore = value; }
        }

        public string PathPTL
        {
            get { return _pathPTL; }
            set { _pathPTL = value; }
        }

        public int Instances
        {
            get { return _instances; }
            // Min caps high values first, then Max raises anything below 1, for example -3 gives 1
            // and 30 gives 25.
            set { _instances = Math.Max(1, Math.Min(value, 25)); }
        }

        public bool Paused
        {
            // MarshalAs U1 makes interop callers exchange the flag as a single byte rather than
            // the default four-byte BOOL.
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get { return _paused; }
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            set { _paused = value; }
        }
    }
}
