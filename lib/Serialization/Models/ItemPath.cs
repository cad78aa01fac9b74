using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Sitecore.ZalneVio.Serialization.Models
{
    /// <summary>
    /// What a tree rule's path can be: an exact item path or a wildcard match.
    /// </summary>
    public interface IItemPathMatch
    {
        string ToPathString();
    }

    /// <summary>
    /// A wildcard path such as "/foo*": '*' stands for any run of characters, across segments.
    /// </summary>
    public class ItemPathMatch : IItemPathMatch
    {
        private readonly string _pattern;

        public ItemPathMatch(string pattern)
        {
            _pattern = pattern.ThrowIfNullOrWhiteSpace(nameof(pattern));
        }

        public bool IsMatch(ItemPath path) => path.ToPathString().IsWildcardMatch(_pattern);

        public string ToPathString() => _pattern;

        public override string ToString() => _pattern;
    }

    /// <summary>
    /// An item path as segments, e.g. /sitecore/content/home. Zero segments is the root "/".
    /// Equality ignores case, as item paths do.
    /// </summary>
    public sealed class ItemPath : IItemPathMatch, IEnumerable<string>, IEquatable<ItemPath>
    {
        private readonly string[] _segments;

        private ItemPath(string[] segments)
        {
            _segments = segments;
        }

        public static ItemPath Root { get; } = new ItemPath(Array.Empty<string>());

        public int Count => _segments.Length;

        /// <summary>
        /// The last segment; empty for the root.
        /// </summary>
        public string ItemName => _segments.Length == 0 ? string.Empty : _segments[_segments.Length - 1];

        public static ItemPath FromPathString(string path)
        {
            if (path == null)
            {
                return null;
            }

            return new ItemPath(path.Split('/', StringSplitOptions.RemoveEmptyEntries));
        }

        public string ToPathString() => "/" + string.Join("/", _segments);

        /// <summary>
        /// The parent path; the root is its own parent.
        /// </summary>
        public ItemPath CreateParentPath() => _segments.Length == 0 ? this : new ItemPath(_segments.Take(_segments.Length - 1).ToArray());

        /// <summary>
        /// This path relative to root (root itself gives "/"), or null when it is not under root.
        /// </summary>
        public ItemPath CreateRelativePathFrom(ItemPath root)
        {
            return IsDescendantOrSelfOf(root.ThrowIfNull(nameof(root))) ? new ItemPath(_segments.Skip(root.Count).ToArray()) : null;
        }

        public ItemPath Concatenate(ItemPath path) => new ItemPath(_segments.Concat(path.ThrowIfNull(nameof(path))._segments).ToArray());

        public ItemPath Concatenate(string childName) => Concatenate(FromPathString(childName));

        public bool IsDescendantOrSelfOf(IItemPathMatch match)
        {
            switch (match.ThrowIfNull(nameof(match)))
            {
                case ItemPath path:
                    return path.Count <= Count && path._segments.Select((segment, index) => string.Equals(segment, _segments[index], StringComparison.OrdinalIgnoreCase)).All(equal => equal);
                case ItemPathMatch pathMatch:
                    return pathMatch.IsMatch(this);
                default:
                    throw new NotSupportedException($"Unknown path match {match.GetType()}.");
            }
        }

        public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)_segments).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(ItemPath other) => other != null && other.Count == Count && IsDescendantOrSelfOf(other);

        public override bool Equals(object obj) => Equals(obj as ItemPath);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ToPathString());

        public override string ToString() => ToPathString();
    }
}
