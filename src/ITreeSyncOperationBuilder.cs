/*
 * Declares a fluent builder for TreeSyncOperation: each setter returns the builder so calls can be
 * chained, and Build produces the operation from the name, source and destination stores, subtrees
 * and command executor supplied.
 */
using System.Collections.Generic;
using Sitecore.ZalneVio.Serialization.Client.Execution;
using Sitecore.ZalneVio.Serialization.Client.Query;

namespace Sitecore.ZalneVio.Serialization.Client
{
  public interface ITreeSyncOperationBuilder
  {
    ITreeSyncOperationBuilder SetName(string name);

    ITreeSyncOperationBuilder SetSourceDataStore(ITreeDataStore sourceDataStore);

    ITreeSyncOperationBuilder SetDestinationDataStore(ITreeDataStore destinationDataStore);

    ITreeSyncOperationBuilder SetSubtrees(IEnumerable<TreeSpec> subtrees);

    ITreeSyncOperationBuilder SetCommandExecutor(ICommandExecutor commandExecutor);

    TreeSyncOperation Build();
  }
}
