using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem
{
    /// <summary>
    /// Maps the item paths of one include to files under its PhysicalPath. The root item is
    /// "root.yml" and the children of an item are in the folder of its path below the include, so
    /// /root/a/b is "root/a/b.yml". A rule's alias replaces the folder of that rule's descendants
    /// ("alias/c.yml"). A file whose path relative to PhysicalPath would be longer than
    /// MaxRelativePathLength goes to a folder named by a hash of its parent's path ("~/hash/b.yml").
    /// </summary>
    public class SubtreeFilesystemPathProvider
    {
        private const string ShortenedFolder = "~";
        private readonly FilesystemTreeSpec _spec;

        public SubtreeFilesystemPathProvider(FilesystemTreeSpec spec)
        {
            _spec = spec.ThrowIfNull(nameof(spec));
        }

        /// <returns>the item's file, or null when the include does not hold the item</returns>
        public string GetPhysicalPathForItemPath(ItemPath itemPath, string extension)
        {
            var relativePath = itemPath.CreateRelativePathFrom(_spec.Path);
            if (relativePath == null || !_spec.IncludesPath(itemPath))
            {
                return null;
            }

            if (relativePath.Count == 0)
            {
                return Path.Combine(_spec.PhysicalPath, EscapeName(_spec.Path.ItemName) + extension);
            }

            var parentPath = itemPath.CreateParentPath();
            var fileName = EscapeName(itemPath.ItemName) + extension;
            var relativeFile = Path.Combine(GetRelativeChildrenFolder(relativePath.CreateParentPath()), fileName);
            if (relativeFile.Length > (_spec.MaxRelativePathLength ?? int.MaxValue))
            {
                relativeFile = Path.Combine(GetShortenedFolder(parentPath), fileName);
            }

            return Path.Combine(_spec.PhysicalPath, relativeFile);
        }

        /// <returns>every folder that can hold the item's children, or null when the include does
        /// not hold the item</returns>
        public IReadOnlyList<string> GetChildrenPathsForItemPath(ItemPath itemPath)
        {
            var relativePath = itemPath.CreateRelativePathFrom(_spec.Path);
            if (relativePath == null || (relativePath.Count > 0 && !_spec.IncludesPath(itemPath)))
            {
                return null;
            }

            return new[]
            {
                Path.Combine(_spec.PhysicalPath, GetRelativeChildrenFolder(relativePath)),
                Path.Combine(_spec.PhysicalPath, GetShortenedFolder(itemPath)),
            };
        }

        public override string ToString() => $"{_spec.Name} ({_spec.Path} in {_spec.PhysicalPath})";

        /// <summary>
        /// Escapes what is not valid in a file name on any common filesystem (all ASCII) as %XX,
        /// including a trailing dot or space; '%' itself is escaped too. The validator reads paths
        /// through Uri.LocalPath, which unescapes "%2E" and, once it unescapes anything (or the
        /// path holds a non-ASCII letter), also '&lt;', '&gt;', '"', '|' and ' '; those take their
        /// two-byte overlong form instead (a trailing '.' is "%C0%AE"), which it leaves alone.
        /// </summary>
        internal static string EscapeName(string name)
        {
            var builder = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                var isLast = i == name.Length - 1;
                if ("<>\"|".IndexOf(c) >= 0 || (isLast && (c == '.' || c == ' ')))
                {
                    builder.Append('%').Append((0xC0 | c >> 6).ToString("X2")).Append('%').Append((0x80 | c & 0x3F).ToString("X2"));
                }
                else if (c < 32 || ":/\\?*%".IndexOf(c) >= 0)
                {
                    builder.Append('%').Append(((int)c).ToString("X2"));
                }
                else
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        private string GetRelativeChildrenFolder(ItemPath relativePath)
        {
            var aliasRule = (_spec.Rules ?? Enumerable.Empty<FilesystemTreeSpecRule>())
                .Where(rule => !string.IsNullOrWhiteSpace(rule.Alias) && rule.Path is ItemPath && relativePath.IsDescendantOrSelfOf(rule.Path))
                .OrderByDescending(rule => ((ItemPath)rule.Path).Count)
                .FirstOrDefault();

            var segments = aliasRule == null
                ? new[] { _spec.Path.ItemName }.Concat(relativePath)
                : new[] { aliasRule.Alias }.Concat(relativePath.CreateRelativePathFrom((ItemPath)aliasRule.Path));

            return Path.Combine(segments.Select(EscapeName).ToArray());
        }

        private static string GetShortenedFolder(ItemPath parentPath)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(parentPath.ToPathString().ToLowerInvariant()));
            return Path.Combine(ShortenedFolder, Convert.ToHexString(hash, 0, 8));
        }
    }

    public class SubtreePathException : Exception, IMessageOnlyException
    {
        public SubtreePathException(string message) : base(message)
        {
        }
    }
}
