/*
 * Carries the outcome of comparing two states of one item: Compare takes left and right item data
 * and returns an immutable record of which structural attributes changed and which shared fields,
 * versions and per-language unversioned fields differ.
 */
using System.Collections.Generic;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Comparison
{
    public interface IItemComparer
    {
        ItemComparisonResult Compare(IItemData leftItem, IItemData rightItem);
    }

    /// <summary>
    /// What differs between two states of one item.
    /// </summary>
    public class ItemComparisonResult
    {
        public ItemComparisonResult(IItemData leftItem, IItemData rightItem, bool renamed, bool parentChanged, bool templateChanged, bool branchChanged, FieldComparisonResult[] fieldDifferences, ItemVersionComparisonResult[] versionDifferences, ItemLanguageComparisonResult[] languageDifferences)
        {
            LeftItemData = leftItem;
            RightItemData = rightItem;
            IsRenamed = renamed;
            IsParentChanged = parentChanged;
            IsTemplateChanged = templateChanged;
            IsBranchChanged = branchChanged;
            // The arrays are stored as given, not copied, so changing an array after construction
            // changes what these read-only lists show; the language differences land in
            // ChangedUnversionedFields.
            ChangedSharedFields = fieldDifferences;
            ChangedVersions = versionDifferences;
            ChangedUnversionedFields = languageDifferences;
        }

        public IItemData LeftItemData { get; }

        public IItemData RightItemData { get; }

        public bool IsRenamed { get; }

        public bool IsParentChanged { get; }

        public bool IsTemplateChanged { get; }

        public bool IsBranchChanged { get; }

        public IReadOnlyList<FieldComparisonResult> ChangedSharedFields { get; }

        public IReadOnlyList<ItemVersionComparisonResult> ChangedVersions { get; }

        public IReadOnlyList<ItemLanguageComparisonResult> ChangedUnversionedFields { get; }
    }
}
