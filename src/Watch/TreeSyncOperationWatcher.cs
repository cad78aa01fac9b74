/*
 * Ties one tree sync operation to the shared Sitecore history watcher: each batch of changes is
 * filtered to the operation's database and subtrees, and the affected items are then pulled by
 * discovering and executing commands. A rename or move, or an added item that is already in the
 * destination store, switches to a full pull over all subtrees with both stores fully reloaded.
 * Otherwise only the touched subtrees are searched and only the changed items' cache entries are
 * refreshed. The one-shot filesystem watcher is paused while a batch is handled and restarted
 * afterwards, even on failure.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Watch
{
    public class TreeSyncOperationWatcher : IDisposable
    {
        private readonly OneShotFilesystemWatcher _filesystemWatcher;
        private readonly ILogger<TreeSyncOperationWatcher> _logger;
        private readonly string _databaseName;
        private readonly TreeSyncOperation _operation;
        private readonly SitecoreWatcher _sitecoreWatcher;

        public TreeSyncOperationWatcher(string databaseName, TreeSyncOperation operation, SitecoreWatcher sitecoreInstanceWatcher, ILoggerFactory loggerFactory, ISerializationFormatter serializationFormatter)
        {
            _databaseName = databaseName.ThrowIfNullOrWhiteSpace(nameof(databaseName));
            _operation = operation ?? throw new ArgumentNullException(nameof(operation));

            loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = loggerFactory.CreateLogger<TreeSyncOperationWatcher>();

            // Watches only the operation's filesystem subtrees, and only files with the
            // formatter's extension.
            _filesystemWatcher = new OneShotFilesystemWatcher(operation.Subtrees.OfType<FilesystemTreeSpec>(), $"*{serializationFormatter.Extension}");
            _sitecoreWatcher = sitecoreInstanceWatcher ?? throw new ArgumentNullException(nameof(sitecoreInstanceWatcher));
        }

        public async Task StartWatching(bool allowFilesystemChanges, CancellationTokenSource cancellationTokenSource)
        {
            var watchers = new List<Task>(2);

            // The filesystem watcher is started only when filesystem changes are not allowed;
            // otherwise only Sitecore is watched.
            if (!allowFilesystemChanges)
                watchers.Add(_filesystemWatcher.StartWatching(cancellationTokenSource));

            watchers.Add(_sitecoreWatcher.RegisterWatcher(HandleSitecoreUpdate));

            // Finishes once all started watchers have finished, rethrowing any failure among them.
            await Task.WhenAll(watchers).ConfigureAwait(false);
        }

        public void Dispose()
        {
            _filesystemWatcher?.Dispose();
            // The Sitecore watcher is disposed here too, which cancels and disposes its token
            // source.
            _sitecoreWatcher?.Dispose();
        }

        /// <summary>
        /// Yields each subtree at most once, lazily, in the order it is first reached: entries /a/x
        /// and /a/y that both fall under subtree A produce A a single time. An entry without an old
        /// path is matched on its current path alone.
        /// </summary>
        protected static IEnumerable<TreeSpec> ConvertHistoryToTreeSpecs(IEnumerable<HistoryEntry> historyEntries, IList<TreeSpec> allSubtrees)
        {
            var knownTrees = new HashSet<TreeSpec>();

            foreach (var eachEntry in historyEntries)
            {
                var entryPath = ItemPath.FromPathString(eachEntry.Path);
                var oldPath = eachEntry.OldPath != null ? ItemPath.FromPathString(eachEntry.OldPath) : entryPath;

                foreach (TreeSpec eachSubtree in allSubtrees)
                {
                    if (knownTrees.Contains(eachSubtree))
                        continue;

                    if (eachSubtree.IncludesPath(entryPath) || eachSubtree.IncludesPath(oldPath))
                    {
                        knownTrees.Add(eachSubtree);
                        yield return eachSubtree;
                    }
                }
            }
        }

        protected virtual void PrintDiscoveredCommands(IEnumerable<IItemCommand> commands)
        {
            foreach (var eachCommand in commands)
                _logger.LogInformation(eachCommand.ToString());
        }

        /// <summary>
        /// Filtering happens first, so a batch with nothing relevant returns before the filesystem
        /// watcher is paused.
        /// </summary>
        private async Task HandleSitecoreUpdate(IReadOnlyList<HistoryEntry> changes, CancellationToken cancellationToken)
        {
            // Materialized because the list is walked by several later steps.
            var includedChanges = FindIncludedHistoryEntries(changes).ToList();

            if (includedChanges.Count == 0)
                return;

            try
            {
                // Stays paused for the whole handling, including cache reloads and command
                // execution; the finally block restarts it on success or failure.
                _filesystemWatcher.PauseWatching();

                using (_logger.BeginScope(_operation.Name))
                {
                    _logger.LogTrace($"Handling updates for {includedChanges.Count} items... {string.Join(Environment.NewLine, includedChanges.Select(c => $"{c.Path} {c.ChangeType}"))}");

                    // Source caches are refreshed after the move check and before discovery, so
                    // commands are discovered against current source data.
                    var needsFullPull = await DetectMovesOrRenames(includedChanges, cancellationToken).ConfigureAwait(false);
                    await ReinitializeSourceDataStoreCaches(includedChanges, needsFullPull, cancellationToken).ConfigureAwait(false);

                    // A full pull searches every subtree; otherwise only the subtrees holding a
                    // changed path or old path are searched.
                    var targetTrees = needsFullPull ? _operation.Subtrees : ConvertHistoryToTreeSpecs(includedChanges, _operation.Subtrees);
                    // Push operations are not applied, and the commands of all discovered results
                    // are flattened into one queue that is first printed and then executed.
                    var discoveredCommands = new Queue<IItemCommand>((await _operation.DiscoverCommands(applyAllowedPushOperations: false, targetTrees, cancellationToken).ConfigureAwait(false)).SelectMany(c => c.Commands));
                    _logger.LogTrace($"Discovered {discoveredCommands.Count} commands.");

                    if (discoveredCommands.Count > 0)
                    {
                        PrintDiscoveredCommands(discoveredCommands);
                        _logger.LogTrace("Executing commands...");
                        await _operation.ExecuteCommands(discoveredCommands, cancellationToken).ConfigureAwait(false);

                        // After a move or rename the destination cache is reloaded whole;
                        // otherwise only the changed items are refreshed, each by path and id.
                        if (needsFullPull)
                        {
                            _logger.LogTrace("Reloading destination data store caches (move or rename)...");
                            await _operation.DestinationDataStore.Initialize(cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            _logger.LogTrace("Reinitializing destination data store caches...");
                            await _operation.DestinationDataStore.Reinitialize(includedChanges.Select(change => new ItemSpec(change.Path, change.Id)), cancellationToken);
                        }
                    }
                }
            }
            finally
            {
                _filesystemWatcher.RestartWatching();
            }
        }

        private IEnumerable<HistoryEntry> FindIncludedHistoryEntries(IEnumerable<HistoryEntry> input)
        {
            foreach (var eachEntry in input)
            {
                // Database names are compared ignoring case, so Master matches master.
                if (!eachEntry.Database.Equals(_databaseName, StringComparison.OrdinalIgnoreCase))
                {
                    using (_logger.BeginScope(_databaseName))
                        _logger.LogTrace($"[X] {eachEntry.Path} ({eachEntry.ChangeType}) (wrong database {eachEntry.Database})");

                    continue;
                }

                var path = ItemPath.FromPathString(eachEntry.Path);
                var oldPath = eachEntry.OldPath != null ? ItemPath.FromPathString(eachEntry.OldPath) : null;

                // An entry counts if any subtree holds its new path or its old path, so an item
                // moved out of a serialized tree is still handled.
                bool includedByTree = _operation.Subtrees.Any(t => t.IncludesPath(path) || (oldPath != null && t.IncludesPath(oldPath)));

                if (includedByTree)
                    yield return eachEntry;
                else
                    using (_logger.BeginScope(_databaseName))
                        _logger.LogDebug($"[X] {_databaseName}:{eachEntry.Path} ({eachEntry.ChangeType}) (not serialized)");
            }
        }

        /// <summary>
        /// A rename or a move forces a full pull. Added items are also looked up by id in the
        /// destination store, and any that is already there is treated as a move and forces a full
        /// pull too; a new item is refreshed on its own.
        /// </summary>
        private async Task<bool> DetectMovesOrRenames(IEnumerable<HistoryEntry> changes, CancellationToken cancellationToken)
        {
            var needsFullPull = false;
            var query = new List<ItemSpec>();

            foreach (var eachChange in changes)
            {
                if (eachChange.ChangeType == HistoryActions.Rename || eachChange.ChangeType == HistoryActions.Move)
                {
                    needsFullPull = true;
                    // Once a rename or move is seen, no further entries need checking.
                    break;
                }

                // Added ids are collected only until a rename or move is found; any collected
                // before the break are never queried.
                if (eachChange.ChangeType == HistoryActions.Add)
                    query.Add(new ItemSpec(eachChange.Id));
            }

            if (!needsFullPull && query.Count > 0)
            {
                // Example: a batch holding an add of X and another change to Y queries only X; if
                // the destination store returns a node for X, then X already existed and a full
                // pull follows.
                var queryResults = await _operation.DestinationDataStore.GetTreeNodes(query, cancellationToken).ConfigureAwait(false);

                // Ids that are not found give null entries, so any non-null result means an added
                // item was already stored.
                if (queryResults.Any(item => item != null))
                    needsFullPull = true;
            }

            return needsFullPull;
        }

        private async Task ReinitializeSourceDataStoreCaches(IReadOnlyList<HistoryEntry> changes, bool needsFullPull, CancellationToken cancellationToken)
        {
            // A full pull reloads the whole source store; otherwise only the changed items are
            // refreshed, each by path and id.
            if (needsFullPull)
            {
                _logger.LogTrace("Reloading source data store caches (move or rename)...");
                await _operation.SourceDataStore.Initialize(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _logger.LogTrace("Reinitializing source data store caches...");
                await _operation.SourceDataStore.Reinitialize(changes.Select(change => new ItemSpec(change.Path, change.Id)), cancellationToken);
            }
        }
    }
}
