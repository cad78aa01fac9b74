/*
 * Holds one version's field changes, where either side is null when that version exists on only
 * one side.
 */
using System.Collections.Generic;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Comparison
{
  public class ItemVersionComparisonResult
  {
    public ItemVersionComparisonResult(IItemVersion leftVersion, IItemVersion rightVersion, FieldComparisonResult[] changedFields)
    {
      LeftVersion = leftVersion;
      RightVersion = rightVersion;
      // The array is stored as is, not copied, so later writes to the passed array show through
      // ChangedFields.
      ChangedFields = changedFields ?? new FieldComparisonResult[0];
    }

    public virtual int VersionNumber
    {
      get
      {
        // The left version takes precedence, then the right; -1 means both are null.
        if (LeftVersion != null) return LeftVersion.VersionNumber;
        if (RightVersion != null) return RightVersion.VersionNumber;
        return -1;
      }
    }

    public virtual string Language
    {
      get
      {
        // Falls back the same way as VersionNumber, giving an empty string when both versions are
        // null.
        if (LeftVersion != null) return LeftVersion.Language;
        if (RightVersion != null) return RightVersion.Language;
        return string.Empty;
      }
    }

    public IItemVersion LeftVersion { get; }

    public IItemVersion RightVersion { get; }

    public IReadOnlyList<FieldComparisonResult> ChangedFields { get; }
  }
}
