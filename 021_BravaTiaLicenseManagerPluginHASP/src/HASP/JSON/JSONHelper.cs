/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, which is built from the
 * object's runtime type.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON
{
    public class JSONHelper
    {
        public static string Serialize<T>(T obj)
        {
            // A null obj throws here, and a derived instance is written as its own runtime type.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T Deserialise<T>(string json)
        {
            // This instance only supplies the type and is replaced by ReadObject's result; T needs
            // a public parameterless constructor.
            T obj = System.Activator.CreateInstance<T>();
            using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
                obj = (T)serializer.ReadObject(ms);
                return obj;
            }
        }
    }
}
