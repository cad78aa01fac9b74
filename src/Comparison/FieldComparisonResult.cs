/*
 * Holds one field value from each side of a comparison, read-only after construction and stored as
 * passed without null checks.
 */
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Comparison
{
  public class FieldComparisonResult
  {
    public FieldComparisonResult(IItemFieldValue leftField, IItemFieldValue rightField)
    {
      LeftField = leftField;
      RightField = rightField;
    }

    public IItemFieldValue LeftField { get; }

    public IItemFieldValue RightField { get; }
  }
}
