/*
 * Serializes any object to XML on disk, either as plain UTF-8 text or as one encrypted string
 * using the dealer key and IV from Globals.
 */
using FenleZa.Core.Models.XML;
using FenleZa.Core.ViewModels;
using Globals = FenleZa.Core.ViewModels.Globals;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace FenleZa.Core.Models
{
    public static class MPTXMLWriter
    {
        public static bool WriteFile<T>(T FileToWrite, string xmlFilePath)
        {
            if (xmlFilePath == null)
            {
                return false;
            }

            XmlSerializer serializer = new XmlSerializer(typeof(T));

            var xmlns = new XmlSerializerNamespaces();
            // Mapping an empty prefix to an empty namespace stops the serializer from adding the
            // default xsi and xsd declarations.
            xmlns.Add("", "");

            // Passing false overwrites any existing file instead of appending to it.
            using (StreamWriter output = new StreamWriter(xmlFilePath, false, Encoding.GetEncoding("UTF-8")))
            {
                // Serialize the object, and close the TextWriter.                
                serializer.Serialize(output, FileToWrite, xmlns);
            }
            return true;
        }

        public static bool WriteFileEncrypted<T>(T FileToWrite, string xmlFilePath)
        {
            if (xmlFilePath == null)
            {
                return false;
            }


            XmlSerializer serializer = new XmlSerializer(typeof(T));

            string xml = "";
            using (var stream = new StringWriter())
            {
                // The StringWriter keeps the whole document in memory so it can be encrypted as
                // one string. ReadEncryptedOutputFile decrypts it with the same key and IV.
                serializer.Serialize(stream, FileToWrite);
                xml = stream.ToString();
            }           
            File.WriteAllText(xmlFilePath, crypto.Security.Encrypt(xml, Globals.DealerEncryptionKey.Key, Globals.DealerEncryptionKey.IV));
            return true;
        }


    }
}
