/*
 * Declares a disposable package of serialized items grouped by database: a create or install mode,
 * item metadata extended with a database and an entry path, async reads of metadata and of one
 * item's data by path, and an async write that answers a string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Package
{
    public enum PackageMode
    {
        /// <summary>Write a new package.</summary>
        Create,
        /// <summary>Read a package to install it.</summary>
        Install,
    }

    public interface IPackageItemMetadata : IItemMetadata
    {
        string Database { get; }

        string EntryPath { get; }
    }

    public interface IItemPackage : IDisposable
    {
        string Name { get; }

        Task<IEnumerable<IPackageItemMetadata>> ReadItemMetadatas(string database, CancellationToken cancellationToken = default);

        Task<IItemData> ReadItemData(string database, ItemPath path, CancellationToken cancellationToken = default);

        Task<string> WriteItemData(string database, IItemData data, CancellationToken cancellationToken = default);
    }
}
