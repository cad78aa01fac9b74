/*
 * Compares or syncs one tree operation: it loads both data stores, discovers the commands that
 * would update the destination, and runs them unless this is a what-if run. Optional filesystem
 * validation runs in the background while commands are discovered. Its result is awaited after
 * discovery and before any command runs, so a validation failure stops the run with nothing
 * applied. Timings are measured for three phases: prefetch, discovery and execution. The method
 * returns the node count, the command count and one item id per command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Client.Logging;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Sc;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Validation;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Package;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Query;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using Sitecore.ZalneVio.Serialization.Client.Filtering;

namespace Sitecore.ZalneVio.Serialization.Client
{
    public class TreeSyncOperationExecutor : ITreeSyncOperationExecutor
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;

        public TreeSyncOperationExecutor(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            this._logger = loggerFactory.CreateLogger<TreeSyncOperationExecutor>();
        }

        /// <summary>
        /// Forwards to the newer overload with force set to false, so both overloads behave the
        /// same.
        /// </summary>
        [Obsolete("Please use  public virtual async Task<(long NodesProcessed, long CommandsExecuted, List<string> processedItemsIds)> ExecuteTreeSyncOperation(TreeSyncOperation operation, bool whatIf, bool performValidation,bool force, SyncDirection direction, CancellationToken cancellationToken)")]
        public virtual async Task<(long NodesProcessed, long CommandsExecuted, List<string> processedItemsIds)> ExecuteTreeSyncOperation(TreeSyncOperation operation, bool whatIf, bool performValidation, SyncDirection direction, CancellationToken cancellationToken)
        {
            return await ExecuteTreeSyncOperation(operation, whatIf, performValidation, false, direction, cancellationToken);
        }

        public virtual async Task<(long NodesProcessed, long CommandsExecuted, List<string> processedItemsIds)> ExecuteTreeSyncOperation(TreeSyncOperation operation, bool whatIf, bool performValidation, bool force, SyncDirection direction, CancellationToken cancellationToken)
        {
            // The operation name becomes the logging scope, so every message below carries it.
            using (_logger.BeginScope(operation.Name))
            {
                var processedItemsIds = new List<string>();
                var watch = Stopwatch.StartNew();
                this._logger.LogConsoleVerbose($"Source: {operation.SourceDataStore}{Environment.NewLine}Destination: {operation.DestinationDataStore}", ConsoleColor.Cyan);
                this._logger.LogConsoleVerbose("Loading data...", ConsoleColor.Magenta);

                int itemsInSource;
                try
                {
                    // Initialize loads the source data and reports how many nodes it holds. That
                    // count is used only for the per-node prefetch timing.
                    itemsInSource = await operation.Initialize(cancellationToken);
                }
                catch (Exception e) when (e.InnerException is YamlFormatException yamlException)
                {
                    _logger.LogError(yamlException.Message);
                    if (yamlException.InnerException is InvalidOperationException ioException)
                    {
                        _logger.LogError(ioException.Message);
                    }

                    _logger.LogWarning("MANUAL FIX: delete + pull fresh copy, or hand editing");
                    _logger.LogWarning("Please fix your yml files to proceed with the serialization!");

                    // A malformed YAML file ends the operation as a no-op: zero nodes, zero
                    // commands and an empty id list.
                    return (0, 0, processedItemsIds);
                }

                var prefetchTime = watch.ElapsedMilliseconds;

                this._logger.LogConsoleVerbose($"Prefetched {itemsInSource} nodes.", ConsoleColor.Green);
                this._logger.LogConsoleVerbose($"> {prefetchTime}ms ({prefetchTime / (double)itemsInSource:F1}ms/node)", ConsoleColor.Gray);
                this._logger.LogConsoleVerbose(string.Empty);

                // Starts as an already-completed true result, so the await further down works the
                // same whether or not validation was requested.
                var validationTask = Task.FromResult(true);

                if (performValidation)
                {
                    // Validation runs on the thread pool with fix off and the data store cache
                    // trusted. It runs concurrently with command discovery and is only awaited
                    // after discovery has finished.
                    validationTask = Task.Run(() => ExecuteTreeSyncOperationValidation(operation, false, true, cancellationToken), cancellationToken);
                }

                this._logger.LogConsoleVerbose($"Discovering update commands for {operation.Subtrees.Count} subtrees...", ConsoleColor.Magenta);
                // For a push the first argument is true, and for any other direction it is false.
                var changes = await operation.DiscoverCommands(direction == SyncDirection.push, force, cancellationToken);
                var processingTime = watch.ElapsedMilliseconds - prefetchTime;

                _logger.LogInformation(string.Empty);

                // The capacity is the total number of commands across all results, so the queue
                // never has to grow.
                var executionQueue = new Queue<IItemCommand>(changes.Sum(c => c.Commands.Count));

                var commandCount = 0;
                long nodeCount = 0;
                foreach (var commandResult in changes)
                {
                    nodeCount += commandResult.NodesProcessed;
                    foreach (var command in commandResult.Commands)
                    {
                        CommandPrinter.PrintDiscoveredCommand(command, _logger);
                        // The expression parses as (command is RecycleCommand) != true. Every
                        // command except a recycle records its source item id, while a recycle
                        // records the parent id of its source item instead.
                        if (command is RecycleCommand != true)
                        {
                            processedItemsIds.Add(command.SourceItem.Value.Id.ToString());
                        }
                        else
                        {
                            processedItemsIds.Add(command.SourceItem.Value.ParentId.ToString());
                        }
                        executionQueue.Enqueue(command);
                        commandCount++;
                    }
                }

                if (commandCount > 0)
                {
                    _logger.LogInformation(string.Empty);
                }

                // This point is reached after the discovered commands have been printed but before
                // any are executed. Failed validation therefore throws here even on a what-if run,
                // and the destination is left untouched.
                if (!await validationTask.ConfigureAwait(false))
                {
                    throw new ValidationFailedException("Filesystem integrity validation found errors in serialized files! Use the validate command to fix these.");
                }

                // Execution is skipped for a what-if run or when discovery found nothing.
                var willExecuteCommands = !whatIf && executionQueue.Count > 0;

                this._logger.LogConsoleInformation($"Discovered {commandCount} changes after evaluating {nodeCount} total items.", ConsoleColor.Green);
                this._logger.LogConsoleVerbose($"> {processingTime}ms ({processingTime / (double)nodeCount:F1}ms/node).", ConsoleColor.Gray);
                _logger.LogInformation(string.Empty);

                if (willExecuteCommands)
                {
                    this._logger.LogConsoleInformation("Applying changes...", ConsoleColor.Green);
                    await operation.ExecuteCommands(executionQueue, cancellationToken);

                    // Execution time is what remains of the elapsed total after the two earlier
                    // phases. For example, with a total of 1000ms, a prefetch of 200ms and
                    // discovery of 300ms, execution took 500ms.
                    var executionTime = watch.ElapsedMilliseconds - processingTime - prefetchTime;

                    this._logger.LogConsoleInformation($"Changes have been applied to {operation.DestinationDataStore}.", ConsoleColor.Green);
                    this._logger.LogConsoleVerbose($"> {executionTime:F1}ms ({executionTime / (double)Math.Max(1, commandCount):F1}ms/command)", ConsoleColor.Gray);
                }

                watch.Stop();

                this._logger.LogConsoleVerbose(string.Empty);
                // Only a what-if run drops the words "and executed". A run with zero commands
                // still reports them as executed.
                this._logger.LogConsoleVerbose(
                    $"Operation complete. {nodeCount} items were evaluated and {commandCount} commands were discovered{(whatIf ? string.Empty : " and executed")} in {watch.ElapsedMilliseconds:F1}ms.",
                    ConsoleColor.Green);

                // Math.Max(1, …) keeps the divisor at least 1. With zero nodes or zero commands
                // the figure is the whole elapsed time, not a division by zero.
                this._logger.LogConsoleVerbose($"> {watch.ElapsedMilliseconds / (double)Math.Max(1, nodeCount):F1}ms/node overall", ConsoleColor.Gray);
                this._logger.LogConsoleVerbose($"> {watch.ElapsedMilliseconds / (double)Math.Max(1, commandCount):F1}ms/command overall", ConsoleColor.Gray);

                return (nodeCount, commandCount, processedItemsIds);
            }
        }

        /// <summary>
        /// Validation needs a filesystem store on one side of the operation. The source is checked
        /// first, then the destination, and an exception is thrown if neither side is a filesystem
        /// store.
        /// </summary>
        public virtual Task<bool> ExecuteTreeSyncOperationValidation(TreeSyncOperation operation, bool fix, bool trustDataStoreCache, CancellationToken cancellationToken = default)
        {
            var validator = new FilesystemValidator(_loggerFactory);

            var dataRepository = operation.SourceDataStore as FilesystemTreeDataStore
                                 ?? operation.DestinationDataStore as FilesystemTreeDataStore
                                 ?? throw new InvalidOperationException("No filesystem was involved in this TreeSyncOperation. Cannot validate filesystem integrity.");

            // Only subtrees that are filesystem specs are validated. Other TreeSpec kinds are
            // filtered out by OfType.
            return validator.ValidateSubtrees(operation.Subtrees.OfType<FilesystemTreeSpec>().ToList(), dataRepository, fix, trustDataStoreCache, cancellationToken);
        }
    }
}
