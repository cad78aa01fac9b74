/*
 * Loads item metadata from the serialized files under each configured subtree into an in-memory
 * cache, then answers item, tree-node and child queries from that cache. Initialize must run
 * first: it asks FilesystemTreeIndex to scan every subtree concurrently, with each scan using and
 * refreshing that subtree's index file, and adds each returned entry to the cache, failing on a
 * repeated ID. Full item data is read from disk on request, using the physical path stored in the
 * cache. Tree nodes and children come only from cached metadata, and each node keeps a reference
 * back to this store so it can fetch its children later. Diagnostics either filter the cache or
 * rescan a subtree from disk.
 */
using Microsoft.Extensions.Logging;

using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting;
using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Logging;
using Sitecore.ZalneVio.Serialization.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Query
{
    public class FilesystemTreeDataStore : ITreeDataStore
    {
        /// <summary>
        /// Shared state for every query. Initialize clears and refills it, and all lookups read
        /// from it.
        /// </summary>
        private readonly ItemTreeCache<IFilesystemItemMetadata> _cache = new ItemTreeCache<IFilesystemItemMetadata>();
        private readonly ILogger _logger;
        /// <summary>
        /// When true, the signature stored while indexing is the readable base string instead of
        /// its hashed form.
        /// </summary>
        private readonly bool _useDebugSignatures;
        private readonly ISerializationFormatter _serializationFormatter;
        private readonly IReadOnlyList<FilesystemTreeSpec> _subtrees;
        /// <summary>
        /// Set only after every subtree has been added without error. GetItemData and GetTreeNodes
        /// throw while it is false.
        /// </summary>
        private bool _initialized;

        public FilesystemTreeDataStore(
            IReadOnlyList<FilesystemTreeSpec> subtrees,
            ISerializationFormatter serializationFormatter,
            ILogger<FilesystemTreeDataStore> logger,
            bool useDebugSignatures)
        {
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this._useDebugSignatures = useDebugSignatures;
            this._subtrees = subtrees ?? throw new ArgumentNullException(nameof(subtrees));
            this._serializationFormatter = serializationFormatter ?? throw new ArgumentNullException(nameof(serializationFormatter));
        }

        /// <summary>
        /// Returns the number of cached entries. Clearing the cache first lets a repeated call
        /// rebuild it from scratch instead of stacking a second copy on top of the old entries.
        /// </summary>
        public async Task<int> Initialize(CancellationToken cancellationToken = default(CancellationToken))
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            this._cache.Clear();

            // Every subtree scan is started before any of them is awaited, so the scans run at the
            // same time. Their results are then added in subtree order.
            var tasks = new List<Task<IReadOnlyList<IFilesystemItemMetadata>>>(this._subtrees.Count);
            var indexer = new FilesystemTreeIndex(this.ReadItemDataWithSignature, this._logger);
            foreach (var subtree in this._subtrees)
            {
                tasks.Add(indexer.GetMetadatasAndUpdateIndexFile(new DirectoryInfo(subtree.PhysicalPath), this._serializationFormatter.Extension, cancellationToken));
            }

            foreach (var task in tasks)
            {
                foreach (IFilesystemItemMetadata metadata in await task.ConfigureAwait(false))
                {
                    // Add returns false when an ID is already cached. For example, if an item with
                    // one ID sits in two subtrees, the second path reached is the one named in the
                    // message.
                    if (!this._cache.Add(metadata))
                    {
                        throw new DuplicateIdException($"Detected the item with ID {metadata.Id} existed on disk in more than one place ({metadata.PhysicalPath} + more). Use the validate command to diagnose the problem.");
                    }
                }
            }

            // The count is read after all adds, so it matches the value returned below.
            this._logger!.LogTrace(SerializationEventIds.FilesystemTreeTrace, $"FSIndex: Loaded filesystem indices in {timer.ElapsedMilliseconds}ms ({this._cache.Count} metadatas)");
            timer.Stop();

            this._initialized = true;
            return this._cache.Count;
        }

        /// <summary>
        /// The item specs are not used; every call reloads all subtrees in full.
        /// </summary>
        public Task Reinitialize(IEnumerable<ItemSpec> itemSpecs, CancellationToken cancellationToken = default(CancellationToken)) => this.Initialize(cancellationToken)!;

        /// <summary>
        /// In trusted mode the result is built from the cache and no files are touched. Otherwise
        /// the subtree is scanned again through a fresh index, and that scan does not rewrite the
        /// index file.
        /// </summary>
        public async Task<FilesystemSubtreeDiagnostics> GetDiagnostics(FilesystemTreeSpec subtree, bool trustInitializedData, CancellationToken cancellationToken = default)
        {
            if (trustInitializedData && !this._initialized)
            {
                throw new InvalidOperationException("Cannot get diagnostics in trusted-index mode without first initializing the data store to ensure a fresh index file.");
            }

            if (trustInitializedData)
            {
                // The trailing separator keeps a sibling folder that shares a prefix from
                // matching. For example, a subtree at items\a should not pick up items\ab\x.yml.
                // The comparison ignores case.
                var subtreePathMatch = subtree.PhysicalPath + Path.DirectorySeparatorChar;

                // The cache holds only successful reads, so trusted mode always reports empty
                // ignored-file and read-error lists.
                return new FilesystemSubtreeDiagnostics
                {
                    IgnoredFiles = new List<FileInfo>(),
                    ReadErrors = new List<(Exception, FileInfo)>(),
                    Subtree = subtree,
                    ItemMetadataList = this._cache.Export()!.Where(entry => entry.PhysicalPath.StartsWith(subtreePathMatch, StringComparison.OrdinalIgnoreCase)).ToList(),
                };
            }

            var indexer = new FilesystemTreeIndex(this.ReadItemDataWithSignature, this._logger);
            var results = await indexer.GetDiagnostics(new DirectoryInfo(subtree.PhysicalPath), this._serializationFormatter.Extension, cancellationToken);

            results.Subtree = subtree;
            return results;
        }

        /// <summary>
        /// Results keep the order of the input specs because of AsOrdered. A spec missing from the
        /// cache gives null. Each hit reads its file from disk again, and a file deleted since
        /// indexing also gives null. Data read here does not get the signature that
        /// ReadItemDataWithSignature sets.
        /// </summary>
        public async Task<IEnumerable<IItemData?>> GetItemData(IEnumerable<ItemSpec?> itemSpecs, CancellationToken cancellationToken = default)
        {
            if (!this._initialized)
            {
                throw new InvalidOperationException($"Call {nameof(this.Initialize)}() before requesting item data. This class is cache-only, so empty results will otherwise be returned.");
            }

            return await Task.WhenAll(
                itemSpecs.AsParallel().AsOrdered().Select(itemSpec =>
                {
                    if (!this._cache.TryGetMetadata(itemSpec, out var metadata))
                    {
                        return Task.FromResult<IFilesystemItemData>(null);
                    }

                    return this.ReadItemData(new FileInfo(metadata.PhysicalPath), cancellationToken);
                }))!;
        }

        /// <summary>
        /// Works synchronously over the cache and returns one entry per spec, in input order. The
        /// entry is null when the spec is not cached or the cached path is empty.
        /// </summary>
        public Task<IEnumerable<IItemTreeNode?>> GetTreeNodes(IEnumerable<ItemSpec?> itemSpecs, CancellationToken cancellationToken = default)
        {
            if (!this._initialized)
            {
                throw new InvalidOperationException($"Call {nameof(this.Initialize)}() before requesting tree nodes. This class is cache-only, so empty results will otherwise be returned.");
            }

            var results = new List<IItemTreeNode?>();
            foreach (var itemSpec in itemSpecs)
            {
                if (!this._cache.TryGetMetadata(itemSpec, out var metadata))
                {
                    results.Add(null);
                    continue;
                }

                results.Add(this.MetadataToTreeNode(metadata));
            }

            return Task.FromResult<IEnumerable<IItemTreeNode?>>(results);
        }

        /// <summary>
        /// This overload does not check initialization, so before Initialize it returns an empty
        /// sequence. The Select runs lazily, when the caller enumerates the result, and an entry
        /// with an empty path turns into null.
        /// </summary>
        public Task<IEnumerable<IItemTreeNode?>> GetChildren(ItemPath parentPath, CancellationToken cancellationToken = default)
        {
            if (!this._cache.TryGetChildren(parentPath!, out var children))
            {
                return Task.FromResult(Enumerable.Empty<IItemTreeNode>());
            }

            return Task.FromResult(children.Select(this.MetadataToTreeNode));
        }

        public override string ToString() => $"serialized items ({this._subtrees.Count} subtrees)";

        /// <summary>
        /// Used while indexing. The signature is built from the data just read, so it matches file
        /// content; debug mode keeps the readable base string rather than its hashed form. A file
        /// removed before it was read gives null.
        /// </summary>
        private async Task<IFilesystemItemData> ReadItemDataWithSignature(FileInfo physicalPath, CancellationToken cancellationToken)
        {
            var data = await this.ReadItemData(physicalPath, cancellationToken).ConfigureAwait(false);
            if (data == null)
                return null;
            var debugSig = ItemSignatureGenerator.CreateDataSignatureBase(data!, false);
            data!.DataSignature = this._useDebugSignatures ? debugSig : ItemSignatureGenerator.CreateSignature(debugSig);
            return data;
        }

        /// <summary>
        /// The file's last-write time in ticks is passed to the formatter as the modification time,
        /// and the index later compares this value against the file. A missing file or directory
        /// gives null; any other I/O or formatting error propagates to the caller.
        /// </summary>
        private async Task<IFilesystemItemData> ReadItemData(FileInfo physicalPath, CancellationToken cancellationToken)
        {
            physicalPath.ThrowIfNull(nameof(physicalPath));

            try
            {
                using (var fileStream = new FileStream(physicalPath.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return await this._serializationFormatter.ReadSerializedItem(fileStream, physicalPath.FullName, physicalPath.LastWriteTimeUtc.Ticks, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Called by tree nodes to look up children by parent ID in the cache as it stands at the
        /// time of the call.
        /// </summary>
        private IEnumerable<IItemTreeNode> GetChildren(Guid parentId)
        {
            if (this._cache.TryGetChildren(parentId, out var children))
            {
                return children.Select(this.MetadataToTreeNode);
            }

            return Enumerable.Empty<IItemTreeNode>();
        }

        /// <summary>
        /// Metadata with no path, or with a zero-length path, yields null instead of a node, so the
        /// sequences built from this method can hold nulls.
        /// </summary>
        private IItemTreeNode MetadataToTreeNode(IItemMetadata metadata)
        {
            if (metadata?.Path == null || metadata.Path.Count == 0)
            {
                return null;
            }

            return new FilesystemItemTreeNode(metadata, this);
        }

        /// <summary>
        /// Holds only the metadata and the store, not a list of children. Children are looked up on
        /// every call, so a node created before Reinitialize sees the rebuilt cache.
        /// </summary>
        private class FilesystemItemTreeNode : IItemTreeNode
        {
            private readonly FilesystemTreeDataStore _dataStore;

            public FilesystemItemTreeNode(IItemMetadata metadata, FilesystemTreeDataStore dataStore)
            {
                this.Value = metadata;
                this._dataStore = dataStore;
            }

            public IItemMetadata Value { get; }

            public Task<IEnumerable<IItemTreeNode>> GetChildren(CancellationToken cancellationToken = default) => Task.FromResult(this._dataStore.GetChildren(this.Value.Id));
        }
    }
}
