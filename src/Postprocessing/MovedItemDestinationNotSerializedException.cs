using System;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Postprocessing
{
  /// <summary>
  ///   An exception representing that an item that needs to be moved is not in the expected
  ///   serialized subtree list.
  ///   This can occur when an item has been moved in Sitecore, and the new location is different from
  ///   its serialized location. The item should be moved back to its serialized location, or the deserialized
  ///   item should be removed as well.
  /// </summary>
  public class MovedItemDestinationNotSerializedException : Exception, IMessageOnlyException
  {
    public MovedItemDestinationNotSerializedException(IItemMetadata movedSourceItem,
      IItemMetadata movedDestinationItem)
      : base(CreateMessage(movedSourceItem, movedDestinationItem))
    {
      MovedSourceItem = movedSourceItem;
      MovedDestinationItem = movedDestinationItem;
    }

    public IItemMetadata MovedSourceItem { get; }

    public IItemMetadata MovedDestinationItem { get; }

    /// <summary>
    /// ThrowIfNull is called while building the base message, so a null argument fails before the
    /// properties are set.
    /// </summary>
    private static string CreateMessage(IItemMetadata movedSourceItem, IItemMetadata movedDestinationItem)
    {
      return
        $"Detected that item {movedDestinationItem.ThrowIfNull(nameof(movedDestinationItem)).GetDisplayIdentifier()} in destination should be moved to {movedSourceItem.ThrowIfNull(nameof(movedSourceItem)).Path}, but {movedDestinationItem.Path} was not a path included in any serialized subtree being synced." +
        " " +
        $"This could indicate that a Sitecore item has been moved from its deserialized location, or that an item has been moved between two serialized subtrees where only one of the subtrees is part of the current operation. To resolve this either the serialized item should be removed (i.e. with 'pull'), or the database item moved back to the serialized tree.";
    }
  }
}
