/*
 * Loads ecu definitions from XML, either from plain files or from files decrypted with the dealer
 * key and IV in Globals. It walks the elements by hand with LINQ to XML rather than through
 * XmlSerializer. ReadOutputFile and ReadEncryptedOutputFile both pass the text to ReadECUText,
 * which signals a file without hwid by setting the ref argument to null. The generic ReadXML
 * deserializes any type with XmlSerializer instead.
 */
using FenleZa.Core.Models.XML;
using FenleZa.Core.ViewModels;
using Globals = FenleZa.Core.ViewModels.Globals;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace FenleZa.Core.Models
{
    public static class MPTXMLReader
    {
        public static ecu ReadOutputFile(string xmlFilePath)
        {
            ecu ReadFile = new ecu();

            // A null path returns null before any file access; other read or parse errors on this
            // plain path propagate to the caller.
            if (xmlFilePath == null)
            {
                return null;
            }
            else
            {
                ReadECU(ref ReadFile, xmlFilePath);
            }

            return ReadFile;
        }

        public static ecu ReadEncryptedOutputFile(string xmlFilePath)
        {
            ecu ReadFile = new ecu();

            if (xmlFilePath == null)
            {
                return null;
            }
            // Any failure here, whether in reading, decrypting or parsing, is swallowed and
            // reported as null.
            try
            {
                var filetext = crypto.Security.Decrypt(File.ReadAllText(xmlFilePath), Globals.DealerEncryptionKey.Key, Globals.DealerEncryptionKey.IV);
                ReadECUText(ref ReadFile, filetext);
            }
            catch
            {
                return null;
            }
            return ReadFile;
        }

        public static truck ReadTruckFile(string xmlFilePath)
        {
            truck ReadFile = new truck();

            if (xmlFilePath == null)
            {
                return null;
            }
            return ReadFile;
        }

        /// <summary>
        /// Deserializes the whole file straight into ReadFile; XmlSerializer throws
        /// InvalidOperationException when the XML does not match T.
        /// </summary>
        public static void ReadXML<T>(ref T ReadFile, string XMLFile)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));

            using (StreamReader reader = new StreamReader(XMLFile, Encoding.GetEncoding("UTF-8")))
            {
                ReadFile = (T)serializer.Deserialize(reader);
            }
        }

        private static void ReadECU(ref ecu ReadFile, string XMLFile)
        {
            string filetext = File.ReadAllText(XMLFile);
            ReadECUText(ref ReadFile, filetext);
        }

        private static void ReadECUText(ref ecu ReadFile, string xmlStr)
        {            
            XElement inputFile = XElement.Parse(xmlStr);
            // A missing hwid marks the text as not an ecu: ReadFile is set to null through ref, so
            // both public readers return null.
            if (inputFile.Element("hwid") != null)
                ReadFile.hwid = inputFile.Element("hwid").Value;
            else
            {
                ReadFile = null;
                return;
            }
            // swid is required; Element returns null when it is absent, and .Value then throws
            // NullReferenceException.
            ReadFile.swid = inputFile.Element("swid").Value;
            if (inputFile.Element("password") != null)
                ReadFile.password = inputFile.Element("password").Value;
            else
                ReadFile.password = "";

            // Columns are read in document order, and each needs letter and width children.
            foreach (XElement column in new List<XElement>(inputFile.Elements("column")))
            {
                XML.column newColumn = new XML.column
                {
                    letter = column.Element("letter").Value,
                    width = column.Element("width").Value,
                };
                ReadFile.column.Add(newColumn);
            }
            foreach (XElement location in new List<XElement>(inputFile.Elements("location")))
            {
                LocationBase newLocation;
                // The dataType/type text picks the concrete location class, so every location must
                // have a dataType element with a type child.
                switch (location.Element("dataType").Element("type").Value)
                {
                    // The type Null becomes a ByteLocation whose type says Null, and its value
                    // stays null.
                    case "Null":
                        newLocation = new ByteLocation() { dataType = new dataType() { type = "Null" } };
                        break;
                    case "Byte":
                        newLocation = new ByteLocation() { dataType = new dataType() { type = "Byte" } };
                        // A value that fails to parse, such as 300 for a byte or non-numeric text,
                        // is ignored, and the value stays null from the constructor.
                        if (location.Element("value") != null)
                        {
                            try
                            {
                                newLocation.SetValue(byte.Parse(location.Element("value").Value));
                            }
                            catch { }
                        }
                        break;
                    case "Word":
                        newLocation = new WordLocation() { dataType = new dataType() { type = "Word" } };
                        if (location.Element("value") != null)
                        {
                            try
                            {
                                newLocation.SetValue(ushort.Parse(location.Element("value").Value));
                            }
                            catch { }
                        }
                        break;
                    case "DWord":
                        newLocation = new DWordLocation() { dataType = new dataType() { type = "DWord" } };
                        if (location.Element("value") != null)
                        {
                            try 
                            { 
                                newLocation.SetValue(uint.Parse(location.Element("value").Value));
                            }
                            catch { }
                        }
                        break;
                    default:
                        // Any other type name, such as Float, aborts the whole read with
                        // InvalidDataException.
                        throw new InvalidDataException();
                }

                if (location.Element("label") != null)
                {
                    newLocation.label = location.Element("label").Value;
                }
                if (location.Element("labelCell") != null)
                {
                    newLocation.labelCell = location.Element("labelCell").Value;
                }
                if (location.Element("dataCell") != null)
                {
                    newLocation.dataCell = location.Element("dataCell").Value;
                }
                if (location.Element("access") != null)
                {
                    newLocation.access = location.Element("access").Value;
                }
                if (location.Element("comment") != null)
                {
                    newLocation.comment = location.Element("comment").Value;
                }


                // Addresses are parsed as decimal uint; a missing element leaves 0, and bad text
                // throws FormatException.
                if (location.Element("startAddress") != null)
                {
                    newLocation.startAddress = uint.Parse(location.Element("startAddress").Value);
                }
                if (location.Element("endAddress") != null)
                {
                    newLocation.endAddress = uint.Parse(location.Element("endAddress").Value);
                }


                // The constraint element itself is required; without a type child, the Null
                // constraint set by the constructor stays in place.
                if (location.Element("constraint").Element("type") != null)
                {
                    newLocation.constraint = new constraint { type = location.Element("constraint").Element("type").Value };
                    if (newLocation.constraint.type == "Range")
                    {
                        // Range needs both bounds as decimal ints, e.g. 0 and 255; Discrete
                        // collects every allowedValue child in order.
                        newLocation.constraint.minimumValue = int.Parse(location.Element("constraint").Element("minimumValue").Value);
                        newLocation.constraint.maximumValue = int.Parse(location.Element("constraint").Element("maximumValue").Value);
                    }
                    if (newLocation.constraint.type == "Discrete")
                    {
                        newLocation.constraint.allowedValue = new List<int>();
                        foreach (XElement allowedValue in new List<XElement>(location.Element("constraint").Elements("allowedValue")))
                        {
                            newLocation.constraint.allowedValue.Add(int.Parse(allowedValue.Value));
                        }
                    }
                }
                // Locations keep their file order, which ecu.Equals relies on when it compares
                // them by index.
                ReadFile.location.Add(newLocation);
            }
        }
    }
}
