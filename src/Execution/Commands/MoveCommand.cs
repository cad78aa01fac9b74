/*
 * Command pairing a source tree node with a destination node for a move, shown in cyan and logged
 * as a single Information line.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Models;
using System;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Commands
{
    public class MoveCommand : IItemCommand, IDetailedInfoCommand
    {
        public MoveCommand(IItemTreeNode sourceItem, IItemTreeNode destinationItem)
        {
            // The destination can be replaced after construction through the public setter.
            DestinationItem = destinationItem;
            SourceItem = sourceItem.ThrowIfNull(nameof(sourceItem));
        }

        public IItemTreeNode DestinationItem { get; set; }
        public IItemTreeNode SourceItem { get; }

        public ConsoleColor DisplayColorHint => ConsoleColor.Cyan;

        /// <summary>
        /// Renders the destination's path followed by the source's display identifier, as "[M]
        /// &lt;destination path&gt; to &lt;identifier&gt;".
        /// </summary>
        public override string ToString() => $"[M] {DestinationItem.Value.Path} to {SourceItem.Value.GetDisplayIdentifier()}";

        public IEnumerable<(LogLevel, string)> ToDetails()
        {
            yield return (LogLevel.Information, ToString());
        }
    }
}
