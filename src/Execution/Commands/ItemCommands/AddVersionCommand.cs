/*
 * Update sub-command that records a version to add, naming it by the language and version number
 * taken from a version comparison result and logging it as one Debug line.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Comparison;
using Sitecore.ZalneVio.Serialization.Models;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Commands.ItemCommands
{
    public class AddVersionCommand : IUpdateItemCommand, IDetailedInfoCommand
    {
        public AddVersionCommand(ItemVersionComparisonResult versionComparisonResult)
        {
            VersionComparisonResult = versionComparisonResult.ThrowIfNull(nameof(versionComparisonResult));
        }

        public ItemVersionComparisonResult VersionComparisonResult { get; }

        /// <summary>
        /// Language comes from the left version, the side UpdateFieldCommand treats as the new
        /// value; RemoveVersionCommand reads the right side instead.
        /// </summary>
        public string Language => VersionComparisonResult.LeftVersion.Language;
        public int VersionNumber => VersionComparisonResult.VersionNumber;

        /// <summary>
        /// For example, language en with version 2 renders as "[A] en#2".
        /// </summary>
        public override string ToString() => $"[A] {Language}#{VersionNumber}";

        public IEnumerable<(LogLevel, string)> ToDetails()
        {
            yield return (LogLevel.Debug, ToString());
        }
    }
}
