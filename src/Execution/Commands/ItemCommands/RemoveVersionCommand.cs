/*
 * Update sub-command recording a version to delete, identified by language and number and logged
 * at Debug level as "[D] language#number".
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Comparison;
using Sitecore.ZalneVio.Serialization.Models;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Commands.ItemCommands
{
    public class RemoveVersionCommand : IUpdateItemCommand, IDetailedInfoCommand
    {
        public RemoveVersionCommand(ItemVersionComparisonResult versionComparisonResult)
        {
            VersionComparisonResult = versionComparisonResult.ThrowIfNull(nameof(versionComparisonResult));
        }

        private ItemVersionComparisonResult VersionComparisonResult { get; }

        /// <summary>
        /// Reads the right (existing) side, mirroring AddVersionCommand, which reads the left side;
        /// for language da with version 3, ToString gives "[D] da#3".
        /// </summary>
        public string Language => VersionComparisonResult.RightVersion.Language;
        public int VersionNumber => VersionComparisonResult.VersionNumber;

        public override string ToString() => $"[D] {Language}#{VersionNumber}";

        public IEnumerable<(LogLevel, string)> ToDetails()
        {
            yield return (LogLevel.Debug, ToString());
        }
    }
}
