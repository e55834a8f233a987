/*
 * Converts objects to and from JSON with DataContractJsonSerializer, using the simple dictionary
 * format so that dictionaries map to JSON objects keyed by their entries.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.Execute.Tools
{
    public static class JSONHelper
    {
        private static DataContractJsonSerializerSettings _settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
        public static string Serialize<T>(T obj)
        {
            // The runtime type of obj is used, so a null obj throws and a derived object is
            // written with its own members.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType(), _settings);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                serializer.WriteObject(memoryStream, obj);
                // The serializer writes UTF-8, so the bytes are decoded as UTF-8.
                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
        }

        public static T Deserialise<T>(string json)
        {
            try
            {
                // A default instance is created only to get the type, so T needs a public
                // parameterless constructor; parse errors are logged with the raw JSON and
                // rethrown.
                T instance = Activator.CreateInstance<T>();
                // The string is encoded as UTF-16 bytes, which the serializer's JSON reader
                // detects.
                using (MemoryStream memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(instance.GetType(), _settings);
                    instance = (T)serializer.ReadObject(memoryStream);
                    return instance;
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error($"Error converting json string: {json}", ex);
                throw;
            }
        }
    }
}
