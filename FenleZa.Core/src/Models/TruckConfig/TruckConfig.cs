/*
 * Loads and saves a truck's list of ECU entries, each holding a controller, source address,
 * filename and comment as strings, either as CSV through CsvHelper or as XML through
 * XmlSerializer. The four static methods share no state: each one creates its own reader, writer
 * or serializer and returns either a new TruckConfig or a success flag. The writers return false
 * only when the path is null, and any other failure surfaces as an exception.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using CsvHelper;

namespace FenleZa.Core.Models.TruckConfig
{
    public class ecu
    {
        [XmlElement]
        public string controller { get; set; }
        [XmlElement]
        public string sourceAddress { get; set; }
        [XmlElement]
        public string filename { get; set; }
        [XmlElement]
        public string comment { get; set; }
    }

    [Serializable()]
    [XmlRoot("truckConfig")]
    public class TruckConfig
    {
        /// <summary>
        /// Each ecu is written as a repeated &lt;ecu&gt; element directly under the root, with no
        /// wrapping list element.
        /// </summary>
        [XmlElement("ecu")]
        public ObservableCollection<ecu> ecus { get; set; }

        public static TruckConfig ReadCSV(string CSVFile)
        {
            TruckConfig TruckConfigToRead = new TruckConfig();
            using (StreamReader rd = new StreamReader(CSVFile))
            {
                // Invariant culture keeps the parsing independent of the machine's locale.
                using (CsvReader csv = new CsvReader(rd, CultureInfo.InvariantCulture, false))
                {
                    // GetRecords is lazy, so the records are copied into the collection here while
                    // the reader is still open; by default CsvHelper expects a header row whose
                    // names match the ecu properties.
                    TruckConfigToRead.ecus = new ObservableCollection<ecu>(csv.GetRecords<ecu>());
                }
            }
            return TruckConfigToRead;
        }

        public static bool WriteCSV(TruckConfig TruckConfigToWrite, string csvFilePath)
        {
            if (csvFilePath == null)
                return false;

            using (StreamWriter writer = new StreamWriter(csvFilePath))
            {
                using (CsvWriter csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false))
                {
                    csv.WriteRecords(TruckConfigToWrite.ecus);
                }
            }
            return true;
        }
        public static TruckConfig ReadXML(string XMLFile)
        {
            TruckConfig tc = new TruckConfig();

            XmlSerializer ser = new XmlSerializer(typeof(TruckConfig));
            using (StreamReader xmlStream = new StreamReader(XMLFile, Encoding.GetEncoding("UTF-8")))
            {
                tc = (TruckConfig)ser.Deserialize(xmlStream);
            }

            return tc;
        }
        public static bool WriteXML(TruckConfig TruckConfigToWrite, string xmlFilePath)
        {
            if (xmlFilePath == null)
                return false;

            XmlSerializer ser = new XmlSerializer(typeof(TruckConfig));
            XmlSerializerNamespaces emptyNses = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace keeps the serializer from adding its
            // default xsi and xsd declarations to the root.
            emptyNses.Add("", "");
            using (StreamWriter xmlStream = new StreamWriter(xmlFilePath, false, Encoding.GetEncoding("UTF-8")))
            {
                ser.Serialize(xmlStream, TruckConfigToWrite, emptyNses);
            }

            return true;
        }
    }
}
