/*
 * Mutable data holder for one item as read from a Sitecore database. It holds the item's ids,
 * path, name and signature, plus its field values grouped three ways: shared, unversioned per
 * language, and per version, each as an interface collection.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Sitecore.ZalneVio.Serialization.Models;
using System.Linq;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Query
{
    [DebuggerDisplay("{Name} ({Id} - from Sitecore DB)")]
    internal class ScItemData : IItemData
    {
        public Guid Id { get; set; }
        public Guid ParentId { get; set; }
        public Guid TemplateId { get; set; }
        public ItemPath Path { get; set; }
        public string DataSignature { get; set; }
        public string Name { get; set; }

        public Guid BranchId { get; set; }

        public IEnumerable<IItemFieldValue> SharedFields { get; set; }

        public IEnumerable<IItemLanguage> UnversionedFields { get; set; }

        public IEnumerable<IItemVersion> Versions { get; set; }
    }


}
