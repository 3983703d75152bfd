using System;
using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    /// <summary>
    /// Reads an object of the types a subclass takes (CanConvert), and skips an array found where such an object
    /// is expected (the service sends [] for an empty object), leaving the value unset.
    /// </summary>
    public abstract class IgnoreUnexpectedArraysConverterBase : JsonConverter
    {
        public override bool CanWrite { get { return false; } }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            if (reader.TokenType == JsonToken.StartArray)
            {
                reader.Skip();
                return existingValue;
            }
            object value = existingValue ?? serializer.ContractResolver.ResolveContract(objectType).DefaultCreator();
            serializer.Populate(reader, value);
            return value;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
