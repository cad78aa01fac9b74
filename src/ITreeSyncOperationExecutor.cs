using System;
using Sitecore.ZalneVio.Configuration.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client
{
  public interface ITreeSyncOperationExecutor
  {
    /// <summary>
    /// This overload has no force flag. The overload below takes the same arguments plus force.
    /// </summary>
    [Obsolete]
    Task<(long NodesProcessed, long CommandsExecuted, List<string> processedItemsIds)> ExecuteTreeSyncOperation(TreeSyncOperation operation, bool whatIf, bool performValidation, SyncDirection direction, CancellationToken cancellationToken);

    /// <summary>
    /// The result holds the nodes processed, the commands executed and the IDs of the processed items.
    /// </summary>
    Task<(long NodesProcessed, long CommandsExecuted, List<string> processedItemsIds)> ExecuteTreeSyncOperation(TreeSyncOperation operation, bool whatIf, bool performValidation, bool force, SyncDirection direction, CancellationToken cancellationToken);
  }
}
