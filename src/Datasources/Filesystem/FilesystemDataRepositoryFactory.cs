/*
 * Builds the filesystem-backed tree data store and command executor for a set of subtrees, so
 * reads and writes for a database use the same specs and the same YAML formatter type. Both
 * creation methods first check that every TreeSpec is a FilesystemTreeSpec, and they fail before
 * building anything if one isn't. The store gets the checked spec list directly, while the
 * executor gets it wrapped in a FilesystemPathProvider. Each call builds a new formatter from the
 * given field filter, so a store and an executor created together don't share one formatter
 * instance.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Execution;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Query;
using Sitecore.ZalneVio.Serialization.Client.Execution;
using Sitecore.ZalneVio.Serialization.Client.Filtering;
using Sitecore.ZalneVio.Serialization.Client.Query;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem
{
    internal class FilesystemDataRepositoryFactory : IDataRepositoryFactory
    {
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Passed only to the tree data store; the executor is built without it.
        /// </summary>
        private readonly bool _useDebugSignatures;

        /// <summary>
        /// The flag defaults to off, so callers that only pass a logger factory get normal
        /// signatures.
        /// </summary>
        public FilesystemDataRepositoryFactory(ILoggerFactory loggerFactory, bool useDebugSignatures = false)
        {
            _loggerFactory = loggerFactory;
            _useDebugSignatures = useDebugSignatures;
        }

        public ITreeDataStore CreateTreeDataStore(string databaseName, IReadOnlyList<TreeSpec> subtrees, IFieldFilter fieldFilter)
        {
            return new FilesystemTreeDataStore(
                AssertAllSpecsAreFilesystemCompatible(subtrees),
                CreateSerializationFormatter(fieldFilter),
                _loggerFactory.CreateLogger<FilesystemTreeDataStore>(),
                _useDebugSignatures);
        }

        public ICommandExecutor CreateExecutor(string databaseName, IReadOnlyList<TreeSpec> subtrees, IFieldFilter fieldFilter)
        {
            return new FilesystemCommandExecutor(
                new FilesystemPathProvider(AssertAllSpecsAreFilesystemCompatible(subtrees), _loggerFactory),
                CreateSerializationFormatter(fieldFilter),
                _loggerFactory.CreateLogger<FilesystemCommandExecutor>());
        }
        
        /// <summary>
        /// Copies the specs into a new list in input order. It throws on the first spec of another
        /// type, so a mixed list yields no partial result, and an empty input yields an empty list.
        /// </summary>
        private static IReadOnlyList<FilesystemTreeSpec> AssertAllSpecsAreFilesystemCompatible(IEnumerable<TreeSpec> subtrees)
        {
            var filesystemSubtrees = new List<FilesystemTreeSpec>();
            foreach(var subtree in subtrees)
            {
                if(!(subtree is FilesystemTreeSpec filesystemSubtree))
                {
                    throw new System.InvalidOperationException($"Received {subtree.GetType().Name} instead of expected {nameof(FilesystemTreeSpec)}. Can't do filesystem operations when the specs don't have filesystem info.");
                }

                filesystemSubtrees.Add(filesystemSubtree);
            }
            return filesystemSubtrees;
        }

        /// <summary>
        /// The field filter is handed to the formatter unchanged, and every store and executor from
        /// this factory gets a YAML formatter.
        /// </summary>
        private static ISerializationFormatter CreateSerializationFormatter(IFieldFilter fieldFilter)
        {
            return new YamlSerializationFormatter(fieldFilter);
        }
    }
}
