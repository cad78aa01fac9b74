/*
 * Settable holder for one field value. SitecoreApiClient's JSON settings create this class
 * wherever an IItemFieldValue is read, and BlobId stays null unless set.
 */
using System;
using System.Diagnostics;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Query
{
    [DebuggerDisplay("{NameHint} ({FieldId})")]
    internal class ScItemFieldValue : IItemFieldValue
    {
        public Guid FieldId { get; set; }
        public string NameHint { get; set; }
        public string Value { get; set; }
        public Guid? BlobId { get; set; }
    }
}
