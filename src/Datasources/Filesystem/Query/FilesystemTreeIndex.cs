/*
 * Keeps a per-subtree index file of item metadata so that later scans can skip parsing serialized
 * files that have not changed. A scan starts reading the existing index, lists every file under
 * the root, and handles each file with the indexed extension on its own. If the index has a
 * matching entry whose stored time is within two seconds of the file's, that entry is reused;
 * otherwise the file is read through the supplied delegate. GetMetadatasAndUpdateIndexFile
 * rewrites the index whenever any file was added or refreshed. GetDiagnostics runs the same scan
 * but collects ignored files and read errors instead of failing, and it never writes the index.
 * The index is stored as one YAML document per item.
 */
using Microsoft.Extensions.Logging;

using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml;
using Sitecore.ZalneVio.Serialization.Logging;
using Sitecore.ZalneVio.Serialization.Models;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Query
{
    /// <summary>
    /// A flattened, naive mapping of sitecore items on the filesystem. Allows optimistic lookups of sitecore item information without
    /// actually reading the serialized data of all those items - which results in better performance for common operations.
    /// </summary>
    /// <remarks>
    /// Should not be consumed externally - this is just an encapsulated class.
    /// </remarks>
    internal class FilesystemTreeIndex
    {
        /// <summary>
        /// The index file sits in the subtree root itself, and the scan leaves it out of the
        /// ignored-file report.
        /// </summary>
        private const string _indexFileName = ".scindex";

        private readonly ILogger _logger;
        /// <summary>
        /// Returns metadata-only objects, or null when the file could not be found.
        /// </summary>
        private readonly Func<FileInfo, CancellationToken, Task<IFilesystemItemMetadata>> _readItemDataFunc;

        /// <summary>
        /// The wrapper converts the item-data reader into the metadata-typed delegate this class
        /// stores. Wrapping copies only the metadata fields, so the full item data read is not kept
        /// in the result list; a file removed before it was read gives null.
        /// </summary>
        public FilesystemTreeIndex(Func<FileInfo, CancellationToken, Task<IFilesystemItemData>> readItemDataFunc, ILogger logger)
        {
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));

            this._readItemDataFunc = async (fileInfo, cancellationToken) => await readItemDataFunc.Invoke(fileInfo, cancellationToken) is { } read ? new WrappedMetadata(read) : null;
        }

        /// <summary>
        /// A missing root is created, so an empty subtree gives an empty list. In that case nothing
        /// is marked dirty and no index file is written.
        /// </summary>
        public async Task<IReadOnlyList<IFilesystemItemMetadata>> GetMetadatasAndUpdateIndexFile(DirectoryInfo physicalRootDirectory, string indexedFileExtension, CancellationToken cancellationToken)
        {
            var indexFilePath = new FileInfo(Path.Combine(physicalRootDirectory.FullName, _indexFileName));

            (IReadOnlyList<IFilesystemItemMetadata> metadatas, bool indexDirty) results;
            try
            {
                if (!physicalRootDirectory.Exists)
                {
                    physicalRootDirectory.Create();
                    this._logger!.LogTrace(SerializationEventIds.FilesystemTreeTrace, $"FSIndex: Physical root {physicalRootDirectory.FullName} did not exist, so it was created.");
                }

                results = await this.GetMetadatas(physicalRootDirectory, indexedFileExtension, indexFilePath, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure in the scan lands here and is wrapped with a message about the index
                // file. This includes a single item that fails to parse (no read-error callback is
                // passed, so the error is rethrown) and cancellation.
                throw new InvalidOperationException($"Error while reading subtree index file {indexFilePath.Name}. Try deleting it; it will recreate itself.", ex);
            }

            // Dirty means at least one file was missing from the index or had a changed timestamp.
            if (results.indexDirty)
            {
                try
                {
                    // The rewritten index holds exactly the entries returned by this scan.
                    await WriteSubtreeIndex(indexFilePath, results.metadatas).ConfigureAwait(false);
                    this._logger!.LogTrace(SerializationEventIds.FilesystemTreeTrace, $"FSIndex: The index file {indexFilePath.FullName} was written.");
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Error while writing updated subtree index file {indexFilePath.FullName}. Try deleting it; it will recreate itself.", ex);
                }
            }

            return results.metadatas;
        }

        /// <summary>
        /// A missing root is reported as RootExists false; it is not created, and no metadata list
        /// is set. Queues are used because the callbacks are invoked from parallel tasks.
        /// </summary>
        public async Task<FilesystemSubtreeDiagnostics> GetDiagnostics(DirectoryInfo physicalRootDirectory, string indexedFileExtension, CancellationToken cancellationToken)
        {
            using (this._logger.BeginScope($"Subtree Diagnostics: {physicalRootDirectory.FullName}"))
            {
                this._logger.LogTrace("Fetching...");

                if (!physicalRootDirectory.Exists)
                {
                    return new FilesystemSubtreeDiagnostics
                    {
                        RootExists = false,
                    };
                }

                var indexFilePath = new FileInfo(Path.Combine(physicalRootDirectory.FullName, _indexFileName));

                var readErrors = new ConcurrentQueue<(Exception, FileInfo)>();
                var ignoredFiles = new ConcurrentQueue<FileInfo>();

                var results = new FilesystemSubtreeDiagnostics
                {
                    IgnoredFiles = ignoredFiles,
                    ReadErrors = readErrors,
                    RootExists = true,
                };

                // Despite its name, this holds a single task: the whole scan. Passing both
                // callbacks means parse failures are recorded instead of thrown.
                var tasks = this.GetMetadatas(
                    physicalRootDirectory,
                    indexedFileExtension,
                    indexFilePath,
                    onIgnoredFile: file => ignoredFiles.Enqueue(file),
                    onReadError: readError => readErrors.Enqueue(readError),
                    cancellationToken);

                results.ItemMetadataList = (await tasks.ConfigureAwait(false)).metadatas;

                this._logger.LogTrace("Acquired.");
                return results;
            }
        }

        /// <summary>
        /// The core scan shared by both public methods. It returns the metadata found plus whether
        /// the index needs rewriting. The order of the list is not fixed, because the parallel
        /// query is unordered.
        /// </summary>
        private async Task<(IReadOnlyList<IFilesystemItemMetadata> metadatas, bool indexDirty)> GetMetadatas(
            DirectoryInfo physicalRootDirectory,
            string indexedFileExtension,
            FileInfo indexFilePath,
            Action<FileInfo> onIgnoredFile = null,
            Action<(Exception, FileInfo)> onReadError = null,
            CancellationToken cancellationToken = default)
        {
            var updateIndex = false;

            // The index read is started before the files are listed and is awaited before any file
            // is matched against it.
            var indexTask = ReadSubtreeIndex(indexFilePath, cancellationToken);
            var fileInfos = physicalRootDirectory.EnumerateFiles("*", SearchOption.AllDirectories);

            var index = await indexTask.ConfigureAwait(false);

            // Each file becomes its own async task through an unordered parallel query, and all of
            // them are awaited together.
            var metadatas = (await Task.WhenAll(fileInfos.AsParallel().Select(async file =>
            {
                if (file.Extension.Equals(indexedFileExtension, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The lookup ignores case when the index came from a file. When there is
                        // no index file, the dictionary is empty and every file misses.
                        if (!index.TryGetValue(file.FullName, out var metadata))
                        {
                            // Several tasks may set this flag at once, but each one only ever sets
                            // it to true.
                            updateIndex = true;
                            if (indexFilePath != null && this._logger.IsEnabled(LogLevel.Trace))
                            {
                                this._logger.LogTrace(SerializationEventIds.FilesystemTreeTrace, $"FSIndex: {file.FullName} was not present in the index, so it will be added.");
                            }

                            return await this._readItemDataFunc.Invoke(file, cancellationToken).ConfigureAwait(false);
                        }

                        // Math.Abs means a file that looks older than its index entry also counts
                        // as changed. The tolerance is 2 s, or 20,000,000 ticks: a gap of 1.5 s
                        // reuses the entry, while a gap of 3 s re-reads the file.
                        var timeDifference = Math.Abs(file.LastWriteTimeUtc.Ticks - metadata.LastModified);
                        var tolerableLastModifiedTimeDifference = TimeSpan.FromSeconds(2).Ticks;

                        if (timeDifference > tolerableLastModifiedTimeDifference)
                        {
                            updateIndex = true;
                            if (indexFilePath != null && this._logger.IsEnabled(LogLevel.Trace))
                            {
                                this._logger.LogTrace(SerializationEventIds.FilesystemTreeTrace, $"FSIndex: {file.FullName} has been modified since being last indexed, so it will be updated. File: {file.LastWriteTimeUtc.Ticks}, Index: {metadata.LastModified}, difference: {timeDifference}, tolerable difference: {tolerableLastModifiedTimeDifference} ");
                            }

                            return await this._readItemDataFunc.Invoke(file, cancellationToken).ConfigureAwait(false);
                        }

                        // The reused entry includes its stored signature, and the file is not
                        // opened.
                        return metadata;
                    }
                    catch (Exception ex)
                    {
                        // With a callback, the error is recorded and the file is skipped by
                        // returning null below. Without one, the rethrow faults WhenAll and so the
                        // whole scan.
                        if (onReadError != null)
                        {
                            onReadError((ex, file));
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                else if (onIgnoredFile != null && file.FullName != indexFilePath.FullName)
                {
                    onIgnoredFile(file);
                }

                // Ignored files, files removed before they were read and recorded read errors become
                // null and are filtered out below.
                return null;
            })).ConfigureAwait(false)).Where(item => item != null).ToList();

            return (metadatas, updateIndex);
        }

        /// <summary>
        /// A missing index gives an empty dictionary, so every file is treated as new. A physical
        /// path listed twice in the file makes Add throw.
        /// </summary>
        private static async Task<IReadOnlyDictionary<string, IFilesystemItemMetadata>> ReadSubtreeIndex(FileInfo physicalPath, CancellationToken cancellationToken)
        {
            if (physicalPath == null || !physicalPath.Exists)
            {
                return new Dictionary<string, IFilesystemItemMetadata>();
            }

            var results = new Dictionary<string, IFilesystemItemMetadata>(StringComparer.OrdinalIgnoreCase);

            using (var fileStream = new FileStream(physicalPath.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096))
            using (var reader = new YamlReader(fileStream, 4096))
            {
                while (await reader.AdvanceToNextYamlDocumentAsync().ConfigureAwait(false))
                {
                    // Cancellation is checked once per YAML document, before that entry is parsed.
                    cancellationToken.ThrowIfCancellationRequested();
                    var metadata = new YamlItemMetadata();
                    await metadata.ReadYamlAsync(reader).ConfigureAwait(false);
                    results.Add(metadata.PhysicalPath, metadata);
                }
            }

            return results;
        }

        /// <summary>
        /// The old file is deleted and a new one is created with FileShare.None. The keys are
        /// written in the same order that ReadYamlAsync expects them: File, ID, Parent, Template,
        /// Path, Signature, Modified.
        /// </summary>
        private static async Task WriteSubtreeIndex(FileInfo physicalPath, IEnumerable<IFilesystemItemMetadata> metadatas)
        {
            if (physicalPath.Exists)
            {
                physicalPath.Delete();
            }

            using (var fileStream = new FileStream(physicalPath.FullName, FileMode.Create, FileAccess.Write, FileShare.None, 8192))
            using (var writer = new YamlWriter(fileStream, 8192))
            {
                await writer.WriteCommentAsync("Do not commit this file to source control or modify it. It is safe to delete; it will recreate itself.");

                foreach (var metadata in metadatas)
                {
                    await writer.WriteBeginNewDocumentAsync().ConfigureAwait(false);

                    await writer.WriteMapAsync($"File", metadata.PhysicalPath).ConfigureAwait(false);
                    // GUIDs use the "D" format and the invariant culture, which
                    // ReadExpectedGuidMapAsync reads back.
                    await writer.WriteMapAsync($"ID", metadata.Id.ToString("D", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                    await writer.WriteMapAsync($"Parent", metadata.ParentId.ToString("D", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                    await writer.WriteMapAsync($"Template", metadata.TemplateId.ToString("D", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                    await writer.WriteMapAsync($"Path", metadata.Path.ToPathString()).ConfigureAwait(false);
                    await writer.WriteMapAsync($"Signature", metadata.DataSignature).ConfigureAwait(false);
                    // Modified is stored as raw ticks so it can be compared directly with a file's
                    // LastWriteTimeUtc.Ticks.
                    await writer.WriteMapAsync($"Modified", metadata.LastModified.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
                }

                // Flushes the buffered YAML to the file before the streams are disposed.
                await fileStream.FlushAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Created empty for each YAML document in the index. Its properties can only be set by
        /// ReadYamlAsync.
        /// </summary>
        [DebuggerDisplay("{Id} {Path} [YAML - {PhysicalPath}]")]
        private class YamlItemMetadata : IFilesystemItemMetadata
        {
            public Guid Id { get; private set; }

            public Guid ParentId { get; private set; }

            public Guid TemplateId { get; private set; }

            public ItemPath Path { get; private set; }

            public string DataSignature { get; private set; }

            public string PhysicalPath { get; private set; }

            public long LastModified { get; private set; }

            public async Task ReadYamlAsync(YamlReader reader)
            {
                this.PhysicalPath = await reader.ReadExpectedMapAsync("File").ConfigureAwait(false);
                this.Id = await reader.ReadExpectedGuidMapAsync("ID").ConfigureAwait(false);
                this.ParentId = await reader.ReadExpectedGuidMapAsync("Parent").ConfigureAwait(false);
                this.TemplateId = await reader.ReadExpectedGuidMapAsync("Template").ConfigureAwait(false);
                this.Path = ItemPath.FromPathString(await reader.ReadExpectedMapAsync("Path").ConfigureAwait(false));
                this.DataSignature = await reader.ReadExpectedMapAsync("Signature").ConfigureAwait(false);
                // A value that does not parse leaves LastModified at 0. That differs from any
                // ordinary file time by far more than the tolerance, so the item is re-read and
                // the index rewritten.
                if (long.TryParse(await reader.ReadExpectedMapAsync("Modified").ConfigureAwait(false), out var modified))
                {
                    this.LastModified = modified;
                }
            }
        }

        /// <summary>
        /// An immutable copy of the seven metadata fields. It throws on null input, although the
        /// constructor's delegate passes it only non-null reads.
        /// </summary>
        private class WrappedMetadata : IFilesystemItemMetadata
        {
            public WrappedMetadata(IFilesystemItemMetadata wholeItem)
            {
                if (wholeItem == null) throw new ArgumentNullException(nameof(wholeItem));
                this.Id = wholeItem.Id;
                this.ParentId = wholeItem.ParentId;
                this.TemplateId = wholeItem.TemplateId;
                this.Path = wholeItem.Path;
                this.DataSignature = wholeItem.DataSignature;
                this.PhysicalPath = wholeItem.PhysicalPath;
                this.LastModified = wholeItem.LastModified;
            }

            public Guid Id { get; }

            public Guid ParentId { get; }

            public Guid TemplateId { get; }

            public ItemPath Path { get; }

            public string DataSignature { get; }

            public string PhysicalPath { get; }

            public long LastModified { get; }
        }
    }
}
