/*
 * Update sub-command reporting a template change between the two sides of an item comparison,
 * logged as a single Debug line.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Comparison;
using System;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Commands.ItemCommands
{
    public class ChangeTemplateCommand : IUpdateItemCommand, IDetailedInfoCommand
    {
        private ItemComparisonResult ItemComparisonResult { get; }

        public ChangeTemplateCommand(ItemComparisonResult itemComparisonResult)
        {
            this.ItemComparisonResult = itemComparisonResult.ThrowIfNull(nameof(itemComparisonResult));
        }

        /// <summary>
        /// The right side is the existing template and the left side the new one, so a change from
        /// A to B reads "Template changed from A to B", with A taken from RightItemData.
        /// </summary>
        public Guid OldTemplateId => ItemComparisonResult.RightItemData.TemplateId;
        public Guid NewTemplateId => ItemComparisonResult.LeftItemData.TemplateId;

        public override string ToString() => $"[T] Template changed from {OldTemplateId} to {NewTemplateId}";

        public IEnumerable<(LogLevel, string)> ToDetails()
        {
            yield return (LogLevel.Debug, ToString());
        }
    }
}
