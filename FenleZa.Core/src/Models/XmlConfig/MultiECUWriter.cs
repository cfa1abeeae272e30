/*
 * Turns a list of ECU entries into a single truck XML file. Each entry holds a module number, a
 * hardware ID, a source address and an attached loaded ecu object. WriteFile copies the source
 * address into CAN_address, takes swid, column, password and location from the attached object,
 * and builds the hwid string. It then serializes the result as UTF-8 with no namespace
 * declarations.
 */
using FenleZa.Core.Models.XML;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace FenleZa.Core.Models.XmlConfig
{
    public class MultiECUWriter
    {
        public ObservableCollection<EcuPath> EcuList { get; set; }
        public bool WriteFile(string xmlFilePath)
        {
            // The whole list is built before the null-path check; an entry with no ecu loaded
            // gives false and no file.
            truck MultiEcuList = new truck();
            MultiEcuList.ECUs = new ObservableCollection<multiEcu>();

            foreach(EcuPath ecu in EcuList)
            {
                if (ecu.ecuRef == null)
                    return false;
                // The hwid joins the module number and hardware ID, each preceded by a space; for
                // example, moduleNum "3" and hwid "A1" give " 3 A1".
                MultiEcuList.ECUs.Add(new multiEcu
                {
                    CAN_address = ecu.sourceAddress,
                    hwid = " " + ecu.moduleNum + " " + ecu.hwid,
                    swid = ecu.ecuRef.swid,
                    column = ecu.ecuRef.column,
                    password = ecu.ecuRef.password,
                    location = ecu.ecuRef.location
                });
            }

            if (xmlFilePath == null)
                return false;

            XmlSerializer ser = new XmlSerializer(typeof(truck));
            XmlSerializerNamespaces emptyNses = new XmlSerializerNamespaces();
            emptyNses.Add("", "");
            using (StreamWriter xmlStream = new StreamWriter(xmlFilePath, false, Encoding.GetEncoding("UTF-8")))
            {
                ser.Serialize(xmlStream, MultiEcuList, emptyNses);
            }

            return true;
        }
    }

    public class EcuPath
    {
        public string moduleNum { get; set; }
        public string hwid { get; set; }
        public string sourceAddress { get; set; }
        public string path { get; set; }
        public ecu ecuRef { get; set; }
        public string XmlLoaded
        {
            // This status text follows ecuRef, so WriteFile returns false whenever the list
            // contains an entry showing Not Loaded.
            get { return (ecuRef == null) ? "Not Loaded" : "Loaded"; }
        }
    }

}
