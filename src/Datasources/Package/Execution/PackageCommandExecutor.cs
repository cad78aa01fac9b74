/*
 * Writes items into an item package for one database as the target of a sync. Commands come from a
 * dataflow source and pass through the preprocessor pipeline and the base class's batching. The
 * commands in each batch are then applied one after another to the package. Only CreateCommand is
 * handled. A create writes the command's item data, carrying the source item's signature, to the
 * package and logs the physical path the package returns; it then clears that data on the command.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Execution;
using Sitecore.ZalneVio.Serialization.Client.Execution;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using Sitecore.ZalneVio.Serialization.Client.Execution.Preprocessing;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Package.Execution
{
    // Write operation
    public class PackageCommandExecutor : BaseCommandExecutor
    {
        private readonly IItemPackage _package;
        private readonly string _database;
        private readonly ILogger _logger;

        /// <summary>
        /// A null package or logger, or a null or blank database name, fails here instead of at the
        /// first write.
        /// </summary>
        public PackageCommandExecutor(IItemPackage package, string database, ILogger<PackageCommandExecutor> logger) : base(logger)
        {
            _package = package ?? throw new ArgumentNullException(nameof(package));
            _database = database.ThrowIfNullOrWhiteSpace(nameof(database));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Both arguments are checked before any work starts. The batching itself, with the fixed
        /// settings 26 and 4, belongs to ExecuteCommandsInSerialBatches; inside one batch the
        /// commands are awaited one at a time, so package writes within a batch never overlap.
        /// </summary>
        public override async Task ExecuteCommands(ISourceBlock<IItemCommand> commands, System.Collections.Generic.IReadOnlyList<IExecutionPreprocessor> preprocessorPipeline, CancellationToken cancellationToken = default)
        {
            commands.ThrowIfNull(nameof(commands));
            preprocessorPipeline.ThrowIfNull(nameof(preprocessorPipeline));
            await this.ExecuteCommandsInSerialBatches(
                commands,
                26,
                4,
                preprocessorPipeline,
                async commandBatch =>
                {
                    foreach(var command in commandBatch)
                    {
                        await this.ExecuteCommand(command, cancellationToken).ConfigureAwait(false);
                    }
                },
                cancellationToken)
                .ConfigureAwait(false);
        }

        private async Task ExecuteCommand(IItemCommand command, CancellationToken cancellationToken)
        {
            // Dispatch is by runtime type; a CreateCommand is the only type that leads to a write.
            if(command is CreateCommand createCommand)
            {
                // A create with no item data has nothing to write. A CreateCommand that has
                // already run here also looks like this, because its data is cleared below.
                if(createCommand.SourceItemData == null)
                {
                    throw new InvalidOperationException($"Received {nameof(CreateCommand)} to execute without {nameof(CreateCommand.SourceItemData)}");
                }

                // The written data takes its signature from the command's source item, so what
                // goes into the package carries that item's signature.
                createCommand.SourceItemData.DataSignature = command.SourceItem.Value.DataSignature;
                using (_logger.BeginWriteItem(true, createCommand.SourceItemData))
                {
                    // The package picks the physical path and returns it; here it is used only for
                    // the log entry.
                    var physicalPath = await this._package.WriteItemData(_database, createCommand.SourceItemData, cancellationToken).ConfigureAwait(false);
                    _logger.CreateItem(createCommand.SourceItemData, physicalPath);
                }

                // Avoid accidentally invoking Create twice by means of running twice through the pipeline,
                // resulting in double-create when target and filesystem are not aligned but do not actually need change.
                // This is a noop when the first round of the pipeline is skipped b/c of alignment.
                createCommand.SourceItemData = null;
                return;
            }

            // Any command that is not a create ends the run with this exception, naming the full
            // type.
            throw new InvalidOperationException($"{nameof(PackageCommandExecutor)} does not know how to process received command type {command.GetType().FullName}.");
        }
    }
}
