/*
 * Declares an asynchronous, cancellable step over the mutable list of per-subtree command builder
 * results.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Postprocessing
{
    public interface ICommandPostProcessor
    {
        Task PostProcessCommands(IList<CommandBuilderResult> subtreeResults, CancellationToken cancellationToken = default);
    }
}
