/*
 * Thread-safe in-memory index of item metadata, kept three ways: by ID, by path ignoring case, and
 * as a list of children under each parent ID. Add and Remove update all three together, and
 * lookups try the ID index before the path index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Datasources;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Query
{
  internal class ItemTreeCache<T> where T : class, IItemMetadata
  {
    private readonly ConcurrentDictionary<Guid, T> _metadataByIdCache = new ConcurrentDictionary<Guid, T>();

    /// <summary>
    /// Keys come from ToPathString and compare case-insensitively, so two paths that differ only in
    /// case collide.
    /// </summary>
    private readonly ConcurrentDictionary<string, T> _metadataByPathCache =
      new ConcurrentDictionary<string, T>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The lists are plain lists, not concurrent ones, so every change to one locks that list
    /// instance.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IList<T>> _metadataChildrenCache =
      new ConcurrentDictionary<Guid, IList<T>>();

    /// <summary>
    /// Counts entries in the ID index only.
    /// </summary>
    public int Count => _metadataByIdCache.Count;

    public void Clear()
    {
      _metadataChildrenCache.Clear();
      _metadataByPathCache.Clear();
      _metadataByIdCache.Clear();
    }

    public IEnumerable<T> Export()
    {
      return _metadataByIdCache.Select(k => k.Value);
    }

    public bool Remove(ItemSpec spec)
    {
      if (!TryGetMetadata(spec, out var item))
        return false;

      // A path match that found a different item removes nothing. For example, a spec with path P
      // and ID X, where P is cached under ID Y, returns false.
      if (spec.Id != null && item.Id != spec.Id)
        return false;

      // pseudo-atomic operation - all caches must be updated together
      _metadataByIdCache.TryRemove(item.Id, out _);
      _metadataByPathCache.TryRemove(item.Path.ToPathString(), out _);

      // The child lists are plain lists inside a concurrent dictionary, so each change to one
      // holds that list's lock.
      if (!_metadataChildrenCache.TryGetValue(item.ParentId, out var existingChildren))
        return true;

      lock (existingChildren)
        existingChildren.Remove(item);

      return true;
    }

    public bool Add(T node)
    {
      // A repeated ID returns false and leaves every index unchanged; a new ID on a cached path
      // throws NonUniquePathException, because the path index holds one item per path.
      if (_metadataByIdCache.ContainsKey(node.Id))
        return false;

      if (_metadataByPathCache.TryGetValue(node.Path.ToPathString(), out var existingByPath))
      {
        throw new NonUniquePathException(
          $"{node.GetDisplayIdentifier()} attempted to be cached, but the cache already contained {node.Path} with different ID {existingByPath.Id}. Non-unique paths cannot be serialized. Please choose a different item name.");
      }

      AddToCache(node);
      return true;
    }

    public bool TryGetMetadata(ItemSpec spec, out T result)
    {
      result = null;

      // id is the most reliable identifier for an item - if we have it use it first
      if (spec.Id != null && _metadataByIdCache.TryGetValue(spec.Id.Value, out var match))
      {
        result = match;
        return true;
      }

      // path uniqueness is not enforced on Sitecore templates or fields, so all serialized paths may not have a unique id
      if (spec.Path != null && _metadataByPathCache.TryGetValue(spec.Path.ToPathString(), out match))
      {
        result = match;
        return true;
      }

      return false;
    }

    /// <summary>
    /// Hands back the cached list itself, not a copy; an unknown parent yields an empty sequence
    /// and false.
    /// </summary>
    public bool TryGetChildren(Guid parentId, out IEnumerable<T> result)
    {
      if (_metadataChildrenCache.TryGetValue(parentId, out var match))
      {
        result = match;
        return true;
      }

      result = Enumerable.Empty<T>();
      return false;
    }

    /// <summary>
    /// Scans every cached item and compares its parent path with parentPath, so the cost grows with
    /// the cache; unlike the ID overload, it builds a new list.
    /// </summary>
    public bool TryGetChildren(ItemPath parentPath, out IEnumerable<T> result)
    {
      var children = new List<T>();

      foreach (var item in _metadataByIdCache.Values)
      {
        if (item.Path.CreateParentPath().Equals(parentPath))
        {
          children.Add(item);
        }
      }

      result = children;
      return children.Count > 0;
    }

    private void AddToCache(T value)
    {
      // pseudo-atomic operation - all caches must be updated together
      _metadataByIdCache.AddOrUpdate(value.Id, value, (guid, node) => value);
      _metadataByPathCache.AddOrUpdate(value.Path.ToPathString(), value, (s, node) => value);
      // The new one-item list is used only when the parent has no entry yet; otherwise the item is
      // appended to the existing list while holding its lock.
      _metadataChildrenCache.AddOrUpdate(value.ParentId, new List<T> { value }, delegate(Guid guid, IList<T> existingChildren)
      {
        lock (existingChildren)
          existingChildren.Add(value);
        return existingChildren;
      });
    }
  }
}
