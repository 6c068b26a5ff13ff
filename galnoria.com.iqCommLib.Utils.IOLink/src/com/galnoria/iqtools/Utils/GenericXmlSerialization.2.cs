/*
 * Writes an object of any XmlSerializer-compatible type to an indented XML file and reads one
 * back, creating a serializer for the type on each call.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace com.galnoria.iqtools.Utils
{
    public static class GenericXmlSerialization
    {
        public static void SerializeToFileFormatted<T>(T item, string filePath)
        {
            XmlSerializer serializer = new(typeof(T));
            XmlWriterSettings settings = new()
            {
                Indent = true,
                NewLineChars = Environment.NewLine,
                NewLineOnAttributes = true,
                NewLineHandling = NewLineHandling.Replace,
                CloseOutput = true
            };

            // CloseOutput set to true makes Close also release the file stream that
            // XmlWriter.Create opened; NewLineOnAttributes puts each attribute on its own line.
            var w = XmlWriter.Create(filePath, settings);
            serializer.Serialize(w, item);
            w.Close();
        }

        public static T DeserializeFromFile<T>(string filePath)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));

            // FileMode.Open throws FileNotFoundException if the path does not exist; the using
            // block closes the stream even when deserialization throws.
            using (Stream reader = new FileStream(filePath, FileMode.Open))
            {
                // Call the Deserialize method to restore the object's state.
                return (T)serializer.Deserialize(reader)!;
            }
        }
    }
}
