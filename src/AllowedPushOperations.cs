namespace Sitecore.ZalneVio.Serialization.Client
{
  /// <summary>
  /// Each value allows a subset of the one before it, and CreateOnly is the narrowest.
  /// </summary>
  public enum AllowedPushOperations
  {
    /// <summary>
    /// Create, update and delete operations are executed.
    /// </summary>
    CreateUpdateAndDelete,
    /// <summary>
    /// Create and update operations are executed.
    /// </summary>
    CreateAndUpdate,
    /// <summary>
    /// Create operations are executed.
    /// </summary>
    CreateOnly
  }
}
