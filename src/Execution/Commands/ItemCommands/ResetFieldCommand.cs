/*
 * Update sub-command that resets one field to its standard value at shared, language or
 * language-plus-version scope, depending on which constructor built it. The scope is recorded only
 * through which of Language and Version are set, and ToString turns that into the log text.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Comparison;
using Sitecore.ZalneVio.Serialization.Models;
using System;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Commands.ItemCommands
{
    public class ResetFieldCommand : IUpdateItemCommand, IDetailedInfoCommand
    {
        private FieldComparisonResult FieldComparisonResult { get; }

        /// <summary>
        /// Versioned scope: sets both Version and Language from the version.
        /// </summary>
        public ResetFieldCommand(IItemVersion version, FieldComparisonResult versionedFieldValue)
        {
            Version = version.ThrowIfNull(nameof(version)).VersionNumber;
            Language = version.Language;
            FieldComparisonResult = versionedFieldValue.ThrowIfNull(nameof(versionedFieldValue));
        }

        /// <summary>
        /// Unversioned scope: sets Language only, so Version stays null.
        /// </summary>
        public ResetFieldCommand(IItemLanguage language, FieldComparisonResult unversionedFieldValue)
        {
            this.FieldComparisonResult = unversionedFieldValue.ThrowIfNull(nameof(unversionedFieldValue));
            this.Language = language.ThrowIfNull(nameof(language)).Language;
        }

        /// <summary>
        /// Shared scope: Language and Version both stay null.
        /// </summary>
        public ResetFieldCommand(FieldComparisonResult sharedFieldValue)
        {
            this.FieldComparisonResult = sharedFieldValue.ThrowIfNull(nameof(sharedFieldValue));
        }

        public IItemFieldValue ExistingFieldValue => FieldComparisonResult.RightField;
        public string Language { get; }
        public int? Version { get; }

        public override string ToString()
        {
            // Falls back to the field's Guid when the name hint is blank or whitespace.
            string fieldName = string.IsNullOrWhiteSpace(ExistingFieldValue.NameHint)
                ? ExistingFieldValue.FieldId.ToString()
                : ExistingFieldValue.NameHint;

            // Version is tested first because the versioned constructor also sets Language; for
            // example, en version 1 gives "[S] en#1: Title reset to standard value".
            if (Version != null)
            {
                return $"[S] {Language}#{Version}: {fieldName} reset to standard value";
            }

            if (Language != null)
            {
                return $"[S] {Language}: {fieldName} reset to standard value";
            }

            return $"[S] {fieldName} reset to standard value";
        }

        public IEnumerable<(LogLevel, string)> ToDetails()
        {
            yield return (LogLevel.Debug, ToString());
        }
    }
}
