/*
 * Coordinates one sync between a source store and an optional destination store. It first
 * initializes both stores, then discovers commands for each subtree in parallel. Next, the
 * combined results go through a fixed sequence of post-processors: moved-subtree detection,
 * moved-item validation, then update-command building. Queued commands are then streamed through a
 * dataflow buffer to the executor, together with a preprocessor that fetches data for created
 * items. Without a destination store, neither pipeline is built, and discovery is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.CommandsOrdering.Interfaces;
using Sitecore.ZalneVio.Serialization.Client.Comparison;
using Sitecore.ZalneVio.Serialization.Client.Execution;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using Sitecore.ZalneVio.Serialization.Client.Execution.Preprocessing;
using Sitecore.ZalneVio.Serialization.Client.Postprocessing;
using Sitecore.ZalneVio.Serialization.Client.Query;

namespace Sitecore.ZalneVio.Serialization.Client
{
    public class TreeSyncOperation
    {
        private readonly List<IExecutionPreprocessor> _executionPreprocessorPipeline;
        private readonly ICommandsOrderingProvider _commandsOrderingProvider;
        private readonly ILoggerFactory _loggerFactory;

        public IList<TreeSpec> Subtrees { get; } = new List<TreeSpec>();

        /// <summary>
        /// Name and executor may be null. The subtree sequence is copied once here, so later
        /// changes to the caller's sequence are not seen.
        /// </summary>
        public TreeSyncOperation(
            string name,
            ITreeDataStore sourceDataStore,
            ITreeDataStore destinationDataStore,
            IEnumerable<TreeSpec> subtrees,
            ILoggerFactory loggerFactory,
            ICommandsOrderingProvider commandsOrderingProvider,
            ICommandExecutor commandExecutor = null)
        {
            _commandsOrderingProvider = commandsOrderingProvider;
            Name = name;
            SourceDataStore = sourceDataStore;
            DestinationDataStore = destinationDataStore;
            CommandExecutor = commandExecutor;
            _loggerFactory = loggerFactory;

            ((List<TreeSpec>)Subtrees).AddRange(subtrees);

            // Both pipelines are set only here. With a null destination they stay null, and
            // `ExecuteCommands` then passes a null preprocessor list to the executor.
            if (DestinationDataStore != null)
            {
                DiscoveryPostProcessorPipeline = new List<ICommandPostProcessor>
                {
                    new MovedItemSubtreeDetectorPostProcessor(loggerFactory.CreateLogger<MovedItemSubtreeDetectorPostProcessor>()),
                    new MovedItemValidatorPostProcessor(loggerFactory),
                    new ItemUpdateCommandBuilderPostProcessor(new ItemComparer(), sourceDataStore, destinationDataStore, loggerFactory.CreateLogger<ItemUpdateCommandBuilderPostProcessor>()),
                };

                _executionPreprocessorPipeline = new List<IExecutionPreprocessor>
                {
                    new CreatedItemDataFetcherPreprocessor(sourceDataStore, loggerFactory.CreateLogger<CreatedItemDataFetcherPreprocessor>()),
                };
            }
        }

        public string Name { get; set; }

        public ITreeDataStore SourceDataStore { get; }

        public ITreeDataStore DestinationDataStore { get; }

        public ICommandExecutor CommandExecutor { get; }

        public IList<ICommandPostProcessor> DiscoveryPostProcessorPipeline { get; }
        
        public IList<IExecutionPreprocessor> ExecutionPreprocessorPipeline => _executionPreprocessorPipeline;

        public async Task<int> Initialize(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Both stores start in parallel; the result is the sum of their two counts (a missing
            // destination counts 0). If either fails, the awaited task throws.
            return (await Task.WhenAll(
                new List<Task<int>>
                {
                    Task.Run(() => SourceDataStore.Initialize(cancellationToken), cancellationToken),
                    Task.Run(() => DestinationDataStore?.Initialize(cancellationToken) ?? Task.FromResult(0), cancellationToken),
                })).Sum();
        }

        [System.Obsolete("Use DiscoverCommands(bool applyAllowedPushOperations, bool force, CancellationToken cancellationToken = default) instead.")]
        public Task<CommandBuilderResult[]> DiscoverCommands(bool applyAllowedPushOperations, CancellationToken cancellationToken = default(CancellationToken))
        {
            return this.DiscoverCommands(applyAllowedPushOperations, false, cancellationToken);
        }

        [System.Obsolete("Use DiscoverCommands(bool applyAllowedPushOperations, IEnumerable<TreeSpec> subtrees, bool force, CancellationToken cancellationToken = default) instead.")]
        public async Task<CommandBuilderResult[]> DiscoverCommands(bool applyAllowedPushOperations, IEnumerable<TreeSpec> subtrees, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await this.DiscoverCommands(applyAllowedPushOperations, subtrees, false, cancellationToken);
        }

        public Task<CommandBuilderResult[]> DiscoverCommands(bool applyAllowedPushOperations, bool force, CancellationToken cancellationToken = default(CancellationToken))
        {
            return this.DiscoverCommands(applyAllowedPushOperations, this.Subtrees, force, cancellationToken);
        }

        /// <summary>
        /// All subtree tasks share a single command builder. `Task.WhenAll` returns the results in
        /// the same order as `subtrees`.
        /// </summary>
        public async Task<CommandBuilderResult[]> DiscoverCommands(bool applyAllowedPushOperations, IEnumerable<TreeSpec> subtrees, bool force, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (DestinationDataStore == null)
            {
                throw new InvalidOperationException("Cannot discover commands when DestinationDataStore is null.");
            }

            var commandBuilder = new TreeCongruencyCommandBuilder(applyAllowedPushOperations, _commandsOrderingProvider, _loggerFactory);

            var results = await Task.WhenAll(subtrees.Select(subtree => Task.Run(() => DiscoverCommands(subtree, commandBuilder, force, cancellationToken), cancellationToken))).ConfigureAwait(false);

            // Post-processing starts only after every subtree has been discovered, because each
            // step receives the whole result array together.
            await PostProcessCommands(results, cancellationToken).ConfigureAwait(false);

            return results;
        }

        /// <summary>
        /// Drains the caller's queue, leaving it empty. An empty queue returns without calling the
        /// executor at all.
        /// </summary>
        public async Task ExecuteCommands(Queue<IItemCommand> commands, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (this.CommandExecutor == null)
            {
                throw new InvalidOperationException("Executor was not set; cannot execute commands");
            }

            if (commands.Count == 0)
            {
                return;
            }

            var buffer = new BufferBlock<IItemCommand>();
            // The executor is started before anything is posted, so it can consume commands while
            // they are still being queued.
            var executorTasks = this.CommandExecutor.ExecuteCommands(buffer, this._executionPreprocessorPipeline, cancellationToken);

            while (commands.Count > 0)
            {
                buffer.Post(commands.Dequeue());
            }

            // Completing the buffer marks the end of input; consumers waiting for more commands
            // can only finish once this is set.
            buffer.Complete();

            await executorTasks.ConfigureAwait(false);
        }

        private async Task PostProcessCommands(IList<CommandBuilderResult> discoveryResults, CancellationToken cancellationToken)
        {
            // The steps run one after another in list order, so each step sees the changes made by
            // the previous ones.
            foreach (var step in this.DiscoveryPostProcessorPipeline)
            {
                await step.PostProcessCommands(discoveryResults, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<CommandBuilderResult> DiscoverCommands(TreeSpec subtree, TreeCongruencyCommandBuilder commandBuilder, bool force, CancellationToken cancellationToken)
        {
            return await commandBuilder.GenerateCommands(subtree, this.SourceDataStore, this.DestinationDataStore, force, cancellationToken).ConfigureAwait(false);
        }
    }
}
