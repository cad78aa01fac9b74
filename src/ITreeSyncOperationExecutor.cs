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
    Task<(long add, long count, List<string> progressLogoutput)> ExecuteTreeSyncOperation(TreeSyncOperation operation, bool whatIf, bool performValidation, SyncDirection direction, CancellationToken cancellationToken);

    /// <summary>
    /// The result holds two counts and the lines written to the progress log.
    /// </summary>
    Task<(long add, long count, List<string> progressLogoutput)> ExecuteTreeSyncOperation(TreeSyncOperation operation, bool whatIf, bool performValidation, bool force, SyncDirection direction, CancellationToken cancellationToken);
  }
}
