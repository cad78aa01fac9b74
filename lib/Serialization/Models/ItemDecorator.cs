/*
 * Passes every member of the wrapped item through unchanged, so a subclass overrides only what it
 * alters. The wrapped item is required and fixed at construction. Setting DataSignature writes
 * through to it, and the wrapped item decides whether the value is kept.
 */
using System;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Models
{
    /// <summary>
    /// Wraps an item and hands every member on to it; derived classes override what they change.
    /// </summary>
    public abstract class ItemDecorator : IItemData
    {
        protected ItemDecorator(IItemData innerItem)
        {
            InnerItem = innerItem.ThrowIfNull(nameof(innerItem));
        }

        protected IItemData InnerItem { get; }

        public virtual Guid Id => InnerItem.Id;

        public virtual Guid ParentId => InnerItem.ParentId;

        public virtual Guid TemplateId => InnerItem.TemplateId;

        public virtual ItemPath Path => InnerItem.Path;

        public virtual string DataSignature
        {
            get => InnerItem.DataSignature;
            // When the inner item is a MutableItemData, the value is dropped, because its setter
            // does nothing and its getter recomputes the signature from the data.
            set => InnerItem.DataSignature = value;
        }

        public virtual string Name => InnerItem.Name;

        public virtual Guid BranchId => InnerItem.BranchId;

        public virtual IEnumerable<IItemFieldValue> SharedFields => InnerItem.SharedFields;

        public virtual IEnumerable<IItemLanguage> UnversionedFields => InnerItem.UnversionedFields;

        public virtual IEnumerable<IItemVersion> Versions => InnerItem.Versions;
    }
}
