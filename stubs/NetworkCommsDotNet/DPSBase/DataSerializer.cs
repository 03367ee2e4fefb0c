// Replacement for NetworkCommsDotNet's data processing and serialisation (DPSBase): the .NET
// Framework's DataContractSerializer, which keeps the types of values held as object.
using System.IO;
using System.Runtime.Serialization;

namespace NetworkCommsDotNet.DPSBase
{
    public class DataSerializer
    {
        public byte[] SerialiseDataObject<T>(T objectToSerialise)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, objectToSerialise);
                return stream.ToArray();
            }
        }

        public T DeserialiseDataObject<T>(byte[] data)
        {
            using (var stream = new MemoryStream(data))
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
