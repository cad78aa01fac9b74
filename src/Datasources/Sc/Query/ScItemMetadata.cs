/*
 * Settable holder for an item's ids, path and signature plus a has-children flag, without any
 * field values. It implements IItemMetadata with plain auto-properties.
 */
using System;
using System.Diagnostics;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Query
{
    [DebuggerDisplay("{Path} ({Id}) Metadata")]
    internal class ScItemMetadata : IItemMetadata
    {
        public bool HasChildren { get; set; }
        public Guid Id { get; set; }
        public Guid ParentId { get; set; }
        public Guid TemplateId { get; set; }
        public ItemPath Path { get; set; }
        public string DataSignature { get; set; }
    }
}
