/*
 * Builds sync operations between pairs of data repositories: filesystem, a Sitecore endpoint or an
 * item package. Each public method picks the source and destination repository factories for its
 * pairing. Most of them then hand the module configurations to CreateTreeSyncOperations. That
 * method drops modules the module guard refuses, groups the included subtrees by database name and
 * creates one operation per database. CreateTreeSyncOperation names each operation and asks the
 * shared builder for the source store, the destination store and the command executor, all built
 * from the same subtree list and field filter. The single-spec Sitecore-to-Sitecore overload skips
 * the grouping and builds a single operation directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Client.Logging;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Sc;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Validation;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Package;
using Sitecore.ZalneVio.Serialization.Client.Filtering;

namespace Sitecore.ZalneVio.Serialization.Client
{
    public class TreeSyncOperationFactory : ITreeSyncOperationFactory
    {
        private readonly Func<ISitecoreApiClient> _apiClientFactory;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;
        private readonly IModuleGuard _moduleGuard;
        private readonly ITreeSyncOperationBuilder _treeSyncOperationBuilder;

        public TreeSyncOperationFactory(Func<ISitecoreApiClient> apiClientFactory, ILoggerFactory loggerFactory, IModuleGuard moduleGuard, ITreeSyncOperationBuilder treeSyncOperationBuilder)
        {
            _apiClientFactory = apiClientFactory;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<TreeSyncOperationFactory>();
            _moduleGuard = moduleGuard;
            _treeSyncOperationBuilder = treeSyncOperationBuilder;
        }

        public TreeSyncOperationCollection CreateWithFilesOnly(
            SerializationModuleConfigurationCollection moduleConfigurations,
            SerializationRootConfiguration serializationRootConfiguration)
        {
            var src = new FilesystemDataRepositoryFactory(_loggerFactory);
            // The destination factory is null here, so the built operation has no destination
            // store and no command executor, because the ?. calls yield null.
            return CreateTreeSyncOperations(moduleConfigurations, serializationRootConfiguration, src, null);
        }

        public TreeSyncOperationCollection CreateBetweenSitecoreAndFiles(
            EnvironmentConfiguration endpoint,
            SerializationModuleConfigurationCollection moduleConfigurations,
            SerializationRootConfiguration serializationRootConfiguration,
            SyncDirection direction,
            bool useDebugSignatures)
        {
            // Only this pairing passes useDebugSignatures, and it passes it to both repository
            // factories.
            var sitecoreDataRepositoryFactory = new SitecoreDataRepositoryFactory(_loggerFactory, _apiClientFactory, endpoint, useDebugSignatures);
            var filesystemDataRepositoryFactory = new FilesystemDataRepositoryFactory(_loggerFactory, useDebugSignatures);

            IDataRepositoryFactory src, dst;

            // A push reads from files and writes to Sitecore. A pull reads from Sitecore and
            // writes to files.
            switch (direction)
            {
                case SyncDirection.push:
                    src = filesystemDataRepositoryFactory;
                    dst = sitecoreDataRepositoryFactory;
                    break;

                case SyncDirection.pull:
                    src = sitecoreDataRepositoryFactory;
                    dst = filesystemDataRepositoryFactory;
                    break;

                // Any SyncDirection value other than push or pull is rejected before any
                // repository is created.
                default:
                    throw new InvalidOperationException("direction was invalid!");
            }

            // Only this path passes a direction, so the module guard sees push or pull. Every
            // other path passes null.
            return CreateTreeSyncOperations(moduleConfigurations, serializationRootConfiguration, src, dst, direction);
        }

        public TreeSyncOperationCollection CreateBetweenFilesAndPackage(
            ItemPackage package,
            SerializationModuleConfigurationCollection moduleConfigurations,
            SerializationRootConfiguration serializationRootConfiguration)
        {
            var filesystemDataRepositoryFactory = new FilesystemDataRepositoryFactory(_loggerFactory);
            var packageDataRepositoryFactory = new PackageDataRepositoryFactory(package, _loggerFactory);

            return CreateTreeSyncOperations(moduleConfigurations, serializationRootConfiguration, filesystemDataRepositoryFactory, packageDataRepositoryFactory);
        }

        public TreeSyncOperationCollection CreateBetweenPackageAndSitecore(
            EnvironmentConfiguration endpoint,
            ItemPackage package,
            SerializationModuleConfigurationCollection moduleConfigurations,
            SerializationRootConfiguration serializationRootConfiguration)
        {
            var packageDataRepositoryFactory = new PackageDataRepositoryFactory(package, _loggerFactory);
            var sitecoreDataRepositoryFactory = new SitecoreDataRepositoryFactory(_loggerFactory, _apiClientFactory, endpoint);

            return CreateTreeSyncOperations(moduleConfigurations, serializationRootConfiguration, packageDataRepositoryFactory, sitecoreDataRepositoryFactory);
        }

        public TreeSyncOperationCollection CreateBetweenSitecoreInstances(
            EnvironmentConfiguration sourceEndpoint,
            EnvironmentConfiguration destinationEndpoint,
            SerializationModuleConfigurationCollection moduleConfigurations,
            SerializationRootConfiguration serializationRootConfiguration)
        {
            var srcFactory = new SitecoreDataRepositoryFactory(_loggerFactory, _apiClientFactory, sourceEndpoint);
            var dstFactory = new SitecoreDataRepositoryFactory(_loggerFactory, _apiClientFactory, destinationEndpoint);

            _logger.LogDebug(
                $"Calculating diff from {sourceEndpoint} to {destinationEndpoint}...{Environment.NewLine}",
                ConsoleColor.Gray);

            return CreateTreeSyncOperations(moduleConfigurations, serializationRootConfiguration, srcFactory, dstFactory);
        }

        public TreeSyncOperation CreateBetweenSitecoreInstances(
            EnvironmentConfiguration sourceEndpoint,
            EnvironmentConfiguration destinationEndpoint,
            TreeSpec spec,
            string sourceDatabase,
            string destinationDatabase,
            IFieldFilter fieldFilter)
        {
            var srcFactory = new SitecoreDataRepositoryFactory(_loggerFactory, _apiClientFactory, sourceEndpoint);
            var dstFactory = new SitecoreDataRepositoryFactory(_loggerFactory, _apiClientFactory, destinationEndpoint);

            _logger.LogDebug(
                 $"Calculating diff from {sourceEndpoint}:{sourceDatabase} to {destinationEndpoint}:{destinationDatabase} on {spec.Path}...{Environment.NewLine}",
                 ConsoleColor.Gray);

            // A null destination database falls back to the source database. For example, a source
            // of "master" with a null destination makes a master-to-master operation.
            return CreateTreeSyncOperation(sourceDatabase, destinationDatabase ?? sourceDatabase, new[] { spec }, srcFactory, dstFactory, fieldFilter);
        }

        private TreeSyncOperationCollection CreateTreeSyncOperations(
            SerializationModuleConfigurationCollection moduleConfigurations,
            SerializationRootConfiguration serializationRootConfiguration,
            IDataRepositoryFactory sourceFactory,
            IDataRepositoryFactory destinationFactory,
            SyncDirection? direction = null)
        {
            // Keys are database names under the default ordinal, case-sensitive comparer, so names
            // that differ only in letter case form separate groups.
            var groupedSubtrees = new Dictionary<string, List<FilesystemTreeSpec>>();

            foreach (var moduleConfiguration in moduleConfigurations)
            {
                // A refused module is logged at verbose level and skipped, so none of its includes
                // reach any operation.
                var guardResult = _moduleGuard.IsAllowed(moduleConfiguration, direction);
                if (!guardResult.Success)
                {
                    this._logger.LogConsoleVerbose("[Items] " + guardResult.Message, ConsoleColor.Green);
                    continue;
                }

                foreach (var subtree in moduleConfiguration.Items.Includes)
                {
                    // The list is created the first time a database name is seen, and later
                    // includes for that database append to the same list.
                    if (!groupedSubtrees.TryGetValue(subtree.Database, out var list))
                    {
                        groupedSubtrees[subtree.Database] = list = new List<FilesystemTreeSpec>();
                    }

                    list.Add(subtree);
                }
            }

            // The field filter is built from the full module collection, including modules the
            // guard refused.
            var fieldFilter = new ConfigurationFieldFilter(moduleConfigurations, serializationRootConfiguration);

            // Each database group becomes one operation that reads and writes the same database
            // name on both sides. An empty grouping yields an empty collection.
            return new TreeSyncOperationCollection(groupedSubtrees
                                                   .Select(databaseInfo =>
                                                           CreateTreeSyncOperation(databaseInfo.Key,
                                                                                   databaseInfo.Key,
                                                                                   databaseInfo.Value,
                                                                                   sourceFactory,
                                                                                   destinationFactory,
                                                                                   fieldFilter))
                                                   .ToList());
        }

        private TreeSyncOperation CreateTreeSyncOperation(
            string sourceDatabaseName,
            string destinationDatabaseName,
            IReadOnlyList<TreeSpec> subtrees,
            IDataRepositoryFactory sourceFactory,
            IDataRepositoryFactory destinationFactory,
            IFieldFilter fieldFilter)
        {
            // The operation name is the source database name, or "source-destination" when a
            // non-blank destination differs from it. For example, "master" and "web" give
            // "master-web", while "master" and "master" give "master".
            var sourceDestinationName = sourceDatabaseName;

            if (!string.IsNullOrWhiteSpace(destinationDatabaseName)
                && !sourceDatabaseName.Equals(destinationDatabaseName, StringComparison.Ordinal))
            {
                sourceDestinationName = $"{sourceDatabaseName}-{destinationDatabaseName}";
            }


            // The same subtree list and field filter feed the source store, the destination store
            // and the executor, so both sides cover the same trees.
            TreeSyncOperation treeSyncOperation = _treeSyncOperationBuilder
                .SetName(sourceDestinationName)
                .SetSourceDataStore(sourceFactory.CreateTreeDataStore(sourceDatabaseName, subtrees, fieldFilter))
                .SetDestinationDataStore(destinationFactory?.CreateTreeDataStore(destinationDatabaseName, subtrees, fieldFilter))
                .SetSubtrees(subtrees)
                .SetCommandExecutor(destinationFactory?.CreateExecutor(destinationDatabaseName, subtrees, fieldFilter))
                .Build();

            return treeSyncOperation;
        }
    }
}
