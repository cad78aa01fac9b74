/*
 * Mutable field value that either copies the four properties of another field value or starts from
 * just a field ID and value.
 */
using Sitecore.ZalneVio.Serialization.Models;
using System;

namespace Sitecore.ZalneVio.Serialization.Client.Filtering
{
    public class ProxyFieldValue : IItemFieldValue
    {
        public ProxyFieldValue(IItemFieldValue fieldToProxy)
        {
            Value = fieldToProxy.Value;
            FieldId = fieldToProxy.FieldId;
            NameHint = fieldToProxy.NameHint;
            BlobId = fieldToProxy.BlobId;
        }

        /// <summary>
        /// With this constructor NameHint and BlobId keep their defaults, which are null.
        /// </summary>
        public ProxyFieldValue(Guid fieldId, string value)
        {
            this.FieldId = fieldId;
            this.Value = value;
        }

        public virtual Guid FieldId { get; set; }
        public virtual string NameHint { get; set; }
        public virtual string Value { get; set; }
        public virtual Guid? BlobId { get; set; }
    }
}
