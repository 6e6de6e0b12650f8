/*
 * Converts objects to and from JSON text with DataContractJsonSerializer. Any serialization
 * failure is logged and turned into a null result. Also defines the data contract for the error
 * report that OAuthBrokerDelegateBase builds and returns as JSON.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Collections.Generic;

namespace DrareNo.Base
{
    public static class JsonHelper
    {
        /// <summary>
        /// Serializes by the static type T, not the runtime type, into a memory stream, then
        /// decodes the bytes as UTF-8.
        /// </summary>
        public static string ToJson<T>(this T obj) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var memoryStream = new MemoryStream())
            {
                try
                {
                    serializer.WriteObject(memoryStream, obj);
                    return Encoding.UTF8.GetString(memoryStream.ToArray());
                }
                catch (Exception e)
                {
                    Logger.TraceException(e);
                    return null;
                }
            }
        }

        /// <summary>
        /// Writes the string into a memory stream, flushes, and rewinds to position 0, because
        /// ReadObject starts reading at the current position. A null or empty string leaves the
        /// stream empty, so ReadObject throws and the method returns null. A result that is not a T
        /// also yields null through the as cast.
        /// </summary>
        public static T FromJson<T>(string json) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var memoryStream = new MemoryStream())
            {
                try
                {
                    using (var streamWriter = new StreamWriter(memoryStream))
                    {
                        streamWriter.Write(json);
                        streamWriter.Flush();
                        memoryStream.Position = 0;
                        return serializer.ReadObject(memoryStream) as T;
                    }
                }
                catch (Exception e)
                {
                    Logger.TraceException(e);
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// EmitDefaultValue = false leaves null members out of the JSON, so an error without a message
    /// serializes with no message key.
    /// </summary>
    [DataContract]
    public class JsonErrorMessage
    {
        [DataMember(Name = "level", EmitDefaultValue = false)]
        public string Level { get; set; }

        [DataMember(Name = "code", EmitDefaultValue = false)]
        public string Code { get; set; }

        [DataMember(Name = "title", EmitDefaultValue = false)]
        public string Title { get; set; }

        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }

        [DataMember(Name = "details", EmitDefaultValue = false)]
        public List<ErrorDetail> Details { get; set; }

        [DataContract]
        public class ErrorDetail
        {
            [DataMember(Name = "key", EmitDefaultValue = false)]
            public string Key { get; set; }

            [DataMember(Name = "value", EmitDefaultValue = false)]
            public string Value { get; set; }
        }
    }

}
