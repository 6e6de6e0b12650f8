/*
 * Models an error as JSON: a top-level "code" plus a nested "details" object with code, statusCode
 * and message. Any member left null is omitted when serialized.
 */
using System.Runtime.Serialization;

namespace OAuth
{
    [DataContract]
    public class JsonError
    {
        [DataContract]
        public class JsonErrorDetails
        {
            [DataMember(EmitDefaultValue = false, Name = "code")]
            public string Code { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "statusCode")]
            public string StatusCode { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "message")]
            public string Message { get; set; }
        }

        [DataMember(EmitDefaultValue = false, Name = "code")]
        public string Code { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "details")]
        public JsonErrorDetails Details { get; set; }

        public JsonError()
        {
            // Details starts non-null so callers can assign its fields directly, without a null
            // check.
            Details = new JsonErrorDetails();
        }
    }
}
