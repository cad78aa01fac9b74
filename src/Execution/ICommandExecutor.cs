/*
 * Declares running item commands taken from a TPL Dataflow source block through a read-only list
 * of preprocessors, as one awaitable, cancellable task.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using Sitecore.ZalneVio.Serialization.Client.Execution.Preprocessing;

namespace Sitecore.ZalneVio.Serialization.Client.Execution
{
    public interface ICommandExecutor
    {
        Task ExecuteCommands(ISourceBlock<IItemCommand> commands, IReadOnlyList<IExecutionPreprocessor> preprocessorPipeline, CancellationToken cancellationToken = default);
    }
}
