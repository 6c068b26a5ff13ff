/*
 * Writes any XmlSerializer-compatible object to a file as indented XML and reads it back as the
 * given type.
 */
using System.Xml;
using System.Xml.Serialization;

namespace com.galnoria.iqtools.Utils;

public static class GenericXmlSerialization
{
    public static void SerializeToFileFormatted<T>(T item, string filePath)
    {
        XmlSerializer xml = new XmlSerializer(typeof(T));

        // Each attribute goes on its own line, and CloseOutput closes the file stream together
        // with the writer.
        XmlWriterSettings settings = new XmlWriterSettings
        {
            Indent = true,
            NewLineChars = Environment.NewLine,
            NewLineOnAttributes = true,
            NewLineHandling = NewLineHandling.Replace,
            CloseOutput = true
        };

        using XmlWriter writer = XmlWriter.Create(filePath, settings);
        xml.Serialize(writer, item);
        writer.Close();
    }


    public static T DeserializeFromFile<T>(string filePath)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(T));

        using Stream reader = new FileStream(filePath, FileMode.Open);
        // Deserialize returns object, so the cast fails if the stored content does not produce a
        // T.
        return (T)serializer.Deserialize(reader);
    }
}
