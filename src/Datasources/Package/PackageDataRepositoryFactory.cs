/*
 * Builds the package-backed tree data store and command executor for one database each, all
 * sharing the single package given at construction.
 */
using Microsoft.Extensions.Logging;

using Sitecore.ZalneVio.Serialization.Client.Datasources.Package.Execution;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Package.Query;
using Sitecore.ZalneVio.Serialization.Client.Execution;
using Sitecore.ZalneVio.Serialization.Client.Filtering;
using Sitecore.ZalneVio.Serialization.Client.Query;

using System;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Package
{
    internal class PackageDataRepositoryFactory : IDataRepositoryFactory
    {
        private readonly IItemPackage _package;
        private readonly ILoggerFactory _loggerFactory;

        public PackageDataRepositoryFactory(IItemPackage package, ILoggerFactory loggerFactory)
        {
            // A null package or logger factory throws here, at construction, rather than later
            // when a store or executor is created.
            _package = package ?? throw new ArgumentNullException(nameof(package));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        public ITreeDataStore CreateTreeDataStore(string databaseName, IReadOnlyList<TreeSpec> subtrees, IFieldFilter fieldFilter)
        {
            // Each call returns a new store bound to the shared package and the given database
            // name.
            return new PackageTreeDataStore(_package, databaseName, _loggerFactory.CreateLogger<PackageTreeDataStore>());
        }

        public ICommandExecutor CreateExecutor(string databaseName, IReadOnlyList<TreeSpec> subtrees, IFieldFilter fieldFilter)
        {
            // Each call returns a new executor on the same package, so writes from every executor
            // go to one archive.
            return new PackageCommandExecutor(_package, databaseName, _loggerFactory.CreateLogger<PackageCommandExecutor>());
        }
    }
}
