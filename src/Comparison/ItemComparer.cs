/*
 * Compares two serialized items and reports what differs: parent, template, branch, name, shared
 * fields, unversioned fields per language, and fields per language and version number. Compare
 * runs each check independently and bundles the flags and difference lists into an
 * ItemComparisonResult. Every field list is matched by field ID through GetFieldDifferences, which
 * the language and version checks reuse; entries present on only one side are reported with null
 * on the other side. Field values are compared ordinally after removing carriage returns and line
 * feeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sitecore.ZalneVio;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Comparison
{
  public class ItemComparer : IItemComparer
  {
    public ItemComparisonResult Compare(IItemData leftItem, IItemData rightItem)
    {
      leftItem.ThrowIfNull(nameof(leftItem));
      rightItem.ThrowIfNull(nameof(rightItem));

      bool parentChanged = leftItem.ParentId != rightItem.ParentId;
      bool templateChanged = IsTemplateChanged(leftItem, rightItem);
      bool branchChanged = IsBranchChanged(leftItem, rightItem);
      bool renamed = IsRenamed(leftItem, rightItem);
      var fieldDifferences = GetFieldDifferences(leftItem.SharedFields, rightItem.SharedFields);
      var languageDifferences = GetUnversionedFieldDifferences(leftItem, rightItem);
      var versionDifferences = GetVersionDifferences(leftItem, rightItem);

      return new ItemComparisonResult(leftItem, rightItem, renamed, parentChanged, templateChanged, branchChanged, fieldDifferences, versionDifferences.ToArray(), languageDifferences.ToArray());
    }

    /// <summary>
    /// Newlines are removed, not normalised, so "a\r\nb" and "ab" compare equal; being virtual, a
    /// subclass can change this normalisation.
    /// </summary>
    protected virtual string StripNewlines(string value)
    {
      var sb = new StringBuilder(value);
      sb.Replace("\r", string.Empty);
      sb.Replace("\n", string.Empty);
      return sb.ToString();
    }

    private static bool IsRenamed(IItemData leftItem, IItemData rightItem)
    {
      // Ordinal comparison is case-sensitive, so "Home" against "home" counts as renamed.
      return !rightItem.Name.Equals(leftItem.Name, StringComparison.Ordinal);
    }

    private static bool IsTemplateChanged(IItemData leftItem, IItemData rightItem)
    {
      // When both IDs are default the template counts as unchanged; going from default to a real
      // ID counts as changed.
      if (rightItem.TemplateId == default && leftItem.TemplateId == default) return false;
      return !leftItem.TemplateId.Equals(rightItem.TemplateId);
    }

    private static bool IsBranchChanged(IItemData leftItem, IItemData rightItem)
    {
      if (leftItem.BranchId == default && rightItem.BranchId == default) return false;
      return !rightItem.BranchId.Equals(leftItem.BranchId);
    }

    private FieldComparisonResult[] GetFieldDifferences(IEnumerable<IItemFieldValue> leftItemFields, IEnumerable<IItemFieldValue> rightItemFields)
    {
      // ToDictionary throws ArgumentException if either side holds two fields with the same
      // FieldId.
      var leftFieldIndex = leftItemFields.ToDictionary(x => x.FieldId);
      var rightFieldIndex = rightItemFields.ToDictionary(x => x.FieldId);

      var results = new List<FieldComparisonResult>();

      // Left-only fields become (left, null) and right-only fields (null, right); with an empty
      // left list, every right field is reported as added.
      results.AddRange(leftFieldIndex.Where(leftField => !rightFieldIndex.ContainsKey(leftField.Key)).Select(leftField => new FieldComparisonResult(leftField.Value, null)));
      results.AddRange(rightFieldIndex.Where(rightField => !leftFieldIndex.ContainsKey(rightField.Key)).Select(rightField => new FieldComparisonResult(null, rightField.Value)));

      // Fields present on both sides are reported only when IsFieldDifferent says so, so the
      // results are ordered left-only, then right-only, then changed.
      foreach (var rightField in rightFieldIndex)
      {
        var rightFieldValue = rightField.Value;
        if (!leftFieldIndex.TryGetValue(rightFieldValue.FieldId, out var leftFieldValue))
        {
          continue;
        }

        if (IsFieldDifferent(leftFieldValue, rightFieldValue))
        {
          results.Add(new FieldComparisonResult(leftFieldValue, rightFieldValue));
        }
      }

      return results.ToArray();
    }

    private IList<ItemLanguageComparisonResult> GetUnversionedFieldDifferences(IItemData leftItem, IItemData rightItem)
    {
      // Language keys use the default case-sensitive comparer here, whereas GetVersion matches
      // languages ignoring case; a duplicate language on either side makes ToDictionary throw.
      Dictionary<string, IItemLanguage> rightLanguages = rightItem.UnversionedFields.ToDictionary(value => value.Language);
      Dictionary<string, IItemLanguage> leftLanguages = leftItem.UnversionedFields.ToDictionary(value => value.Language);

      var changes = new List<ItemLanguageComparisonResult>();

      // Process the languages added in the right database
      foreach (var rightLanguage in rightLanguages)
      {
        if (!leftLanguages.ContainsKey(rightLanguage.Key))
        {
          // A language present only on the right is reported with every one of its fields as
          // (null, field).
          changes.Add(new ItemLanguageComparisonResult(rightLanguage.Value, rightLanguage.Value.Fields.Select(rightField => new FieldComparisonResult(null, rightField)).ToArray()));
        }
      }

      // Process the languages removed in the right database
      foreach (var leftLanguage in leftLanguages)
      {
        if (!rightLanguages.ContainsKey(leftLanguage.Key))
        {
          changes.Add(new ItemLanguageComparisonResult(leftLanguage.Value, leftLanguage.Value.Fields.Select(leftField => new FieldComparisonResult(leftField, null)).ToArray()));
        }
      }

      // Detect the fields that changed in both sides.
      foreach (var leftLanguageKvp in leftLanguages)
      {
        if (!rightLanguages.TryGetValue(leftLanguageKvp.Key, out var rightLanguage))
        {
          continue;
        }
        var leftLanguage = leftLanguageKvp.Value;
        var fieldDifferences = GetFieldDifferences(leftLanguage.Fields, rightLanguage.Fields);
        if (fieldDifferences.Any())
        {
          // For a language present on both sides, the result carries only the left language object
          // together with the per-field differences.
          changes.Add(new ItemLanguageComparisonResult(leftLanguage, fieldDifferences));
        }
      }

      return changes;
    }

    private IList<ItemVersionComparisonResult> GetVersionDifferences(IItemData leftItem, IItemData rightItem)
    {
      var changes = new List<ItemVersionComparisonResult>();

      // Versions added in the right database
      var addedVersions = rightItem.Versions.Where(rightVersion => GetVersion(leftItem, rightVersion.Language, rightVersion.VersionNumber) == null).Select(rightVersion => new ItemVersionComparisonResult(null, rightVersion, rightVersion.Fields.Select(f => new FieldComparisonResult(null, f)).ToArray()));
      // A right version counts as added when the left item has no version with the same language,
      // ignoring case, and the same number; each of its fields is reported as (null, field).
      changes.AddRange(addedVersions);

      // Versions removed in the right database
      var removedVersions = leftItem.Versions.Where(leftVersion => GetVersion(rightItem, leftVersion.Language, leftVersion.VersionNumber) == null).Select(leftVersion => new ItemVersionComparisonResult(leftVersion, null, leftVersion.Fields.Select(f => new FieldComparisonResult(f, null)).ToArray()));
      changes.AddRange(removedVersions);

      // Detect the fields that changed in both sides.
      foreach (var leftVersion in leftItem.Versions)
      {
        // GetVersion scans all versions, so matching costs grow with the product of the two
        // version counts.
        var rightVersion = GetVersion(rightItem, leftVersion.Language, leftVersion.VersionNumber);
        if (rightVersion == null)
        {
          continue;
        }

        var fieldDifferences = GetFieldDifferences(leftVersion.Fields, rightVersion.Fields);
        if (fieldDifferences.Any())
        {
          changes.Add(new ItemVersionComparisonResult(leftVersion, rightVersion, fieldDifferences));
        }
      }

      return changes;
    }

    /// <summary>
    /// Worked cases: both values null gives false even if blob IDs differ; left "x" and right null
    /// gives true; equal values with different blob IDs give true.
    /// </summary>
    private bool IsFieldDifferent(IItemFieldValue leftField, IItemFieldValue rightField)
    {
      if (leftField == null || rightField == null)
      {
        return true;
      }

      if (leftField.Value == null && rightField.Value == null)
      {
        return false;
      }

      // Blob IDs decide only when both are set; if only one side has a blob, the value comparison
      // below decides.
      if (leftField.BlobId != null && rightField.BlobId != null && !leftField.BlobId.Value.Equals(rightField.BlobId.Value))
      {
        return true;
      }

      if (leftField.Value != null && rightField.Value != null)
      {
        var valueA = StripNewlines(leftField.Value);
        var valueB = StripNewlines(rightField.Value);

        return !valueA.Equals(valueB, StringComparison.Ordinal);
      }

      return true;
    }

    private static IItemVersion GetVersion(IItemData itemData, string language, int versionNumber)
    {
      foreach (var version in itemData.Versions)
      {
        // The first version matching on language, ignoring case, and exact number is returned;
        // null means no such version exists.
        if (version.Language.Equals(language, StringComparison.OrdinalIgnoreCase) && version.VersionNumber == versionNumber)
        {
          return version;
        }
      }

      return null;
    }
  }
}
