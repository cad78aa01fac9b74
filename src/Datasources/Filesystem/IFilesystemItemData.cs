/*
 * Describes items kept as files: the metadata adds the file path and write time, the item data
 * adds its database, and a path provider maps an item path to its file and its children's folders.
 */
using System.Collections.Generic;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem
{
    public interface IFilesystemItemMetadata : IItemMetadata
    {
        string PhysicalPath { get; }

        /// <summary>
        /// The file's last write time in UTC ticks.
        /// </summary>
        long LastModified { get; }
    }

    public interface IFilesystemItemData : IItemData, IFilesystemItemMetadata
    {
        string Db { get; }
    }

    public interface IFilesystemPathProvider
    {
        string GetPhysicalPathForItemPath(ItemPath itemPath, string extension);

        IReadOnlyList<string> GetChildrenPathsForItemPath(ItemPath itemPath);
    }
}
