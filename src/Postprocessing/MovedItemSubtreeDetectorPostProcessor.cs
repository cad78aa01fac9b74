/*
 * Rebases the destination path of a move command when that item currently sits under another item
 * that an earlier move command will carry. The new path then shows where the item will be after
 * the outer move. Move commands from all subtree results are scanned in order, and each one is
 * compared with those already seen in the same pass. A rebased destination is wrapped in
 * decorators that change only the path. The set of handled source IDs is kept across passes, so an
 * item handled in one pass is skipped in later ones.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Postprocessing
{
    public class MovedItemSubtreeDetectorPostProcessor : ICommandPostProcessor
    {
        private readonly ILogger<MovedItemSubtreeDetectorPostProcessor> _logger;
        public MovedItemSubtreeDetectorPostProcessor(ILogger<MovedItemSubtreeDetectorPostProcessor> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public Task PostProcessCommands(IList<CommandBuilderResult> subtreeResults, CancellationToken cancellationToken = default)
        {
            bool newMoveCommandInjected;
            var subjectItemIds = new HashSet<Guid>();

            do
            {
                newMoveCommandInjected = false;
                var allMoveCommands = new List<MoveCommand>();

                foreach (var subtreeResult in subtreeResults)
                {
                    foreach (var command in subtreeResult.Commands)
                    {
                        // Skips moves whose source item was already handled, including in an
                        // earlier pass.
                        if (command is MoveCommand moveCommand && !subjectItemIds.Contains(moveCommand.SourceItem.Value.Id))
                        {
                            foreach (MoveCommand discoveredCommand in allMoveCommands)
                            {
                                // Read again on each iteration, so after one rebase the next
                                // comparisons use the predicted path.
                                ItemPath newSubjectRelativePath = moveCommand.DestinationItem.Value.Path;
                                ItemPath oldSubjectRelativePath = discoveredCommand.DestinationItem.Value.Path;

                                // The match includes the path itself: if the two destination paths
                                // are equal, the relative part is empty and the predicted path is
                                // the earlier move's source path.
                                if (newSubjectRelativePath.IsDescendantOrSelfOf(oldSubjectRelativePath))
                                {
                                    newMoveCommandInjected = true;

                                    // fake the path in the DestinationItem given that the item being moved to a new parent is a child of something that will be moved first
                                    // by re-parenting the path from the ParentItem's source to the new expected destination
                                    var relativeDescendantPath = newSubjectRelativePath.CreateRelativePathFrom(oldSubjectRelativePath);
                                    // For example, suppose an earlier move takes the item at /a/b
                                    // to /x/b and this item sits at /a/b/c. The relative part c is
                                    // appended to /x/b, giving /x/b/c.
                                    var predictedItemPath = discoveredCommand.SourceItem.Value.Path.Concatenate(relativeDescendantPath);
                                    // The command is changed in place, and the DestinationItem
                                    // seen by later code is the decorated node.
                                    moveCommand.DestinationItem = new ItemTreeNodePathAlteringDecorator(moveCommand.DestinationItem, predictedItemPath);
                                    _logger.LogTrace($"Rebased move path from {oldSubjectRelativePath} to {predictedItemPath}");
                                }
                            }

                            subjectItemIds.Add(moveCommand.SourceItem.Value.Id);
                            allMoveCommands.Add(moveCommand);
                        }
                    }
                }
            }
            while (newMoveCommandInjected);

            // All work is synchronous, and the command lists are edited in place.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps child lookup on the wrapped node and replaces only Value with path-altered
        /// metadata.
        /// </summary>
        private class ItemTreeNodePathAlteringDecorator : IItemTreeNode
        {
            private readonly ItemMetadataPathAlteringDecorator _innerMetadata;
            private readonly IItemTreeNode _innerTreeNode;

            public ItemTreeNodePathAlteringDecorator(IItemTreeNode innerTreeNode, ItemPath alteredPath)
            {
                _innerTreeNode = innerTreeNode;
                _innerMetadata = new(innerTreeNode.Value, alteredPath);
            }

            public IItemMetadata Value => _innerMetadata;

            public Task<IEnumerable<IItemTreeNode>> GetChildren(CancellationToken cancellationToken = default)
            {
                return _innerTreeNode.GetChildren(cancellationToken);
            }
        }

        /// <summary>
        /// Forwards the ID, parent, template and signature of the wrapped metadata unchanged and
        /// supplies only the rebased Path.
        /// </summary>
        private class ItemMetadataPathAlteringDecorator : IItemMetadata
        {
            private readonly IItemMetadata _innerItem;

            public ItemMetadataPathAlteringDecorator(IItemMetadata innerItem, ItemPath alteredPath)
            {
                _innerItem = innerItem;
                Path = alteredPath.ThrowIfNull(nameof(alteredPath));
            }

            public Guid Id => _innerItem.Id;

            public Guid ParentId => _innerItem.ParentId;

            public Guid TemplateId => _innerItem.TemplateId;

            public ItemPath Path { get; }

            public string DataSignature => _innerItem.DataSignature;
        }
    }
}
