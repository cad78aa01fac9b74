/*
 * Command marking one item for recycling, identified by its source tree node, shown in yellow and
 * logged as a single Information line of "[D]" plus the item's display identifier.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Models;
using System;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Commands
{
    public class RecycleCommand : IItemCommand, IDetailedInfoCommand
    {
        public RecycleCommand(IItemTreeNode item)
        {
            SourceItem = item.ThrowIfNull(nameof(item));
        }

        public IItemTreeNode SourceItem { get; }

        public ConsoleColor DisplayColorHint => ConsoleColor.Yellow;

        /// <summary>
        /// SourceItem.Value is read directly, so the node must carry a value by the time the
        /// command is logged.
        /// </summary>
        public override string ToString() => $"[D] {SourceItem.Value.GetDisplayIdentifier()}";

        public IEnumerable<(LogLevel, string)> ToDetails()
        {
            yield return (LogLevel.Information, ToString());
        }
    }
}
