/*
 * Adapts an in-memory MutableItemData tree so it can be used as a tree node or as a whole tree
 * data store. The store walks the tree once when it is built and indexes every item by id and by
 * path. Later lookups only read those two indexes, and initialization does no work. Items that
 * cannot be found come back as null entries instead of raising an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Models;
using Sitecore.ZalneVio.Serialization.Models.Mutable;

namespace Sitecore.ZalneVio.Serialization.Client
{
  public static class MutableItemDataExtensions
  {
    public static IItemTreeNode ToTreeNode(this MutableItemData mutableItemData)
    {
      return new MutableItemTreeNode(mutableItemData);
    }

    public static ITreeDataStore ToTreeDataStore(this MutableItemData mutableItemData)
    {
      return new MutableItemTreeDataStore(mutableItemData);
    }

    private class MutableItemTreeNode : IItemTreeNode
    {
      private readonly MutableItemData _mutableItemData;

      public MutableItemTreeNode(MutableItemData mutableItemData) => _mutableItemData = mutableItemData;

      public IItemMetadata Value => _mutableItemData;

      public Task<IEnumerable<IItemTreeNode>> GetChildren(CancellationToken cancellationToken = default)
      {
        // Every call wraps the children in new node objects, so node identity is not preserved
        // between calls.
        return Task.FromResult(_mutableItemData.Children.Select(child => new MutableItemTreeNode(child)).Cast<IItemTreeNode>());
      }
    }

    private class MutableItemTreeDataStore : ITreeDataStore
    {
      /// <summary>
      /// Both indexes are filled only in the constructor. Path keys ignore case, so "/a/B" and
      /// "/A/b" map to the same item.
      /// </summary>
      private readonly Dictionary<Guid, MutableItemData> _dataByIdCache = new Dictionary<Guid, MutableItemData>();
      private readonly Dictionary<string, MutableItemData> _dataByPathCache = new Dictionary<string, MutableItemData>(StringComparer.OrdinalIgnoreCase);

      public MutableItemTreeDataStore(MutableItemData root)
      {
        // Breadth-first walk over the whole tree. Dictionary.Add throws if two items share an id
        // or a case-insensitive path, so building the store fails on such duplicates.
        var queue = new Queue<MutableItemData>();
        queue.Enqueue(root.ThrowIfNull(nameof(root)));

        while (queue.Count > 0)
        {
          MutableItemData current = queue.Dequeue();
          _dataByIdCache.Add(current.Id, current);
          _dataByPathCache.Add(current.Path.ToPathString(), current);
          foreach (MutableItemData child in current.Children)
          {
            queue.Enqueue(child);
          }
        }
      }

      public Task<int> Initialize(CancellationToken cancellationToken = default)
      {
        // Nothing needs loading, so the method completes at once with a fixed count of 1.
        return Task.FromResult(1);
      }

      public Task Reinitialize(IEnumerable<ItemSpec> itemSpecs, CancellationToken cancellationToken = default)
      {
        return Task.CompletedTask;
      }

      public Task<IEnumerable<IItemTreeNode>> GetTreeNodes(IEnumerable<ItemSpec> itemSpecs, CancellationToken cancellationToken = default)
      {
        // Select is lazy: lookups happen only when the caller enumerates the result. Any spec that
        // matches nothing yields a null entry at that position.
        return Task.FromResult(itemSpecs.Select(GetMetadataFromCache));
      }

      public Task<IEnumerable<IItemData>> GetItemData(IEnumerable<ItemSpec> itemSpecs, CancellationToken cancellationToken = default)
      {
        return Task.FromResult(itemSpecs.Select(GetDataFromCache));
      }

      public Task<IEnumerable<IItemTreeNode>> GetChildren(ItemPath parentPath, CancellationToken cancellationToken = default)
      {
        // Scans every indexed item and keeps those whose parent path equals parentPath, so each
        // call costs time in proportion to the tree's size. Results follow dictionary enumeration
        // order.
        var data = new List<IItemTreeNode>();

        foreach (MutableItemData nodeData in _dataByIdCache.Values)
        {
          if (nodeData.Path.CreateParentPath().Equals(parentPath))
          {
            data.Add(nodeData.ToTreeNode());
          }
        }

        return Task.FromResult(data.AsEnumerable());
      }

      private IItemTreeNode GetMetadataFromCache(ItemSpec spec)
      {
        MutableItemData data = GetFromCache(spec);
        if (data == null)
        {
          return null;
        }

        return data.ToTreeNode();
      }

      private IItemData GetDataFromCache(ItemSpec spec)
      {
        return GetFromCache(spec);
      }

      private MutableItemData GetFromCache(ItemSpec spec)
      {
        // The id takes precedence. A spec whose id is set but unknown returns null even if its
        // path would match, and the path is used only when the id is null.
        if (spec.Id != null)
        {
          if (!_dataByIdCache.TryGetValue(spec.Id.Value, out MutableItemData data))
          {
            return null;
          }

          return data;
        }

        if (!_dataByPathCache.TryGetValue(spec.Path.ToPathString(), out MutableItemData pathData))
        {
          return null;
        }
        return pathData;
      }
    }
  }
}
