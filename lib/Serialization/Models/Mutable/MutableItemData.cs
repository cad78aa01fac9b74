using System;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Models.Mutable
{
    /// <summary>
    /// An item held in memory, with its children. A child's path and parent ID follow its parent,
    /// so renaming or moving an item carries its descendants along.
    /// </summary>
    public class MutableItemData : IItemData
    {
        private readonly List<MutableItemData> _children = new List<MutableItemData>();
        private ItemPath _path;
        private Guid _parentId;

        public MutableItemData(Guid id, ItemPath path, Guid parentId, Guid templateId)
        {
            Id = id;
            _path = path.ThrowIfNull(nameof(path));
            Name = path.ItemName;
            _parentId = parentId;
            TemplateId = templateId;
        }

        public Guid Id { get; }

        public MutableItemData Parent { get; private set; }

        public Guid ParentId => Parent?.Id ?? _parentId;

        public Guid TemplateId { get; set; }

        public string Name { get; set; }

        public ItemPath Path => (Parent?.Path ?? _path.CreateParentPath()).Concatenate(Name);

        public Guid BranchId { get; set; }

        public List<IItemFieldValue> SharedFields { get; } = new List<IItemFieldValue>();

        public List<IItemLanguage> UnversionedFields { get; } = new List<IItemLanguage>();

        public List<IItemVersion> Versions { get; } = new List<IItemVersion>();

        public IReadOnlyList<MutableItemData> Children => _children;

        /// <summary>
        /// Always the signature of the current data, so a change made after a sync is seen; a value
        /// set from outside is not kept.
        /// </summary>
        public string DataSignature
        {
            get => ItemSignatureGenerator.CreateSignature(ItemSignatureGenerator.CreateDataSignatureBase(this, false));
            set { }
        }

        IEnumerable<IItemFieldValue> IItemData.SharedFields => SharedFields;

        IEnumerable<IItemLanguage> IItemData.UnversionedFields => UnversionedFields;

        IEnumerable<IItemVersion> IItemData.Versions => Versions;

        /// <summary>
        /// Makes the item a child of this one, taking it from its former parent.
        /// </summary>
        public MutableItemData AddChild(MutableItemData child)
        {
            child.ThrowIfNull(nameof(child)).Parent?._children.Remove(child);
            child.Parent = this;
            _children.Add(child);
            return child;
        }

        public bool RemoveChild(MutableItemData child) => _children.Remove(child);
    }

    public class MutableItemFieldValue : IItemFieldValue
    {
        public Guid FieldId { get; set; }

        public string NameHint { get; set; }

        public string Value { get; set; }

        public Guid? BlobId { get; set; }
    }

    public class MutableItemVersion : IItemVersion
    {
        public string Language { get; set; }

        public int VersionNumber { get; set; }

        public List<IItemFieldValue> Fields { get; } = new List<IItemFieldValue>();

        IEnumerable<IItemFieldValue> IItemLanguage.Fields => Fields;
    }
}
