/*
 * Reads and writes the .pkgindex entry of a zip package. Reading parses the entry into one
 * metadata record per YAML document. Writing drains a queue of written items into a newly created
 * entry. Every document holds the keys Entry, DB, ID, Parent, Template, Path and Signature in that
 * fixed order, and the reader expects that same order back. Callers queue each item as it is
 * written to the archive, then call WriteQueueToPackageIndex to put the queued records into the
 * archive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Package
{
    // Provides read and write access to an index of the package's contents.
    // This index will be read into memory for the total lifetime of the package and so take up more memory as the package grows larger.
    // The index also has a list of sync IDs, which can act as a quick way for clients to check what items they already have in common.
    // The index also has the physical paths, which could act as a speedup for clients that need to be able to reserialize items in the same paths.
    internal class PackageTreeIndex
    {
        /// <summary>
        /// Reading and writing both use this one entry name, so an index written here is found
        /// again by ReadPackageIndex.
        /// </summary>
        private const string _indexFileName = ".pkgindex";

        private readonly ILogger _logger;

        /// <summary>
        /// Holds small metadata snapshots rather than whole items until the index is written.
        /// First-in, first-out order makes the index documents appear in the order the items were
        /// queued.
        /// </summary>
        private readonly Queue<WrappedMetadata> _writtenItemQueue = new Queue<WrappedMetadata>();

        public PackageTreeIndex(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// An archive without the index entry reads as an empty list, not as an error. Otherwise
        /// the entry is read one YAML document at a time with a 4096 buffer. Cancellation is
        /// checked before each record is parsed, and a cancel throws instead of returning a partial
        /// list.
        /// </summary>
        public async System.Threading.Tasks.Task<IReadOnlyList<IPackageItemMetadata>> ReadPackageIndex(ZipArchive archive, CancellationToken cancellationToken)
        {
            var indexEntry = archive.GetEntry(_indexFileName);
            if(indexEntry == null)
            {
                _logger.LogTrace("PkgIndex: Package did not contain .pkgindex, so it is empty.");
                return Array.Empty<IPackageItemMetadata>();
            }

            using var indexStream = indexEntry.Open();
            var results = new List<IPackageItemMetadata>();
            using var yamlDeserializer = new YamlReader(indexStream, 4096);
            while (await yamlDeserializer.AdvanceToNextYamlDocumentAsync().ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var metadata = new YamlPackageItemMetadata();
                await metadata.ReadYamlAsync(yamlDeserializer).ConfigureAwait(false);
                results.Add(metadata);
            }
            return results;
        }

        /// <summary>
        /// True from the first QueueWrittenItem until WriteQueueToPackageIndex drains the queue.
        /// </summary>
        public bool HasQueuedItems => _writtenItemQueue.Count > 0;

        /// <summary>
        /// Only the item's index fields and its archive entry path are captured here; nothing
        /// reaches the archive until WriteQueueToPackageIndex runs. A null item throws in the
        /// WrappedMetadata constructor.
        /// </summary>
        public void QueueWrittenItem(string database, IItemData writtenItem, string entryPath)
        {
            _writtenItemQueue.Enqueue(new WrappedMetadata(writtenItem, entryPath, database));
        }

        /// <summary>
        /// Creates a new index entry on each call, so the archive must be open in a mode that
        /// allows adding entries. The stream is flushed again after WritePackageIndex before it is
        /// disposed.
        /// </summary>
        public async System.Threading.Tasks.Task WriteQueueToPackageIndex(ZipArchive archive)
        {
            var indexEntry = archive.CreateEntry(_indexFileName);
            using var indexStream = indexEntry.Open();
            await WritePackageIndex(indexStream).ConfigureAwait(false);
            await indexStream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Each queued record is dequeued as it is written, so after a full run the queue is empty
        /// and HasQueuedItems is false.
        /// </summary>
        private async System.Threading.Tasks.Task WritePackageIndex(Stream indexData)
        {
            _logger.LogTrace($"PkgIndex: Flushing {_writtenItemQueue.Count} index entries into package index");
            using var writer = new YamlWriter(indexData, 4096);
            
            // control where people will look when stumbling across this file.
            await writer.WriteCommentAsync("If this package is unpacked, this file can be safely deleted.");
            
            while(_writtenItemQueue.Count > 0)
            {
                var itemMetadata = _writtenItemQueue.Dequeue();

                // Writes the yaml document separator and no mapping indent
                await writer.WriteBeginNewDocumentAsync().ConfigureAwait(false);

                await writer.WriteMapAsync("Entry", itemMetadata.EntryPath).ConfigureAwait(false);
                await writer.WriteMapAsync("DB", itemMetadata.Database).ConfigureAwait(false);
                // Guids are written in the D format (hyphenated, no braces) with the invariant
                // culture, so the text does not depend on the machine's culture when
                // ReadExpectedGuidMapAsync reads it back.
                await writer.WriteMapAsync("ID", itemMetadata.Id.ToString("D", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                await writer.WriteMapAsync("Parent", itemMetadata.ParentId.ToString("D", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                await writer.WriteMapAsync("Template", itemMetadata.TemplateId.ToString("D", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                // Written as a path string and turned back into an ItemPath by
                // ItemPath.FromPathString on read.
                await writer.WriteMapAsync("Path", itemMetadata.Path.ToPathString()).ConfigureAwait(false);
                await writer.WriteMapAsync("Signature", itemMetadata.DataSignature).ConfigureAwait(false);
            }

            await indexData.FlushAsync().ConfigureAwait(false);
        }

        [DebuggerDisplay("{" + nameof(Id) + "} {" + nameof(Path) + "} [Package - {" + nameof(EntryPath) + "}]")]
        private class YamlPackageItemMetadata : IPackageItemMetadata
        {
            public Guid Id { get; private set; }
            public Guid ParentId { get; private set; }
            public Guid TemplateId { get; private set; }
            public ItemPath Path { get; private set; }
            public string DataSignature { get; private set; }
            public string EntryPath { get; private set; }
            public string Database { get; private set; }

            /// <summary>
            /// The keys are requested in exactly the order WritePackageIndex writes them, and each
            /// call names the key it expects next. Entries written by this class therefore read
            /// back field for field.
            /// </summary>
            public async System.Threading.Tasks.Task ReadYamlAsync(YamlReader reader)
            {
                EntryPath = await reader.ReadExpectedMapAsync("Entry").ConfigureAwait(false);
                Database = await reader.ReadExpectedMapAsync("DB").ConfigureAwait(false); 
                Id = await reader.ReadExpectedGuidMapAsync("ID").ConfigureAwait(false);
                ParentId = await reader.ReadExpectedGuidMapAsync("Parent").ConfigureAwait(false);
                TemplateId = await reader.ReadExpectedGuidMapAsync("Template").ConfigureAwait(false);
                var pathString = await reader.ReadExpectedMapAsync("Path").ConfigureAwait(false);
                Path = ItemPath.FromPathString(pathString);
                DataSignature = await reader.ReadExpectedMapAsync("Signature").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Keeps only the seven index fields, taken from the item at the moment it is queued,
        /// together with the entry path and the database.
        /// </summary>
        private class WrappedMetadata : IPackageItemMetadata
        {
            public WrappedMetadata(IItemData wholeItem, string entryPath, string database)
            {
                // The null check sits on the first dereference, so a null item fails before any
                // field is read.
                Id = (wholeItem ?? throw new ArgumentNullException(nameof(wholeItem))).Id;
                ParentId = wholeItem.ParentId;
                TemplateId = wholeItem.TemplateId;
                Path = wholeItem.Path;
                DataSignature = wholeItem.DataSignature;
                EntryPath = entryPath;
                Database = database;
            }

            public Guid Id { get; }
            public Guid ParentId { get; }
            public Guid TemplateId { get; }
            public ItemPath Path { get; }
            public string DataSignature { get; }
            public string EntryPath { get; }
            public string Database { get; }
        }
    }
}
