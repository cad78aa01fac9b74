/*
 * Holds one language's field changes from an item comparison; the constructor copies the given
 * array into a new list, and a null array gives an empty list.
 */
using System.Collections.Generic;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Comparison
{
  public class ItemLanguageComparisonResult
  {
    public ItemLanguageComparisonResult(IItemLanguage language, FieldComparisonResult[] changedFields)
    {
      Language = language;
      ChangedFields = new List<FieldComparisonResult>(changedFields ?? new FieldComparisonResult[0]);
    }

    public IItemLanguage Language { get; }

    public IList<FieldComparisonResult> ChangedFields { get; }
  }
}
