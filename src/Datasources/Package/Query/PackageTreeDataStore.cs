/*
 * Answers read queries for one database in an item package from an in-memory metadata cache. Full
 * item content is read from the package only when GetItemData asks for it. Initialize must run
 * first: it loads every metadata record for the database into the cache, rejects a repeated ID,
 * and then sets the flag that GetTreeNodes and GetItemData require. Tree nodes are built from
 * cached metadata and keep a reference back to this store, so walking to children goes through the
 * same cache by parent ID. Reinitialize always throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Query;
using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Package.Query
{
    // Read Operation
    public class PackageTreeDataStore : ITreeDataStore
    {
        private readonly IItemPackage _package;
        private readonly string _database;
        private readonly ILogger _logger;
        /// <summary>
        /// Becomes true only at the very end of Initialize.
        /// </summary>
        private bool _initialized;

        // We keep metadata in memory, but content on disk.
        private readonly ItemTreeCache<IPackageItemMetadata> _cache = new ItemTreeCache<IPackageItemMetadata>();

        public PackageTreeDataStore(IItemPackage package, string database, ILogger<PackageTreeDataStore> logger)
        {
            _package = package ?? throw new ArgumentNullException(nameof(package));
            _database = database.ThrowIfNullOrWhiteSpace(nameof(database));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Initialize the tree by fetching all of its data. Must be called exactly once during the lifetime
        /// of this object before it can be used.
        /// </summary>
        /// <returns>void-like object to facilitate use in CLI consoles</returns>
        public async Task<int> Initialize(CancellationToken cancellationToken = default)
        {
            var loadTimer = Stopwatch.StartNew();

            var metadatas = await _package.ReadItemMetadatas(_database, cancellationToken).ConfigureAwait(false);
            foreach (var metadata in metadatas)
            {
                // Add returns false when an ID is already in the cache, which turns a repeated ID
                // into the exception below.
                var wasAdded = _cache.Add(metadata);
                if(!wasAdded)
                {
                    // Our cache builds on ID, so the package must not have the same ID twice
                    throw new DuplicateIdException($"Detected the item with ID {metadata.Id} existed at least twice in the package. This package is corrupt.");
                }
            }

            // The elapsed time is read when the message is built, which is before the timer is
            // stopped.
            _logger.LogTrace($"PkgIndex: Loaded package index in {loadTimer.ElapsedMilliseconds}ms ({_cache.Count} metadatas)");
            loadTimer.Stop();
            // A duplicate-ID failure throws before this line, so the store keeps refusing queries
            // afterwards.
            _initialized = true;
            return 0;
        }

        public Task Reinitialize(IEnumerable<ItemSpec> itemSpecs, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException("You cannot reinitialize PackageTreeDataStore because the package is immutable after creation.");
        }

        public Task<IEnumerable<IItemTreeNode>> GetTreeNodes(IEnumerable<ItemSpec> itemSpecs, CancellationToken cancellationToken = default)
        {
            if (!_initialized)
            {
                throw new InvalidOperationException($"Call {nameof(Initialize)}() before requesting item data. This class is cache-only, so empty results will otherwise be returned.");
            }

            // Results line up with the input specs. A spec with no cached metadata adds a null at
            // its position instead of being dropped. For example, specs [A, unknown, B] give
            // [nodeA, null, nodeB].
            var nodes = new List<IItemTreeNode>();
            foreach (var itemSpec in itemSpecs)
            {
                if (!_cache.TryGetMetadata(itemSpec, out var packageMetadata))
                {
                    nodes.Add(null);
                    continue;
                }

                nodes.Add(MetadataToTreeNode(packageMetadata));
            }
            return Task.FromResult<IEnumerable<IItemTreeNode>>(nodes);
        }

        public async Task<IEnumerable<IItemData>> GetItemData(IEnumerable<ItemSpec> itemSpecs, CancellationToken cancellationToken = default)
        {
            if (!_initialized)
            {
                throw new InvalidOperationException($"Call {nameof(Initialize)}() before requesting item data. This class is cache-only, so empty results will otherwise be returned.");
            }

            // Select is lazy, and Task.WhenAll enumerates it once. All package reads for found
            // specs start together, and results come back in input order, with null for specs that
            // are not in the cache.
            var dataTasks = itemSpecs.Select(itemSpec =>
            {
                if (!_cache.TryGetMetadata(itemSpec, out var packageMetadata))
                {
                    return Task.FromResult<IItemData>(null);
                }

                // Content is fetched by the cached item's path, not by its ID.
                return _package.ReadItemData(_database, packageMetadata.Path, cancellationToken);
            });
            return await Task.WhenAll(dataTasks).ConfigureAwait(false);
        }

        public Task<IEnumerable<IItemTreeNode>> GetChildren(ItemPath parentPath, CancellationToken cancellationToken = default)
        {
            // A parent with no cached children gives an empty sequence instead of null. The
            // children are mapped to nodes lazily, each time the result is enumerated.
            if (!_cache.TryGetChildren(parentPath, out var children))
            {
                return Task.FromResult(Enumerable.Empty<IItemTreeNode>());
            }

            return Task.FromResult(children.Select(MetadataToTreeNode));
        }

        public override string ToString()
        {
            return $"item package '{_package.Name}'";
        }

        /// <summary>
        /// Looks children up by parent ID; PackageItemTreeNode uses this so a child walk needs no
        /// path.
        /// </summary>
        private IEnumerable<IItemTreeNode> GetChildren(Guid parentId)
        {
            if (_cache.TryGetChildren(parentId, out var children))
            {
                return children.Select(MetadataToTreeNode);
            }

            return Enumerable.Empty<IItemTreeNode>();
        }

        private IItemTreeNode MetadataToTreeNode(IItemMetadata metadata)
        {
            // Null metadata, a null path or an empty path produce a null node, so sequences
            // returned by the public methods can contain nulls.
            if (metadata?.Path == null || metadata.Path.Count == 0)
            {
                return null;
            }

            return new PackageItemTreeNode(metadata, this);
        }

        /// <summary>
        /// A thin node that holds the metadata and hands child lookups back to the owning store's
        /// ID-based GetChildren, which reads the store's cache each time it is called.
        /// </summary>
        private class PackageItemTreeNode : IItemTreeNode
        {
            private readonly PackageTreeDataStore _dataStore;
            public PackageItemTreeNode(IItemMetadata metadata, PackageTreeDataStore dataStore)
            {
                Value = metadata;
                _dataStore = dataStore;
            }

            public IItemMetadata Value { get; }
            public Task<IEnumerable<IItemTreeNode>> GetChildren(CancellationToken cancellationToken = default)
            {
                return Task.FromResult(_dataStore.GetChildren(Value.Id));
            }
        }
    }
}
