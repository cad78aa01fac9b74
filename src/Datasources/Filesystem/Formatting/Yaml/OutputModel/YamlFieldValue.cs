/*
 * Moves one field value between the item model and YAML: LoadFrom copies an IItemFieldValue in,
 * WriteYamlAsync emits it as one list entry, and ReadYamlAsync parses that entry back. Keys go in
 * the fixed order ID, Hint, optional BLOB, Value, and the reader requires that order.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml.OutputModel
{
    /// <summary>
    /// One field value, written as a list item (ID, Hint, optional BLOB, Value) and sorted by ID.
    /// </summary>
    internal class YamlFieldValue : IComparable<YamlFieldValue>, IItemFieldValue
    {
        public Guid Id { get; set; }

        public string NameHint { get; set; }

        public string Value { get; set; }

        public Guid? BlobId { get; set; }

        public Guid FieldId => Id;

        /// <summary>
        /// Orders by the Guid comparison of the field ID alone, so a sorted field list does not
        /// depend on names or values.
        /// </summary>
        public int CompareTo(YamlFieldValue other) => Id.CompareTo(other.Id);

        public void LoadFrom(IItemFieldValue field)
        {
            Id = field.FieldId;
            NameHint = field.NameHint;
            Value = field.Value;
            BlobId = field.BlobId;
        }

        public async Task WriteYamlAsync(YamlWriter writer)
        {
            await writer.WriteBeginListItemAsync("ID", Id.ToString("D", CultureInfo.InvariantCulture)).ConfigureAwait(false);
            await writer.WriteMapAsync("Hint", NameHint ?? string.Empty).ConfigureAwait(false);
            if (BlobId.HasValue)
            {
                await writer.WriteMapAsync("BLOB", BlobId.Value.ToString("D", CultureInfo.InvariantCulture)).ConfigureAwait(false);
            }

            await writer.WriteMapAsync("Value", Value ?? string.Empty).ConfigureAwait(false);
        }

        /// <summary>
        /// False when the next line is not a field, which ends the field list.
        /// </summary>
        public async Task<bool> ReadYamlAsync(YamlReader reader)
        {
            // A missing ID leaves the line unread for the caller, which takes false as the end of
            // the field list.
            var (hasId, id) = await reader.ReadOptionalMapAsync("ID").ConfigureAwait(false);
            if (!hasId)
            {
                return false;
            }

            Id = Guid.TryParse(id, out var fieldId) ? fieldId : throw new InvalidOperationException($"Field ID '{id}' is not a valid ID.");
            NameHint = (await reader.ReadOptionalMapAsync("Hint").ConfigureAwait(false)).Value;
            var (hasBlob, blob) = await reader.ReadOptionalMapAsync("BLOB").ConfigureAwait(false);
            // An unparseable BLOB ID throws FormatException here rather than
            // InvalidOperationException; the item formatter catches and wraps both.
            BlobId = hasBlob ? Guid.Parse(blob) : null;
            // Value is required; a bare 'Value:' line reads as null and becomes an empty string,
            // matching the writer's null-to-empty rule.
            Value = await reader.ReadExpectedMapAsync("Value").ConfigureAwait(false) ?? string.Empty;
            return true;
        }
    }
}
