/*
 * Compares a source and a destination item tree and builds the commands (create, move, rename,
 * update, recycle) that would make the destination match the source inside the part of the tree a
 * TreeSpec covers. A single-item spec is handled with direct lookups. Every other scope is walked
 * breadth-first over the source. Each visited node, with its filtered children, is posted into a
 * batching dataflow pipeline. The pipeline looks the nodes up in the destination by id and appends
 * per-node commands and orphan recycle commands to two shared lists. After the pipeline drains,
 * recycles of moved items are dropped, the remaining commands are ordered by the injected
 * provider, and recycles are appended last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.CommandsOrdering.Interfaces;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client
{
  public class TreeCongruencyCommandBuilder
  {
    private readonly ICommandsOrderingProvider _commandsOrderingProvider;
    /// <summary>
    /// When false, every item is treated as allowing create, update and delete, so no push-rule
    /// filtering happens in command generation or orphan handling.
    /// </summary>
    private readonly bool _applyAllowedPushOperations;
    private readonly ILogger _logger;

    [Obsolete("Please use TreeCongruencyCommandBuilder(bool applyAllowedPushOperations, ICommandsOrderingProvider commandsOrderingProvider, ILoggerFactory loggerFactory)")]
    public TreeCongruencyCommandBuilder(bool applyAllowedPushOperations, ICommandsOrderingProvider commandsOrderingProvider)
    {
      // This constructor leaves _logger null, which is why the warning in TryFetchRootNode uses a
      // null-conditional call.
      _applyAllowedPushOperations = applyAllowedPushOperations;
      _commandsOrderingProvider = commandsOrderingProvider;
    }

    public TreeCongruencyCommandBuilder(bool applyAllowedPushOperations, ICommandsOrderingProvider commandsOrderingProvider, ILoggerFactory loggerFactory)
    {
      _applyAllowedPushOperations = applyAllowedPushOperations;
      _commandsOrderingProvider = commandsOrderingProvider;
      _logger = loggerFactory.CreateLogger<TreeCongruencyCommandBuilder>();
    }

    [Obsolete]
    public async Task<CommandBuilderResult> GenerateCommands(TreeSpec subtree,
      ITreeDataStore sourceDataStore,
      ITreeDataStore destinationDataStore,
      CancellationToken cancellationToken = default)
    {
      // Delegates with force set to false, so a missing source root throws SourceMissingException
      // instead of being tolerated.
      return await this.GenerateCommands(subtree, sourceDataStore, destinationDataStore, false, cancellationToken);
    }
    
    /// <summary>
    /// Compares a subtree from two IItemTreeNode hierarchies and creates commands to move the destination to be congruent with the source.
    /// </summary>
    /// <param name="subtree">The tree to scan when comparing the source and destination (for performance reasons, only compares a subtree, specified by path, plus its related parents)</param>
    /// <param name="sourceDataStore">Source tree hierarchy (reference)</param>
    /// <param name="destinationDataStore">Destination tree hierarchy that will have commands applied to make it match the source tree</param>
    /// <param name="force">If true and root items are not found - empty relevant trees are treated as equal</param>
    /// <param name="cancellationToken">Cancellation token to force the process to cancel in a trigger scenario</param>
    /// <returns>Ordered list of commands to be applied to the commands onto destination to make it congruent with the source.</returns>
    public async Task<CommandBuilderResult> GenerateCommands(TreeSpec subtree, ITreeDataStore sourceDataStore, ITreeDataStore destinationDataStore, bool force, CancellationToken cancellationToken = default)
    {
      if (subtree == null)
      {
        throw new ArgumentNullException(nameof(subtree));
      }

      if (sourceDataStore == null)
      {
        throw new ArgumentNullException(nameof(sourceDataStore));
      }

      if (destinationDataStore == null)
      {
        throw new ArgumentNullException(nameof(destinationDataStore));
      }

      if (subtree.Scope == TreeScope.SingleItem)
      {
        // The source root is found by path and throws here if it is missing and force is false;
        // with force it can come back null.
        var sourceRootNode = await this.TryFetchRootNode(subtree, sourceDataStore, force, cancellationToken);

        // The destination counterpart is looked up by the source item's id rather than its path,
        // so an item that was moved or renamed in the destination is still matched and gets move
        // or rename commands instead of a create.
        var sourceRootMetadataTask =
          sourceRootNode != null ? FetchRootMetadata(sourceRootNode.Value, destinationDataStore, cancellationToken) : null;
        
        // This path lookup is started before either task is awaited, so both destination queries
        // run concurrently. Its result is only used when the source is missing.
        var destinationRootNode = FetchRootMetadata(subtree, destinationDataStore, cancellationToken);
        
        // With force and no source root, whatever sits at the spec path in the destination is
        // recycled; if nothing is there either, the trees count as equal and no commands are
        // returned.
        if (sourceRootNode == null)
        {
          if (await destinationRootNode == null)
          {
            return new CommandBuilderResult(subtree, new List<IItemCommand>(), 1);
          }
          
          return new CommandBuilderResult(subtree, new List<IItemCommand>() { new RecycleCommand(await destinationRootNode) }, 1);
        }
        
        var list = this.GenerateCommandsForNode(sourceRootNode, await sourceRootMetadataTask, subtree).ToList();
        
        return new CommandBuilderResult(subtree, list, 1);
      }
      else
      {
        return await this.GenerateCommandsForTree(subtree, sourceDataStore, destinationDataStore, force, cancellationToken).ConfigureAwait(false);
        
      }
    }

    /// <summary>
    /// The walk and the command calculation overlap: this loop fetches source children while the
    /// dataflow looks up destination nodes for earlier batches. Commands are only read from the
    /// shared lists after CompletionTask finishes.
    /// </summary>
    private async Task<CommandBuilderResult> GenerateCommandsForTree(TreeSpec subtree, ITreeDataStore sourceDataStore, ITreeDataStore destinationDataStore, bool force, CancellationToken cancellationToken)
    {
      // Only these two scopes descend past the first level; any other scope reaching here stops
      // after the root's children.
      var recursive = subtree.Scope == TreeScope.ItemAndDescendants || subtree.Scope == TreeScope.ChildrenOnly;
      long nodesProcessed = 0;
      var processQueue = new Queue<IItemTreeNode>();
      var commands = new List<IItemCommand>();
      var recycleCommands = new List<IItemCommand>();
      var stop = false;

      var dataflow = this.CreateProcessDataflow(subtree, destinationDataStore, commands, recycleCommands, cancellationToken);

      // Only roots that the spec itself includes are queued; with ChildrenOnly scope the roots are
      // the children of the spec path, so the path item is not compared.
      foreach (var rootItem in (await this.FetchRootSourceNodes(subtree, sourceDataStore, force, cancellationToken)).Where(rootItem => subtree.IncludesPath(rootItem.Value.Path)))
      {
        processQueue.Enqueue(rootItem);
      }

      // On cancellation the loop breaks early, but the dataflow blocks share the token. Awaiting
      // their completion then surfaces the cancellation instead of returning a partial command
      // list.
      while (processQueue.Count > 0)
      {
        if (cancellationToken.IsCancellationRequested)
        {
          break;
        }

        var currentNode = processQueue.Dequeue();
        
        // Increment our counter of nodes processed
        nodesProcessed++;

        // Children are fetched for every dequeued node, including the last level that is not
        // expanded further, because the dataflow needs each node's source children to find
        // orphaned destination children under it.
        var childItems = await GetChildNodesAndEnsureUniqueNames(currentNode, subtree, cancellationToken).ConfigureAwait(false);
        dataflow.InputQueue.Post(new TraversalNode() { RootNode = currentNode, ChildNodes = childItems });

        // After the first node in a non-recursive walk, later nodes are still posted for
        // comparison, but their children are not queued. For example, with a root having children
        // A and B, only the root, A and B are visited.
        if (stop) { continue; }
        foreach (var child in childItems) { processQueue.Enqueue(child); }
        
        if (!recursive)
        {
          // Only need to process a single level
          stop = true;
        }
      }
      
      // Completing the batch block flushes a final partial batch, and PropagateCompletion carries
      // completion through to the action block whose Completion is awaited next.
      dataflow.InputQueue.Complete();
      await dataflow.CompletionTask.ConfigureAwait(false);
      
      // Must run before ordering and concatenation, while move and recycle commands are still in
      // separate lists.
      TreeCongruencyCommandBuilder.RemoveRecycleCommandsForMovedItems(commands, recycleCommands);
      
      commands = this._commandsOrderingProvider.SetOrdering(commands);
      commands.AddRange(recycleCommands);
      
      return new CommandBuilderResult(subtree, commands, nodesProcessed);
    }

    private async Task<IEnumerable<IItemTreeNode>> FetchRootSourceNodes(TreeSpec spec, ITreeDataStore sourceDataStore, bool force, CancellationToken cancellationToken)
    {
      if (spec.Scope == TreeScope.ChildrenOnly)
      {
        // With ChildrenOnly there is no single root to verify, so a missing spec path is not
        // reported here and simply yields whatever the store returns for its children.
        return await sourceDataStore.GetChildren(spec.Path, cancellationToken);
      }

      var rootNode = await TryFetchRootNode(spec, sourceDataStore, force, cancellationToken);
      // A null root, which is only possible with force, becomes an empty sequence, so the walk
      // does nothing and reports zero nodes processed.
      return rootNode != null ? new[] { rootNode } : Array.Empty<IItemTreeNode>();
    }
    
    private async Task<IItemTreeNode> TryFetchRootNode(TreeSpec spec, ITreeDataStore sourceDataStore, bool force, CancellationToken cancellationToken)
    {
      var rootNode = await FetchRootMetadata(spec, sourceDataStore, cancellationToken);

      if (rootNode == null)
      {
        if (!force)
        {
          throw new SourceMissingException(sourceDataStore, spec.Path.ToPathString());
        }

        this._logger?.LogWarning($"Configured source item path {spec.Path.ToPathString()} did not exist in {sourceDataStore} data store. An empty source indicates that you need to fill that source with data before attempting to push it into a destination. Usually that means you need to pull an initial data set from Sitecore to fill serialized files before being able to push serialized data into Sitecore.");
      }

      return rootNode;
    }

    private TraversalDataFlow CreateProcessDataflow(TreeSpec subtree, ITreeDataStore destinationDataStore, List<IItemCommand> resultCommands, List<IItemCommand> resultRecycleCommands, CancellationToken cancellationToken)
    {
      // Nodes are grouped into arrays of this size so each destination lookup covers many items at
      // once. For example, 60 posted nodes produce batches of 26, 26 and a final 8 on completion.
      const int batchSize = 26;

      var inputQueue = new BatchBlock<TraversalNode>(batchSize, new GroupingDataflowBlockOptions()
      {
        CancellationToken = cancellationToken,
      });

      // Up to six batches are processed in parallel, while EnsureOrdered releases their results in
      // the order the batches were posted. The shared lists therefore receive commands in
      // traversal order.
      var calculateCommandsBlock = new TransformManyBlock<TraversalNode[], (IReadOnlyList<IItemCommand>, IReadOnlyList<IItemCommand>)>(async (currentNodes) =>
      {
        var results = new List<(IReadOnlyList<IItemCommand>, IReadOnlyList<IItemCommand>)>(currentNodes.Length);

        // The destination lookup is by id, and its result is indexed in step with currentNodes
        // below. This relies on GetTreeNodes returning one entry per requested id, in request
        // order, with null for ids it cannot find.
        var currentNodesInDestinationTree = (await FetchMetadata(currentNodes.Select(node => node.RootNode.Value), destinationDataStore, cancellationToken).ConfigureAwait(false)).ToList();

        for (var i = 0; i < currentNodes.Length; i++)
        {
          var current = currentNodes[i];
          var currentNodeInDestinationTree = currentNodesInDestinationTree[i];
          var currentNodeCommands = GenerateCommandsForNode(current.RootNode, currentNodeInDestinationTree, subtree);
          var currentNodeRecycleCommands = await CreateRecycleCommandsForOrphanDestinationChildren(current.ChildNodes, currentNodeInDestinationTree, subtree, cancellationToken).ConfigureAwait(false);
          results.Add((currentNodeCommands.ToList(), currentNodeRecycleCommands.ToList()));
        }

        return results;
      }, new ExecutionDataflowBlockOptions
      {
        CancellationToken = cancellationToken,
        MaxDegreeOfParallelism = 6,
        EnsureOrdered = true,
      });

      // An action block runs one message at a time by default, so the two plain lists are only
      // mutated serially even though the transform step is parallel.
      var outputQueue = new ActionBlock<(IReadOnlyList<IItemCommand>, IReadOnlyList<IItemCommand>)>(action =>
      {
        resultCommands.AddRange(action.Item1);
        resultRecycleCommands.AddRange(action.Item2);
      }, new ExecutionDataflowBlockOptions()
      {
        CancellationToken = cancellationToken,
      });

      inputQueue.LinkTo(calculateCommandsBlock, new DataflowLinkOptions()
      {
        PropagateCompletion = true,
      });

      calculateCommandsBlock.LinkTo(outputQueue, new DataflowLinkOptions()
      {
        PropagateCompletion = true,
      });

      return new TraversalDataFlow
      {
        CompletionTask = outputQueue.Completion,
        InputQueue = inputQueue,
      };
    }

    /// <summary>
    /// Only children the spec includes are checked. Two included siblings that produce the same
    /// ItemPath, such as two children both named Home, stop the whole run with
    /// NonUniquePathException.
    /// </summary>
    private static async Task<IReadOnlyList<IItemTreeNode>> GetChildNodesAndEnsureUniqueNames(IItemTreeNode parentNode, TreeSpec subtree, CancellationToken cancellationToken)
    {
      var childItems = (await FetchChildren(parentNode, subtree, cancellationToken).ConfigureAwait(false)).ToList();
      var childPathsToCheckForUniqueness = new HashSet<ItemPath>();
      foreach (var childItem in childItems)
      {
        if (childPathsToCheckForUniqueness.Contains(childItem.Value.Path))
        {
          throw new NonUniquePathException($"The item path {childItem.Value.Path} was not unique (two items named {childItem.Value.Path.ItemName} were present). These items cannot be serialized; serialized item paths must be unique. Please rename one of these items and try again.");
        }

        childPathsToCheckForUniqueness.Add(childItem.Value.Path);
      }

      return childItems;
    }

    /// <summary>
    /// Returns recycle commands for destination children whose ids do not appear among the source
    /// children. For example, source children with ids 1 and 2 against destination children 2 and 3
    /// yield a recycle for 3. A destination node that does not exist yet has no children to orphan.
    /// </summary>
    private async Task<IEnumerable<RecycleCommand>> CreateRecycleCommandsForOrphanDestinationChildren(IEnumerable<IItemTreeNode> sourceChildren, IItemTreeNode destinationNode, TreeSpec subtree, CancellationToken cancellationToken)
    {
      if (destinationNode == null)
      {
        return Enumerable.Empty<RecycleCommand>();
      }

      // ToDictionary throws if two included destination children share an id.
      var destinationChildrenLookup = (await FetchChildren(destinationNode, subtree, cancellationToken).ConfigureAwait(false)).ToDictionary(value => value.Value.Id);

      foreach (var child in sourceChildren)
      {
        if (destinationChildrenLookup.ContainsKey(child.Value.Id))
        {
          destinationChildrenLookup.Remove(child.Value.Id);
        }
      }

      var orphans = destinationChildrenLookup.Values.ToList();
      
      var destinationChildrenToRemove = new List<IItemTreeNode>();

      // When the destination node's path does not start with the spec path (compared
      // case-insensitively), every unmatched child is added for recycling. These extra children
      // bypass the spec filter and the push-rule check below, because they are appended after that
      // loop.
      if (!destinationNode.Value.Path.ToPathString().ToLower().StartsWith(subtree.Path.ToPathString().ToLower()))
      {
        destinationChildrenToRemove.AddRange((await destinationNode.GetChildren(cancellationToken)).Where((destinationItem) => sourceChildren.All(sourceItem => sourceItem.Value.Id != destinationItem.Value.Id) && orphans.All(orphan => orphan.Value.Id != destinationItem.Value.Id)).ToList());
      }
      
      // Iterating backwards keeps indices valid while removing. When push rules apply, any orphan
      // whose operations do not allow deletes (CreateUpdateAndDelete) is kept in the destination.
      for (var i = orphans.Count - 1; i >= 0; i--)
      {
        if (_applyAllowedPushOperations && subtree.GetAllowedPushOperationsForItem(orphans[i].Value.Path) != AllowedPushOperations.CreateUpdateAndDelete)
        {
          orphans.RemoveAt(i);
        }
      }

      orphans.AddRange(destinationChildrenToRemove);

      return orphans.Select((orphan) => new RecycleCommand(orphan));
    }

    /// <summary>
    /// Looks the item up by path and returns null when the store returns nothing for it.
    /// </summary>
    private static async Task<IItemTreeNode> FetchRootMetadata(TreeSpec spec, ITreeDataStore dataStore, CancellationToken cancellationToken)
    {
      return (await dataStore.GetTreeNodes(new[] { new ItemSpec(spec.Path) }, cancellationToken)).FirstOrDefault();
    }

    /// <summary>
    /// Looks the item up by id, so the result may sit at a different path than the source item.
    /// </summary>
    private static async Task<IItemTreeNode> FetchRootMetadata(IItemMetadata sourceMetadata, ITreeDataStore dataStore, CancellationToken cancellationToken)
    {
      return (await dataStore.GetTreeNodes(new[] { new ItemSpec(sourceMetadata.Id) }, cancellationToken)).FirstOrDefault();
    }

    private static Task<IEnumerable<IItemTreeNode>> FetchMetadata(IEnumerable<IItemMetadata> sourceMetadata, ITreeDataStore dataStore, CancellationToken cancellationToken)
    {
      return dataStore.GetTreeNodes(sourceMetadata.Select((meta) => new ItemSpec(meta.Id)), cancellationToken);
    }

    private static async Task<IEnumerable<IItemTreeNode>> FetchChildren(IItemTreeNode parentNode, TreeSpec subtree, CancellationToken cancellationToken)
    {
      return (await parentNode.GetChildren(cancellationToken).ConfigureAwait(false)).Where((child) => subtree.IncludesPath(child.Value.Path));
    }

    private IEnumerable<IItemCommand> GenerateCommandsForNode(IItemTreeNode source, IItemTreeNode destination, TreeSpec subtree)
    {
      // Defaults to full permissions so that, without push rules, every kind of difference
      // produces a command.
      AllowedPushOperations allowedPushOperations = AllowedPushOperations.CreateUpdateAndDelete;

      if (_applyAllowedPushOperations)
      {
        allowedPushOperations = subtree.GetAllowedPushOperationsForItem(source.Value.Path);
      }

      // A missing destination yields only a create, and it is not filtered by push rules. The
      // method is an iterator, so nothing runs until the caller enumerates it.
      if (destination?.Value == null)
      {
        yield return new CreateCommand(source);
        yield break;
      }


      // If they have a different parent, it's a move
      if (source.Value.ParentId != destination.Value.ParentId)
      {
        if(allowedPushOperations != AllowedPushOperations.CreateOnly)
        {
          yield return new MoveCommand(source, destination);
        }
      }

      var sourcePathName = source.Value.Path.ItemName;
      var destinPathName = destination.Value.Path.ItemName;
      
      // Names don't match, rename command
      if (!sourcePathName.Equals(destinPathName, StringComparison.Ordinal))
      {
        if (allowedPushOperations != AllowedPushOperations.CreateOnly)
        {
          yield return new RenameCommand(source, destination);
        }
      }

      // Any blank signature on either side forces an update, because equality cannot be
      // established. Comparison is ordinal, so signatures that differ only in letter case also
      // count as changed.
      if ((string.IsNullOrWhiteSpace(source.Value.DataSignature) || string.IsNullOrWhiteSpace(destination.Value.DataSignature) || !source.Value.DataSignature.Equals(destination.Value.DataSignature, StringComparison.Ordinal)) && allowedPushOperations != AllowedPushOperations.CreateOnly)
      {
        yield return new UpdateCommand(source, destination);
      }
    }

    /// <summary>
    /// A moved item also looks like an orphan under its old destination parent, because that
    /// parent's source children no longer include it. Dropping recycle commands whose item id
    /// matches a move keeps the item from being recycled after it is moved.
    /// </summary>
    private static void RemoveRecycleCommandsForMovedItems(IReadOnlyList<IItemCommand> commands, IList<IItemCommand> recycleCommands)
    {
      if (recycleCommands.Count == 0)
      {
        return;
      }

      var moves = new HashSet<Guid>(commands.OfType<MoveCommand>().Select((command) => command.SourceItem.Value.Id));

      if (moves.Count == 0)
      {
        return;
      }

      // We need to ensure no "false items" created from mass moves - iterate backwards and
      // remove all recycle commands for items being moved.
      for (var i = recycleCommands.Count - 1; i >= 0; i--)
      {
        if (recycleCommands[i] is RecycleCommand recycleCommand && moves.Contains(recycleCommand.SourceItem.Value.Id))
        {
          recycleCommands.RemoveAt(i);
        }
      }
    }
    
    /// <summary>
    /// Carries a source node together with its already filtered and uniqueness-checked children, so
    /// the dataflow can find orphans without fetching source children again.
    /// </summary>
    private class TraversalNode
    {
      public Sitecore.ZalneVio.Serialization.Client.Query.IItemTreeNode RootNode { get; set; }

      public IReadOnlyList<IItemTreeNode> ChildNodes { get; set; }
    }

    /// <summary>
    /// InputQueue is the batching block that the traversal posts to, and CompletionTask is the
    /// final action block's Completion. That task finishes only after every posted node's commands
    /// have been appended.
    /// </summary>
    private class TraversalDataFlow
    {
      /// <summary>
      /// Gets or sets the queue that consumers post to
      /// in order to add items to the dataflow system.
      /// </summary>
      public ITargetBlock<TraversalNode> InputQueue { get; set; }

      /// <summary>
      /// Gets or sets a task that can be used to determine when all
      /// work in the dataflow system is completed
      /// </summary>
      public Task CompletionTask { get; set; }
    }
  }
}
