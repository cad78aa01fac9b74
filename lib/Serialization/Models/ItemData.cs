using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sitecore.ZalneVio.Serialization.Models
{
    public interface IItemMetadata
    {
        Guid Id { get; }

        Guid ParentId { get; }

        Guid TemplateId { get; }

        ItemPath Path { get; }

        string DataSignature { get; }
    }

    public interface IItemData : IItemMetadata
    {
        new string DataSignature { get; set; }

        string Name { get; }

        Guid BranchId { get; }

        IEnumerable<IItemFieldValue> SharedFields { get; }

        /// <summary>
        /// Unversioned field values, one entry per language.
        /// </summary>
        IEnumerable<IItemLanguage> UnversionedFields { get; }

        IEnumerable<IItemVersion> Versions { get; }
    }

    public interface IItemFieldValue
    {
        Guid FieldId { get; }

        string NameHint { get; }

        string Value { get; }

        Guid? BlobId { get; }
    }

    public interface IItemLanguage
    {
        string Language { get; }

        IEnumerable<IItemFieldValue> Fields { get; }
    }

    public interface IItemVersion : IItemLanguage
    {
        int VersionNumber { get; }
    }

    /// <summary>
    /// Scope of a subtree below its root path.
    /// </summary>
    public enum TreeScope
    {
        /// <summary>The root item only.</summary>
        SingleItem,
        /// <summary>The root and its children.</summary>
        ItemAndChildren,
        /// <summary>The root and all below it.</summary>
        ItemAndDescendants,
        /// <summary>All below the root, without the root itself.</summary>
        ChildrenOnly,
    }

    /// <summary>
    /// Scope of a rule below the rule's path.
    /// </summary>
    public enum TreeRuleScope
    {
        Ignored,
        SingleItem,
        ItemAndChildren,
        ItemAndDescendants,
    }

    public enum HistoryActions
    {
        Add,
        Update,
        Rename,
        Move,
        Delete,
    }

    /// <summary>
    /// One change recorded by the server's item history.
    /// </summary>
    public class HistoryEntry
    {
        public Guid Id { get; set; }

        public string Path { get; set; }

        public string OldPath { get; set; }

        public string Database { get; set; }

        public HistoryActions ChangeType { get; set; }
    }

    /// <summary>
    /// Deserializes an interface-typed member as the given implementation.
    /// </summary>
    public class JsonInterfaceConverter<TInterface, TImplementation> : JsonConverter
        where TImplementation : TInterface, new()
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => objectType == typeof(TInterface);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return serializer.Deserialize<TImplementation>(reader);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
