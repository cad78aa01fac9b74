/*
 * Declares an item tree whose nodes carry item metadata and load their children asynchronously,
 * and a store that answers nodes, full item data or children by item specs or parent path.
 * Initialize answers an int, Reinitialize takes item specs, and every call is cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Query
{
    public interface IItemTreeNode
    {
        IItemMetadata Value { get; }

        Task<IEnumerable<IItemTreeNode>> GetChildren(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// A store of items (server, files, package, memory) that a sync operation reads.
    /// </summary>
    public interface ITreeDataStore
    {
        Task<int> Initialize(CancellationToken cancellationToken = default);

        Task Reinitialize(IEnumerable<ItemSpec> itemSpecs, CancellationToken cancellationToken = default);

        Task<IEnumerable<IItemTreeNode>> GetTreeNodes(IEnumerable<ItemSpec> itemSpecs, CancellationToken cancellationToken = default);

        Task<IEnumerable<IItemData>> GetItemData(IEnumerable<ItemSpec> itemSpecs, CancellationToken cancellationToken = default);

        Task<IEnumerable<IItemTreeNode>> GetChildren(ItemPath parentPath, CancellationToken cancellationToken = default);
    }
}
