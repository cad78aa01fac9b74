/*
 * Command describing a rename that compares the item name on the source tree node with the one on
 * the destination node, shown in cyan and logged as one Information line.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Models;
using System;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Commands
{
    public class RenameCommand : IItemCommand, IDetailedInfoCommand
    {
        public RenameCommand(IItemTreeNode sourceItem, IItemTreeNode destinationItem)
        {
            SourceItem = sourceItem.ThrowIfNull(nameof(sourceItem));
            DestinationItem = destinationItem.ThrowIfNull(nameof(destinationItem));
        }

        /// <summary>
        /// The destination holds the current name and the source the desired one, so renaming Home
        /// to Start shows "[R] &lt;identifier&gt; from 'Home' to 'Start'".
        /// </summary>
        public string OldName => DestinationItem.Value.Path.ItemName;

        public string NewName => SourceItem.Value.Path.ItemName;

        public IItemTreeNode DestinationItem { get; }
        public IItemTreeNode SourceItem { get; }

        public ConsoleColor DisplayColorHint => ConsoleColor.Cyan;

        public override string ToString() => $"[R] {SourceItem.Value.GetDisplayIdentifier()} from '{OldName}' to '{NewName}'";

        public IEnumerable<(LogLevel, string)> ToDetails()
        {
            yield return (LogLevel.Information, ToString());
        }
    }
}
