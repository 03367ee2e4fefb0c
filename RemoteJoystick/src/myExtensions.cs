/*
 * Converts objects to and from XML text with an XmlSerializer made for the object's runtime type
 * or for T.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace RemoteJoystick
{
    public static class myExtensions
    {
        public static string SerializeObject(this object value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Null when the text does not parse.
        /// </summary>
        public static T DeserializeObject<T>(string text) where T : class
        {
            try
            {
                // XmlSerializer reports a malformed document as InvalidOperationException, the
                // only type caught; null text throws from StringReader and is not caught.
                using (var reader = new StringReader(text))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
