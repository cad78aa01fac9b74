using Sitecore.ZalneVio.Serialization.Models;
using System;

namespace Sitecore.ZalneVio.Serialization.Client.Query
{
    /// <summary>
    /// Defines an item specified by an <seealso cref="ItemPath"/> and/or an <seealso cref="Guid"/>.
    /// </summary>
    public class ItemSpec
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ItemSpec"/> class.
        /// </summary>
        /// <param name="id">The item ID.</param>
        public ItemSpec(Guid id)
        {
            // An id-only spec leaves Path null, so ToString falls back to the id.
            Id = id;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemSpec"/> class.
        /// </summary>
        /// <param name="path">The item path.</param>
        public ItemSpec(ItemPath path):this(path, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemSpec"/> class.
        /// </summary>
        /// <param name="path">The item path.</param>
        public ItemSpec(string path) : this(path, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemSpec"/> class.
        /// </summary>
        /// <param name="path">The item path.</param>
        /// <param name="id">The item ID.</param>
        public ItemSpec(string path, Guid? id) : this(ItemPath.FromPathString(path), id)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemSpec"/> class.
        /// </summary>
        /// <param name="path">The item path.</param>
        /// <param name="id">The item ID.</param>
        public ItemSpec(ItemPath path, Guid? id)
        {
            // Every constructor except the id-only one needs a path, and a null ItemPath throws
            // ArgumentException.
            Path = path ?? throw new ArgumentException("Path is required when creating an ItemSpec");
            Id = id;
        }

        /// <summary>
        /// Gets the item path.
        /// </summary>
        public ItemPath Path { get; }

        /// <summary>
        /// Gets the item ID.
        /// </summary>
        public Guid? Id { get; }

        /// <inheritdoc/>
        public override string ToString()
        {
            // With both a path and an id, the output is the path followed by the id in
            // parentheses. A path alone gives its path string, and an id alone gives the Guid's
            // default text.
            if (Path != null && Id != null)
            {
                return $"{Path} ({Id})";
            }

            if (Path != null)
            {
                return Path.ToPathString();
            }

            if (Id != null)
            {
                return Id.Value.ToString();
            }

            return string.Empty;
        }
    }
}
