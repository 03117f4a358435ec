using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Bson;


namespace FidoManager.Uaf.Client
{
    /// <summary>
    /// This converter was created to allow both String and List<String> on vendorID
    /// </summary>
    class StringToListConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A JSON array becomes a List&lt;string&gt; of each element's text, with null elements
        /// kept as null. A JSON string gives a list of that one string, a JSON null gives null. Any
        /// other token with a non-null value throws InvalidOperationException.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType,
                                        object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.StartArray) // array opening token   
            {
                var elements = new List<string>();
                // Steps past StartArray so the loop sees the first element or EndArray.
                reader.Read();

                while (reader.TokenType != JsonToken.EndArray)
                {  // array closing token   
                    elements.Add(reader.Value?.ToString());
                    reader.Read();
                }
                return elements;
            }

            if (reader.TokenType == JsonToken.String)
            {
                return new List<string> { (string)reader.Value };
            }

            if (reader.Value == null)
            {
                return reader.Value;
            }

            throw new InvalidOperationException();
        }

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
            // Default serialisation, so a list is written back as a JSON array.
            serializer.Serialize(writer, value);
        }

    }
}
