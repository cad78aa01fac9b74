/*
 * Reads and writes a zip package of serialized items, roles and module configurations, with the
 * direction fixed at construction: reads are refused in Create mode and writes are refused in
 * Install mode. The one exception is ReadItemMetadatas, which returns an empty list in Create
 * mode. The archive is opened lazily on first use. Module configurations must be read or written
 * first, because that step builds the per-database path providers and the base-path map that
 * GetEntryPathForItem uses to turn an item path into an entry name. Reads go through a single-slot
 * semaphore, and written items are queued for the index until FinishWritingItemData flushes them.
 */
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting;
using Sitecore.ZalneVio.Serialization.Client.Filtering;
using Sitecore.ZalneVio.Serialization.Models;
using Sitecore.ZalneVio.Serialization.Models.Roles;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Package
{
    public class ItemPackage : IItemPackage
    {
        private const string _rootConfigEntryName = "sitecore.json";
        /// <summary>
        /// Lock wait used by CriticalSection, in milliseconds: 100,000 ms is 100 seconds, after
        /// which the read throws TimeoutException.
        /// </summary>
        private const int _readerLockTimeout = 100_000;

        private readonly FileInfo _packageFile;
        private readonly PackageMode _action;
        private readonly IRootConfigurationManager _serializationConfigurationManager;
        private readonly ISerializationModuleConfigurationManager _serializationModuleManager;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;
        /// <summary>
        /// OpenPackageFile runs only on the first access to Value, so constructing the package
        /// touches no file, and Dispose can check IsValueCreated so it never opens the file just to
        /// close it.
        /// </summary>
        private readonly Lazy<ZipArchive> _archive;
        /// <summary>
        /// Collects the entries of written items until FinishWritingItemData stores them, and reads
        /// the stored index back for ReadItemMetadatas.
        /// </summary>
        private readonly PackageTreeIndex _index;
        private readonly ISerializationFormatter _serializationFormatter;

        public ItemPackage(
            FileInfo packageFile,
            PackageMode action,
            IRootConfigurationManager filesystemConfigurationManager,
            ISerializationModuleConfigurationManager serializationModuleManager,
            ISerializationFormatter serializationFormatter,
            IRoleSerializationFormatter roleSerializationFormatter,
            ILoggerFactory loggerFactory)
        {
            _packageFile = packageFile;
            _action = action;
            _serializationConfigurationManager = filesystemConfigurationManager;
            _serializationModuleManager = serializationModuleManager;
            _serializationFormatter = serializationFormatter;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<ItemPackage>();
            _index = new PackageTreeIndex(_logger);
            _archive = new Lazy<ZipArchive>(OpenPackageFile);
            _roleSerializationFormatter = roleSerializationFormatter;
        }

        public string Name => _packageFile.Name;
        public DirectoryInfo Directory => _packageFile.Directory;

        /// <summary>
        /// Maps each include's physical path to its module, ignoring case; it stays null until
        /// RecordPackageModuleConfigurations runs, and GetEntryPathForItem uses that null to detect
        /// that no configurations were loaded.
        /// </summary>
        private IReadOnlyDictionary<string, SerializationModuleConfiguration> _moduleConfigurationBasePathDictionary;
        /// <summary>
        /// One path provider per database name, compared ordinally; entries are only added, never
        /// replaced, so they persist across calls to RecordPackageModuleConfigurations.
        /// </summary>
        private readonly Dictionary<string, IFilesystemPathProvider> _filesystemPathProviders = new Dictionary<string, IFilesystemPathProvider>(StringComparer.Ordinal);

        /// <summary>
        /// Initial and maximum count of 1: at most one critical section runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _readerLock = new SemaphoreSlim(1, 1);

        public async Task<SerializationModuleConfigurationCollection> ReadModuleConfigurations(
            IReadOnlyList<string> includeModules = null,
            IReadOnlyList<string> excludeModules = null,
            CancellationToken cancellationToken = default)
        {
            // Reading needs an existing package, and Create mode truncates the file when it opens
            // it.
            if (_action == PackageMode.Create)
            {
                throw new ItemPackageException("Cannot read module configurations when package is being created.");
            }

            var archive = _archive.Value;

            // The whole load runs under the lock so concurrent callers never open entries of the
            // shared archive at the same time.
            SerializationModuleConfigurationCollection moduleConfigurationCollection = await CriticalSection(async () =>
            {
                ZipArchiveEntry rootEntry = archive.GetEntry(_rootConfigEntryName);
                if (rootEntry == null)
                {
                    // NOTE: this is different to the fs implementation (and file-not-found) because a package is not something a user can easily update
                    // in such a way that would cause this situation (replacing with a FS version, which has an initial empty sitecore.json by default).
                    // This means it signifies a serious issue - corruption, or an error in creating the package in the first place.
                    throw new ItemPackageException("Package did not contain root configuration 'sitecore.json' file!");
                }

                RootConfiguration rootConfig;
                using (Stream rootStream = rootEntry.Open())
                {
                    // The root's path is that of its entry, so "~/" module paths resolve inside the package.
                    rootConfig = await _serializationConfigurationManager.ReadRootConfiguration(rootStream, "package:/" + _rootConfigEntryName, null).ConfigureAwait(false);
                }

                _logger.LogTrace($"Loaded package root configuration. Found {rootConfig?.Modules.Count ?? 0} module configurations.");

                // Module references in the root configuration are resolved by
                // PackageModuleResolver as entry names in this archive, not as files on disk; the
                // include and exclude lists are passed through unchanged.
                var modules = await _serializationModuleManager.ReadSerializationConfiguration(
                    rootConfig,
                    new PackageModuleResolver(archive),
                    includeModules,
                    excludeModules).ConfigureAwait(false);

                _logger.LogTrace($"Loaded package module configurations, found {modules.Sum(m => m.Items.Includes.Count)} subtrees in {modules.Count} modules.");

                // Must run before any item is read, since GetEntryPathForItem depends on the maps
                // built here.
                RecordPackageModuleConfigurations(modules);

                return modules;
            }, cancellationToken).ConfigureAwait(false);


            return moduleConfigurationCollection;
        }

        private void RecordPackageModuleConfigurations(SerializationModuleConfigurationCollection moduleConfigurations)
        {
            // Validation comes first; if it throws, neither field is touched and the previous maps
            // stay in place.
            moduleConfigurations.Validate();

            var basePathDictionary = new Dictionary<string, SerializationModuleConfiguration>(StringComparer.OrdinalIgnoreCase);

            foreach (SerializationModuleConfiguration config in moduleConfigurations)
            {
                if (config.Items != null && config.Items.Includes.Count > 0)
                {
                    foreach (FilesystemTreeSpec include in config.Items.Includes)
                    {
                        // Add throws ArgumentException when two includes in any modules share a
                        // physical path, compared ignoring case.
                        basePathDictionary.Add(include.PhysicalPath, config);
                    }

                    foreach (FilesystemTreeSpec include in config.Items.Includes)
                    {
                        // A database gets its provider only on its first include seen, and that
                        // provider receives every include for the database from all modules.
                        // Example: modules A (master) and B (master, web) give one master provider
                        // holding both modules' master includes, and one web provider.
                        if (!_filesystemPathProviders.ContainsKey(include.Database))
                        {
                            // Validate above gave any module with null Items an empty set, so
                            // every module has Items here.
                            IEnumerable<FilesystemTreeSpec> databaseSpecificIncludes = moduleConfigurations
                                .SelectMany(v => v.Items.Includes)
                                .Where(i => i.Database.Equals(include.Database, StringComparison.Ordinal));

                            _filesystemPathProviders.Add(include.Database, new FilesystemPathProvider(databaseSpecificIncludes, _loggerFactory));
                        }
                    }
                }
            }

            // Assigned only after the loop finishes, so a failure above leaves the previous map in
            // place.
            _moduleConfigurationBasePathDictionary = basePathDictionary;
        }

        public async Task WriteModuleConfigurations(SerializationModuleConfigurationCollection moduleConfigurations)
        {
            if (_action == PackageMode.Install)
            {
                throw new ItemPackageException("Cannot write to a package opened in install mode.");
            }

            // Entry names of the module files written, in write order; they become the Modules
            // list of the root configuration.
            var modules = new List<string>();
            var archive = _archive.Value;

            _logger.LogTrace($"Writing {moduleConfigurations.Count} module configurations to package...");

            foreach (var moduleConfig in moduleConfigurations)
            {
                // Modules with neither item includes nor roles get no entry and are left out of
                // sitecore.json.
                if ((moduleConfig.Items == null || moduleConfig.Items.Includes.Count == 0) &&
                    (moduleConfig.Roles == null || moduleConfig.Roles.Count == 0))
                {
                    continue;
                }

                // Example: namespace Foo gives the entry Foo/Foo.module.json, joined with the
                // platform's directory separator by Path.Combine.
                string moduleConfigEntryName = Path.Combine(moduleConfig.Namespace, moduleConfig.Namespace + ".module.json");
                modules.Add(moduleConfigEntryName);
                var entry = archive.CreateEntry(moduleConfigEntryName);
                // In Create mode a ZipArchive allows only one open entry stream, so each stream is
                // closed before the next entry is created.
                using (var stream = entry.Open())
                {
                    _serializationModuleManager.WriteSerializationConfiguration(moduleConfig, stream);
                }
            }

            _logger.LogTrace($"Writing sitecore.json index to package...");
            RootConfiguration rootConfig = new RootConfiguration() { Modules = modules.ToArray() };

            // The root entry is written after all module entries, so it references only modules
            // already in the archive.
            var rootEntry = archive.CreateEntry(_rootConfigEntryName);
            using (var rootConfigStream = rootEntry.Open())
            {
                await _serializationConfigurationManager.SaveRootConfiguration(rootConfig, rootConfigStream, null);
            }

            _logger.LogTrace($"Package module configurations and index have been updated!");

            // Records the full collection, including the skipped empty modules, so later item
            // writes can resolve their entry paths.
            RecordPackageModuleConfigurations(moduleConfigurations);
        }

        public async Task<IEnumerable<IPackageItemMetadata>> ReadItemMetadatas(string database, CancellationToken cancellationToken = default)
        {
            // Unlike the other reads, Create mode returns an empty result here instead of
            // throwing.
            if (_action == PackageMode.Create)
            {
                return Array.Empty<IPackageItemMetadata>();
            }

            var archive = _archive.Value;

            return await CriticalSection(async () =>
            {
                IReadOnlyList<IPackageItemMetadata> index = await _index.ReadPackageIndex(archive, cancellationToken).ConfigureAwait(false);
                // The index covers every database; only entries whose Database matches exactly,
                // compared ordinally, are returned.
                return index.Where(meta => meta.Database.Equals(database, StringComparison.Ordinal));
            }, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IItemData?> ReadItemData(string database, ItemPath path, CancellationToken cancellationToken = default)
        {
            if (_action == PackageMode.Create)
            {
                throw new ItemPackageException("Cannot read item data from a package in create mode.");
            }

            return await CriticalSection(async () =>
            {
                var serializedItemPath = GetEntryPathForItem(database, path);

                var itemEntry = _archive.Value.GetEntry(serializedItemPath);
                // An item that is not in the package gives null, not an exception.
                if (itemEntry == null)
                {
                    return null;
                }

                using var stream = itemEntry.Open();
                return await _serializationFormatter.ReadSerializedItem(stream, serializedItemPath, position: 0, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
        }

        public async Task<string> WriteItemData(string database, IItemData data, CancellationToken cancellationToken = default)
        {
            if (_action == PackageMode.Install)
            {
                throw new ItemPackageException("Cannot write item data to a package in install mode.");
            }

            // Resolved outside the try, so configuration errors from GetEntryPathForItem surface
            // as their own ItemPackageException instead of being wrapped with the entry path.
            string entryPath = GetEntryPathForItem(database, data.Path);

            try
            {
                var entry = _archive.Value.CreateEntry(entryPath, CompressionLevel.Fastest);
                using (var stream = entry.Open())
                {
                    await _serializationFormatter.WriteSerializedItem(data, stream, cancellationToken).ConfigureAwait(false);
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                }

                // Queued only after the entry is fully written; the index itself is written later
                // by FinishWritingItemData.
                _index.QueueWrittenItem(database, data, entryPath);

                return entryPath;
            }
            catch (Exception e)
            {
                // Any failure while creating or writing the entry is wrapped with the entry path
                // for context.
                throw new ItemPackageException("Error while writing packaged item " + entryPath, e);
            }
        }

        private readonly IRoleSerializationFormatter _roleSerializationFormatter;

        public async Task<IList<IRoleData>> ReadRolesData(string rolesPath, CancellationToken cancellationToken = default)
        {
            if (_action == PackageMode.Create)
            {
                throw new ItemPackageException("Cannot read roles data from a package in create mode.");
            }

            // Filled inside the critical section and returned as is.
            var roles = new List<IRoleData>();

            return await CriticalSection(async () =>
            {

                // Matches every entry whose full name contains rolesPath anywhere, and
                // deserializes each match as a role.
                var zipEntries = _archive.Value.Entries.Where(ent => ent.FullName.Contains(rolesPath));
                foreach (var entry in zipEntries)
                {
                    using var stream = entry.Open();
                    var role = await _roleSerializationFormatter.ReadSerializedRole(stream, entry.FullName).ConfigureAwait(false);
                    roles.Add(role);
                }

                return roles;
            }, cancellationToken).ConfigureAwait(false);
        }

        public async Task<string> WriteRoleData(string rolePath, IRoleData roleData)
        {
            if (_action == PackageMode.Install)
            {
                throw new ItemPackageException("Cannot write role data to a package in install mode.");
            }

            try
            {
                // rolePath is used as the entry name exactly as given; unlike items, it goes
                // through no module path mapping and is not added to the index.
                var rolesEntry = _archive.Value.CreateEntry(rolePath, CompressionLevel.Fastest);
                using var stream = rolesEntry.Open();

                await _roleSerializationFormatter.WriteSerializedRole(roleData, stream).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);

                return rolePath;
            }
            catch (Exception e)
            {
                throw new ItemPackageException("Error while writing packaged role " + rolePath, e);
            }
        }

        public async Task FinishWritingItemData()
        {
            if (_action == PackageMode.Install)
            {
                throw new ItemPackageException("Cannot write item data to a package in install mode.");
            }

            // Writes every queued item entry into the package index; Dispose checks for entries
            // still queued.
            await _index.WriteQueueToPackageIndex(_archive.Value);
        }

        public void Dispose()
        {
            _logger.LogTrace($"Package '{_packageFile.Name}' has been closed.");

            if (_index.HasQueuedItems)
            {
                _logger.LogError("ItemPackage was disposed while still having outstanding index entries to write. Ensure to call FinishWritingItemData before closing the package. The package will not be usable.");
            }

            // Disposing the archive finishes the zip (in Create mode this writes its central
            // directory) and closes the file stream; this step is skipped if the archive was never
            // opened.
            if (_archive.IsValueCreated)
            {
                _archive.Value?.Dispose();
            }

            _readerLock?.Dispose();
        }

        private ZipArchive OpenPackageFile()
        {
            _logger.LogTrace($"Opening package '{_packageFile.Name}' in {_action} mode.");

            // Only the parent directory is created here; the file itself is created by the
            // FileStream below.
            if (!_packageFile.Exists && !_packageFile.Directory.Exists)
            {
                _packageFile.Directory.Create();
            }

            // Create mode opens the file write-only with ZipArchiveMode.Create; every other mode
            // opens it read-only with ZipArchiveMode.Read.
            var fileAccess = _action == PackageMode.Create ? FileAccess.Write : FileAccess.Read;
            var zipArchiveMode = _action == PackageMode.Create ? ZipArchiveMode.Create : ZipArchiveMode.Read;

            // Create mode truncates an existing file, so it holds only the new package's entries.
            // FileShare.None locks the file for the lifetime of the archive.
            var fileMode = _action == PackageMode.Create ? FileMode.Create : FileMode.OpenOrCreate;
            return new ZipArchive(new FileStream(_packageFile.FullName, fileMode, fileAccess, FileShare.None), zipArchiveMode);
        }

        /// <summary>
        /// The database's provider gives the item's physical path, and the first base-path key that
        /// this path starts with (ordinal) picks the module. The entry name is
        /// Namespace/serialization/ followed by the physical path below the include's parent
        /// directory. Example: include key /p/items/content in module Foo and physical path
        /// /p/items/content/home.ext give base /p/items and entry
        /// Foo/serialization/content/home.ext.
        /// </summary>
        private string GetEntryPathForItem(string database, ItemPath path)
        {
            if (_moduleConfigurationBasePathDictionary == null)
            {
                throw new ItemPackageException("Module configurations in package were unknown. Perhaps you forgot to call WriteModuleConfigurations or ReadModuleConfigurations before reading/writing item data?");
            }

            if (!_filesystemPathProviders.TryGetValue(database, out IFilesystemPathProvider pathProvider))
            {
                throw new ItemPackageException($"Invalid database {database}. This package does not include items in this database in its configuration.");
            }

            string? physicalPath = pathProvider.GetPhysicalPathForItemPath(path, _serializationFormatter.Extension);
            if (physicalPath == null)
            {
                throw new ItemPackageException($"Attempted to write to ignored or otherwise unresolvable item path {path}. May indicate not applying ignored paths to Sitecore data?");
            }

            // When nothing matches, FirstOrDefault on the dictionary returns a default pair with a
            // null Value, which the next check tests.
            var matchedRootPath = _moduleConfigurationBasePathDictionary.FirstOrDefault(m => physicalPath.StartsWith(m.Key, StringComparison.Ordinal));
            if (matchedRootPath.Value == null)
            {
                throw new ItemPackageException($"Unable to resolve module configuration for item {path}. No modules contained the same physical path, {physicalPath}, returned by {nameof(IFilesystemPathProvider)}.");
            }

            string basePath = Path.GetDirectoryName(matchedRootPath.Key);
            return Path.Combine(matchedRootPath.Value.Namespace, "serialization", physicalPath.Substring(basePath.Length + 1)); // + 1 for directory separator after base path
        }

        /// <summary>
        /// Serializes access to the archive. A wait that times out throws, so the code never runs
        /// without holding the lock.
        /// </summary>
        private async Task<T> CriticalSection<T>(Func<Task<T>> criticalSectionCode, CancellationToken cancellationToken)
        {
            // WaitAsync returns false on timeout, while cancellation throws
            // OperationCanceledException before the lock is taken.
            if (!await _readerLock.WaitAsync(_readerLockTimeout, cancellationToken).ConfigureAwait(false))
                throw new TimeoutException($"The package {_packageFile.FullName} stayed locked by another read for {_readerLockTimeout} ms.");
            try
            {
                return await criticalSectionCode.Invoke().ConfigureAwait(false);
            }
            finally
            {
                // Released in finally, so a failing or cancelled body does not leave the lock held
                // and stall every later read until its timeout.
                _readerLock.Release();
            }
        }
    }
}
