/*
 * Takes item commands from a dataflow source, groups them into fixed-size batches, runs each batch
 * through an ordered list of preprocessors and then passes it to a caller-supplied action. Each
 * batch gets a number on the way in, so its preprocessing and execution log scopes share one
 * label. Subclasses implement ExecuteCommands and can use the batch pipeline and Preprocess with
 * the logger given to the constructor.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using Sitecore.ZalneVio.Serialization.Client.Execution.Preprocessing;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Sitecore.ZalneVio.Serialization.Client.Execution
{
    public abstract class BaseCommandExecutor : ICommandExecutor
    {
        private readonly ILogger _logger;

        public abstract Task ExecuteCommands(ISourceBlock<IItemCommand> commands, IReadOnlyList<IExecutionPreprocessor> preprocessorPipeline, CancellationToken cancellationToken = default);

        protected BaseCommandExecutor(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Links four stages: batching, numbering, preprocessing of up to maxQueuedBatches batches
        /// at once, and processing. Processing has no MaxDegreeOfParallelism set, so it keeps the
        /// default of one and batches reach processAction one at a time. The returned task finishes
        /// when the source completes and the last batch has been processed.
        /// </summary>
        protected async Task ExecuteCommandsInSerialBatches(ISourceBlock<IItemCommand> allCommands, int batchSize, int maxQueuedBatches, IReadOnlyList<IExecutionPreprocessor> preprocessorPipeline, Func<IReadOnlyList<IItemCommand>, Task> processAction, CancellationToken cancellationToken)
        {
            // common max batch size
            var batchBlock = new BatchBlock<IItemCommand>(batchSize, new GroupingDataflowBlockOptions { CancellationToken = cancellationToken });

            // Counter shared by the numbering lambda, so batches are numbered from 1. When the
            // source completes, BatchBlock emits any remainder as a final smaller batch: 250
            // commands with batchSize 100 give batches 1 and 2 of 100 and batch 3 of 50.
            int batchNumber = 0;

            // number batches created
            var batchNumberBlock = new TransformBlock<IItemCommand[], (int, IItemCommand[])>((IItemCommand[] commandBatch) => { return (Interlocked.Increment(ref batchNumber), commandBatch); }, new ExecutionDataflowBlockOptions { CancellationToken = cancellationToken, BoundedCapacity = 1 });
            // Preprocessors may see different batches at the same time. TransformBlock keeps input
            // order by default, so batches still leave this block in their numbered order.
            var preprocessCommandsBlock = new TransformBlock<(int, IItemCommand[]), (int, IItemCommand[])>(async (commandBatch) =>
            {
                using (_logger.BeginScope($"Batch {commandBatch.Item1}"))
                {
                    _logger.LogTrace("Preprocessing...");
                    await Preprocess(commandBatch.Item2, preprocessorPipeline).ConfigureAwait(false);
                    _logger.LogTrace("Finish preprocessing.");
                    return commandBatch;
                }
            }, new ExecutionDataflowBlockOptions { CancellationToken = cancellationToken, BoundedCapacity = maxQueuedBatches, MaxDegreeOfParallelism = maxQueuedBatches });
            // Its bounded capacity applies back-pressure: once maxQueuedBatches batches wait here,
            // preprocessing stops handing on results until one finishes.
            var processCommandsBlock = new ActionBlock<(int, IItemCommand[])>(async (commandBatch) =>
            {
                using (_logger.BeginScope($"Batch {commandBatch.Item1}"))
                {
                    _logger.LogDebug("Executing...");
                    await processAction(commandBatch.Item2).ConfigureAwait(false);
                    _logger.LogDebug("Complete.");
                }
            }, new ExecutionDataflowBlockOptions { BoundedCapacity = maxQueuedBatches, CancellationToken = cancellationToken });

            // Completion and faults pass from each block to the next. Awaiting only the last
            // block's Completion therefore covers the whole chain.
            var dataflowLinkOptions = new DataflowLinkOptions { PropagateCompletion = true };
            allCommands.LinkTo(batchBlock, dataflowLinkOptions);
            batchBlock.LinkTo(batchNumberBlock, dataflowLinkOptions);
            batchNumberBlock.LinkTo(preprocessCommandsBlock, dataflowLinkOptions);
            preprocessCommandsBlock.LinkTo(processCommandsBlock, dataflowLinkOptions);

            await processCommandsBlock.Completion.ConfigureAwait(false);
        }

        /// <summary>
        /// Awaits each preprocessor in list order on the same batch before starting the next. A
        /// null pipeline skips preprocessing, and an exception from a preprocessor reaches the
        /// caller.
        /// </summary>
        protected async Task Preprocess(IReadOnlyList<IItemCommand> commandBatch, IReadOnlyList<IExecutionPreprocessor> preprocessorPipeline)
        {
            if (preprocessorPipeline is not null)
            {
                using (_logger.BeginScope(nameof(Preprocess)))
                {
                    foreach (var preprocessor in preprocessorPipeline)
                    {
                        await preprocessor.Preprocess(commandBatch).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
