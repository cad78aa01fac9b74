/*
 * Describes one item to be created from a source tree node, rendered as "[A]" plus the item's
 * display identifier and reported as a single Information-level detail line in green.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Models;
using System;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Commands
{
    public class CreateCommand : IItemCommand, IDetailedInfoCommand
    {
        public CreateCommand(IItemTreeNode item)
        {
            SourceItem = item.ThrowIfNull(nameof(item));
        }

        /// <summary>
        /// The constructor leaves this unset; CreatedItemDataFetcherPreprocessor fills it from the
        /// source data store.
        /// </summary>
        public IItemData SourceItemData { get; set; }
        public IItemTreeNode SourceItem { get; }

        public ConsoleColor DisplayColorHint => ConsoleColor.Green;

        public override string ToString() => $"[A] {(SourceItem?.Value).GetDisplayIdentifier()}";

        public IEnumerable<(LogLevel, string)> ToDetails()
        {
            yield return (LogLevel.Information, ToString());
        }
    }
}
