using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Sitecore.ZalneVio.Serialization.Models
{
    /// <summary>
    /// The data signature of an item: a readable base built from the item's data in a fixed order
    /// (fields by ID, languages ordinally, versions by number; empty languages left out), and its
    /// hash. Equal data gives an equal signature wherever it was read from. Where the item sits
    /// (parent and path) is left out: moves and renames are found by their own comparisons.
    /// </summary>
    public static class ItemSignatureGenerator
    {
        public static string CreateDataSignatureBase(IItemData item, bool includeNameHints)
        {
            item.ThrowIfNull(nameof(item));
            var builder = new StringBuilder();
            builder.Append("ID:").Append(Format(item.Id)).Append('\n');
            builder.Append("Template:").Append(Format(item.TemplateId)).Append('\n');
            builder.Append("Branch:").Append(Format(item.BranchId)).Append('\n');
            AppendFields(builder, "Shared", item.SharedFields, includeNameHints);

            foreach (var language in (item.UnversionedFields ?? Enumerable.Empty<IItemLanguage>())
                .Where(language => language.Fields != null && language.Fields.Any())
                .OrderBy(language => language.Language, StringComparer.Ordinal))
            {
                AppendFields(builder, "Unversioned " + language.Language, language.Fields, includeNameHints);
            }

            foreach (var version in (item.Versions ?? Enumerable.Empty<IItemVersion>())
                .OrderBy(version => version.Language, StringComparer.Ordinal)
                .ThenBy(version => version.VersionNumber))
            {
                builder.Append("Version:").Append(version.Language).Append('#').Append(version.VersionNumber.ToString(CultureInfo.InvariantCulture)).Append('\n');
                AppendFields(builder, "Versioned", version.Fields, includeNameHints);
            }

            return builder.ToString();
        }

        public static string CreateSignature(string signatureBase)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signatureBase ?? string.Empty)));
        }

        private static void AppendFields(StringBuilder builder, string heading, IEnumerable<IItemFieldValue> fields, bool includeNameHints)
        {
            foreach (var field in (fields ?? Enumerable.Empty<IItemFieldValue>()).OrderBy(field => field.FieldId))
            {
                builder.Append(heading).Append(' ').Append(Format(field.FieldId));
                if (includeNameHints)
                {
                    builder.Append(" (").Append(field.NameHint).Append(')');
                }

                if (field.BlobId.HasValue)
                {
                    builder.Append(" blob ").Append(Format(field.BlobId.Value));
                }

                var value = field.Value ?? string.Empty;
                builder.Append(" [").Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append("]:").Append(value).Append('\n');
            }
        }

        private static string Format(Guid id) => id.ToString("D", CultureInfo.InvariantCulture);
    }
}
