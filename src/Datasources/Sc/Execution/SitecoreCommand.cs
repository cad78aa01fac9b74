/*
 * Holds one item command in the form sent to the management API: the operation, the item and
 * parent IDs copied from the source metadata, the target database and a JSON payload; only the two
 * strings are checked for blankness.
 */
using System;
using Newtonsoft.Json;
using Sitecore.ZalneVio.Serialization.Execution;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Execution
{
    internal class SitecoreCommand
    {
        public SitecoreCommand(ItemCommands command, IItemMetadata sourceItem, string itemDatabase, string serializedJsonData)
        {
            Command = command.ThrowIfNull(nameof(command));
            ItemId = sourceItem.Id;
            ParentId = sourceItem.ParentId;
            Data = serializedJsonData.ThrowIfNullOrWhiteSpace(nameof(serializedJsonData));
            Database = itemDatabase.ThrowIfNullOrWhiteSpace(nameof(itemDatabase));
        }

        /// <summary>
        /// Newtonsoft serializes these two as itemID and parentID instead of the property names.
        /// </summary>
        [JsonProperty("itemID")]
        public Guid ItemId { get; }

        [JsonProperty("parentID")]
        public Guid ParentId { get; }

        public ItemCommands Command { get; }

        public string Database { get; }

        public string Data { get; }
    }
}
