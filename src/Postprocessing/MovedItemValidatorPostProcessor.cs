/*
 * First drops each move command whose current destination path lies outside every subtree being
 * synced and logs a warning for it. Then it removes recycle commands for items that still have a
 * kept move, so a moved item is not also recycled. Validation has to run first because it builds
 * the ID set that the recycle pass checks. Both steps edit the command lists in place.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Postprocessing
{
    public class MovedItemValidatorPostProcessor : ICommandPostProcessor
    {
        private readonly ILogger _logger;
        public MovedItemValidatorPostProcessor(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<MovedItemValidatorPostProcessor>();
        }

        public Task PostProcessCommands(IList<CommandBuilderResult> subtreeResults, CancellationToken cancellationToken = default)
        {
            ValidateMoveCommands(subtreeResults, out var moveCommandIds);
            RemoveRecycleCommandsForMoveCommands(subtreeResults, moveCommandIds);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A move is kept if any subtree result, not only its own, includes its destination path.
        /// For each kept move, the source item's ID is recorded.
        /// </summary>
        private void ValidateMoveCommands(IList<CommandBuilderResult> subtreeResults, out HashSet<Guid> moveCommandIds)
        {
            moveCommandIds = new HashSet<Guid>();
            foreach (var subtreeResult in subtreeResults)
            {
                var moveCommandsInDest = subtreeResult.Commands.OfType<MoveCommand>().ToList();
                // Iterates a ToList copy, so removing a command from the live list inside the loop
                // does not disturb the iteration.
                for (int i = moveCommandsInDest.Count - 1; i >= 0; i--)
                {
                    var command = moveCommandsInDest[i];
                    if (subtreeResults.Any(st => st.Subtree.IncludesPath(command.DestinationItem.Value.Path)))
                    {
                        moveCommandIds.Add(command.SourceItem.Value.Id);
                        continue;
                    }

                    // The move is dropped with a warning: an item is not taken from a path outside
                    // every synced subtree.
                    subtreeResult.Commands.Remove(command);
                    _logger.LogWarning($"Detected that item {command.DestinationItem.Value.GetDisplayIdentifier()} in destination should be moved to {command.SourceItem.Value.Path}, but {command.DestinationItem.Value.Path} was not a path included in any serialized subtree being synced. Include {command.DestinationItem.Value.Path} in Module.json configurations until Item move is complete to avoid this warning.");
                }
            }
        }

        /// <summary>
        /// Matches by source item ID across all results, so a move kept in one subtree removes a
        /// recycle for the same item in another. The backward index loop stops RemoveAt from
        /// skipping entries.
        /// </summary>
        private void RemoveRecycleCommandsForMoveCommands(IList<CommandBuilderResult> subtreeResults, HashSet<Guid> moveCommandIds)
        {
            foreach (var subtreeResult in subtreeResults)
            {
                for (int i = subtreeResult.Commands.Count - 1; i >= 0; i--)
                {
                    if (subtreeResult.Commands[i] is RecycleCommand recycleCommand && moveCommandIds.Contains(recycleCommand.SourceItem.Value.Id))
                    {
                        subtreeResult.Commands.RemoveAt(i);
                    }
                }
            }
        }
    }
}
