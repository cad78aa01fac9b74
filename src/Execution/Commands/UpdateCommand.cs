/*
 * Command for an item whose source and destination nodes differ, holding an ordered list of
 * sub-commands (field, version and template changes) that are added after construction. ToDetails
 * flattens the header and every sub-command's detail lines into one indented log stream.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands.ItemCommands;
using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Models;
using System;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Commands
{
    public class UpdateCommand : IItemCommand, IDetailedInfoCommand
    {
        public UpdateCommand(IItemTreeNode sourceItem, IItemTreeNode destinationItem)
        {
            DestinationItem = destinationItem.ThrowIfNull(nameof(destinationItem));
            SourceItem = sourceItem.ThrowIfNull(nameof(sourceItem));
            // Starts empty; callers add IUpdateItemCommand entries through the ItemCommands list.
            ItemCommands = new List<IUpdateItemCommand>();
        }

        public IItemData SourceItemData { get; set; }
        public IItemTreeNode DestinationItem { get; }
        public IList<IUpdateItemCommand> ItemCommands { get; }
        public IItemTreeNode SourceItem { get; }

        /// <inheritdoc />
        public ConsoleColor DisplayColorHint => ConsoleColor.Gray;

        public override string ToString() => $"[U] {SourceItem.Value.GetDisplayIdentifier()}";

        public IEnumerable<(LogLevel, string)> ToDetails()
        {
            yield return (LogLevel.Information, ToString());

            // An empty list means no concrete difference was found, so this is reported as a
            // Warning instead of logging a bare header.
            if (ItemCommands.Count == 0)
            {
                yield return (LogLevel.Warning, "  > Update command without item commands. This means the data signature did not match in quick comparison, but the actual item data contained no changes to make. This may occur due to version mismatch; try updating your CLI to the latest.");
            }
            else
            {
                foreach (var itemCommand in ItemCommands)
                {
                    foreach (var detailedInfo in itemCommand.ToDetails())
                    {
                        // Each nested line keeps its own log level and gains a "  > " prefix; for
                        // example, an AddVersionCommand line becomes "  > [A] en#2" at Debug.
                        yield return (detailedInfo.Item1, $"  > {detailedInfo.Item2}");
                    }
                }
            }
        }
    }
}
