using System;
using Newtonsoft.Json;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Configuration.Models
{
    /// <summary>
    /// Writes an item path as its path string and reads it back.
    /// </summary>
    public class JsonItemPathConverter : JsonConverter<ItemPath>
    {
        public override ItemPath ReadJson(JsonReader reader, Type objectType, ItemPath existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            return reader.TokenType == JsonToken.Null ? null : ItemPath.FromPathString((string)reader.Value);
        }

        public override void WriteJson(JsonWriter writer, ItemPath value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToPathString());
        }
    }

    /// <summary>
    /// Reads a rule path: one with a '*' becomes a wildcard match, any other an item path.
    /// </summary>
    public class JsonItemPathMatchConverter : JsonConverter<IItemPathMatch>
    {
        public override IItemPathMatch ReadJson(JsonReader reader, Type objectType, IItemPathMatch existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var path = (string)reader.Value;
            return path.Contains('*') ? new ItemPathMatch(path) : ItemPath.FromPathString(path);
        }

        public override void WriteJson(JsonWriter writer, IItemPathMatch value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToPathString());
        }
    }
}
