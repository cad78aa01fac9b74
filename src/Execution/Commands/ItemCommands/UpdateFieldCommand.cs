/*
 * Update sub-command that writes a new value into one field, scoped like ResetFieldCommand to
 * shared, language or language-plus-version by the constructor used. Its detail output shows the
 * old and new values inline when both are short, and otherwise sends the full values to Trace
 * level.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Comparison;
using Sitecore.ZalneVio.Serialization.Models;
using System;
using System.Collections.Generic;
using System.Text;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Commands.ItemCommands
{
    public class UpdateFieldCommand : IUpdateItemCommand, IDetailedInfoCommand
    {
        public UpdateFieldCommand(IItemVersion version, FieldComparisonResult versionedFieldValue)
        {
            Version = version.ThrowIfNull(nameof(version)).VersionNumber;
            Language = version.Language;
            FieldComparisonResult = versionedFieldValue.ThrowIfNull(nameof(versionedFieldValue));
        }

        public UpdateFieldCommand(IItemLanguage language, FieldComparisonResult unversionedFieldValue)
        {
            this.FieldComparisonResult = unversionedFieldValue.ThrowIfNull(nameof(unversionedFieldValue));
            this.Language = language.ThrowIfNull(nameof(language)).Language;
        }

        public UpdateFieldCommand(FieldComparisonResult sharedFieldValue)
        {
            this.FieldComparisonResult = sharedFieldValue.ThrowIfNull(nameof(sharedFieldValue));
        }

        /// <summary>
        /// The left side of the comparison holds the value to write; the right side is the existing
        /// value, which ToDetails prints as the old value.
        /// </summary>
        public IItemFieldValue NewFieldValue => FieldComparisonResult.LeftField;
        public string Language { get; }
        public int? Version { get; }

        private FieldComparisonResult FieldComparisonResult { get; }

        public override string ToString()
        {
            // Uses the field Guid when no readable name hint is present.
            string fieldName = string.IsNullOrWhiteSpace(NewFieldValue.NameHint)
                ? NewFieldValue.FieldId.ToString()
                : NewFieldValue.NameHint;

            // Version is checked before Language because the versioned constructor sets both.
            if (Version != null)
            {
                return $"[U] {Language}#{Version}: {fieldName}";
            }

            if (Language != null)
            {
                return $"[U] {Language}: {fieldName}";
            }

            return $"[U] {fieldName}";
        }

        public IEnumerable<(LogLevel, string)> ToDetails()
        {
            // A missing right field or value counts as length 0. Both values must be under 50
            // characters for the inline form, so a 60-character new value goes to the long branch
            // even if the old one is short.
            if ((FieldComparisonResult?.RightField?.Value?.Length ?? 0) < 50 && FieldComparisonResult.LeftField.Value.Length < 50)
            {
                yield return (LogLevel.Debug, ToString());
                var valueChange = new StringBuilder();
                valueChange.Append("  ");
                if (FieldComparisonResult.RightField != null)
                {
                    valueChange.Append("'");
                    valueChange.Append(FieldComparisonResult.RightField.Value);
                    valueChange.Append("'");
                }
                else
                {
                    // An absent right field prints as "  (not set) -> 'abc'", which differs from
                    // an empty old value printed as "  '' -> 'abc'".
                    valueChange.Append("(not set)");
                }
                valueChange.Append(" -> '");
                valueChange.Append(FieldComparisonResult.LeftField.Value);
                valueChange.Append("'");
                yield return (LogLevel.Debug, valueChange.ToString());
            }
            else
            {
                // Only the summary stays at Debug; the full multi-line values go out as one Trace
                // entry, so long text appears only when tracing is enabled.
                yield return (LogLevel.Debug, ToString() + " (long value)");
                var valueChange = new StringBuilder();
                valueChange.AppendLine("Full value comparison:");
                valueChange.AppendLine("Old value:");
                valueChange.AppendLine(FieldComparisonResult?.RightField?.Value ?? "(not set)");
                valueChange.AppendLine("New value:");
                valueChange.AppendLine(FieldComparisonResult.LeftField.Value);
                yield return (LogLevel.Trace, valueChange.ToString());
            }
        }
    }
}
