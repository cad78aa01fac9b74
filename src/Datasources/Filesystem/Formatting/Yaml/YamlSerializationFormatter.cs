/*
 * Turns item files into item data and back in YAML. Reading skips to the first '---', lets
 * YamlItem parse the rest through YamlReader with the optional field filter, and wraps the result
 * in a read-only view that also carries the file ID and write time. Writing copies the item into a
 * YamlItem and writes one document through YamlWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml.OutputModel;
using Sitecore.ZalneVio.Serialization.Client.Filtering;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml
{
    /// <summary>
    /// Serialized items as YAML files (.yml), one item a file.
    /// </summary>
    public class YamlSerializationFormatter : ISerializationFormatter
    {
        private readonly IFieldFilter _fieldFilter;

        /// <param name="fieldFilter">fields left out when reading; null keeps every field</param>
        public YamlSerializationFormatter(IFieldFilter fieldFilter = null)
        {
            _fieldFilter = fieldFilter;
        }

        public string Extension => ".yml";

        /// <summary>
        /// A file that cannot be read throws YamlFormatException, which names the file and holds the
        /// reader's detail as its inner exception.
        /// </summary>
        public async Task<IFilesystemItemData> ReadSerializedItem(Stream dataStream, string serializedItemId, long position, CancellationToken cancellationToken = default)
        {
            var item = new YamlItem();
            try
            {
                // The reader leaves dataStream open; the caller owns and disposes it.
                using var reader = new YamlReader(dataStream, 4096);
                if (!await reader.AdvanceToNextYamlDocumentAsync().ConfigureAwait(false))
                {
                    throw new InvalidOperationException("The file holds no YAML document ('---').");
                }

                await item.ReadYamlAsync(reader, _fieldFilter).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException || ex is InvalidDataException || ex is OverflowException)
            {
                // Parse errors of the listed types are rewrapped with the item's ID; any other
                // exception, such as an I/O failure, passes through unwrapped.
                throw new YamlFormatException($"{serializedItemId} is not a valid serialized item: {ex.Message}", ex);
            }

            // position is stored as LastModified; it is not read from the stream.
            return new YamlFilesystemItemData(item, serializedItemId, position);
        }

        public async Task WriteSerializedItem(IItemData itemData, Stream outputStream, CancellationToken cancellationToken = default)
        {
            var item = new YamlItem();
            item.LoadFrom(itemData.ThrowIfNull(nameof(itemData)));
            // Disposing the writer at the end of the method flushes its buffer into outputStream
            // and leaves the stream open.
            using var writer = new YamlWriter(outputStream, 4096);
            await writer.WriteBeginNewDocumentAsync().ConfigureAwait(false);
            await item.WriteYamlAsync(writer).ConfigureAwait(false);
        }

        /// <summary>
        /// An item read from a file.
        /// </summary>
        private class YamlFilesystemItemData : IFilesystemItemData
        {
            private readonly YamlItem _item;

            public YamlFilesystemItemData(YamlItem item, string physicalPath, long lastModified)
            {
                _item = item;
                PhysicalPath = physicalPath;
                LastModified = lastModified;
            }

            public Guid Id => _item.Id;

            public Guid ParentId => _item.ParentId;

            public Guid TemplateId => _item.TemplateId;

            public ItemPath Path => _item.Path;

            /// <summary>
            /// Not filled from the file; it stays null until a caller sets it.
            /// </summary>
            public string DataSignature { get; set; }

            public string Name => _item.Path.ItemName;

            public Guid BranchId => _item.BranchId;

            public string Db => _item.Db;

            public string PhysicalPath { get; }

            public long LastModified { get; }

            public IEnumerable<IItemFieldValue> SharedFields => _item.SharedFields;

            /// <summary>
            /// Languages with no unversioned fields are left out; the rest become a FieldList with
            /// version number 0. The query is lazy, so each enumeration builds new FieldList
            /// objects over the item's own field collections.
            /// </summary>
            public IEnumerable<IItemLanguage> UnversionedFields => _item.Languages
                .Where(language => language.UnversionedFields.Count > 0)
                .Select(language => new FieldList(language.Language, 0, language.UnversionedFields));

            /// <summary>
            /// Flattens every language's versions into one sequence, each tagged with its language
            /// and version number.
            /// </summary>
            public IEnumerable<IItemVersion> Versions => _item.Languages
                .SelectMany(language => language.Versions.Select(version => new FieldList(language.Language, version.VersionNumber, version.Fields)));
        }

        /// <summary>
        /// One class serves both as a version and as a language's unversioned field set, since an
        /// IItemVersion is also accepted where IItemLanguage is expected.
        /// </summary>
        private class FieldList : IItemVersion
        {
            public FieldList(string language, int versionNumber, IEnumerable<IItemFieldValue> fields)
            {
                Language = language;
                VersionNumber = versionNumber;
                Fields = fields;
            }

            public string Language { get; }

            public int VersionNumber { get; }

            public IEnumerable<IItemFieldValue> Fields { get; }
        }
    }
}
