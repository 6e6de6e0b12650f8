using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace OAuth
{
    /// <summary>
    /// This class helps us to serialize/deserialize json-file.
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// Serializes an object into json file.
        /// </summary>
        /// <param name="obj">The object to serialize.</param>
        /// <returns>Created json string.</returns>
        public static string ToJson<T>(this T obj) where T : class
        {
            // Returns null instead of throwing when serialisation fails.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream memoryStream = new MemoryStream())
            {
                try
                {
                    serializer.WriteObject(memoryStream, obj);
                    return Encoding.UTF8.GetString(memoryStream.ToArray());
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Deserializes an object from a json string.
        /// </summary>
        /// <param name="json">The json string.</param>
        /// <returns>The deserialized object.</returns>
        public static T FromJson<T>(string json) where T : class
        {
            // The JSON is written as UTF-8, and any parse failure or type mismatch gives null.
            DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(T));
            MemoryStream memoryStream = new MemoryStream();
            StreamWriter writer = new StreamWriter(memoryStream);
            writer.Write(json);
            writer.Flush();
            memoryStream.Position = 0;
            try
            {
                return s.ReadObject(memoryStream) as T;
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }
}
