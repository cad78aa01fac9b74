using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization
{
    public static class ItemMetadataExtensions
    {
        /// <summary>
        /// "path (id)" for messages; a null item gives "(null)".
        /// </summary>
        public static string GetDisplayIdentifier(this IItemMetadata item)
        {
            return item == null ? "(null)" : $"{item.Path} ({item.Id})";
        }
    }
}
