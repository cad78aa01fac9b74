/*
 * Declares an asynchronous, cancellable step that receives one read-only batch of item commands
 * and returns no result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Preprocessing
{
    public interface IExecutionPreprocessor
    {
        Task Preprocess(IReadOnlyList<IItemCommand> commandBatch, CancellationToken cancellationToken = default);
    }
}
