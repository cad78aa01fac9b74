using System;
using System.Collections.Generic;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem
{
    /// <summary>
    /// A data structure designed to make it easy to add a list of path associated items and retrieve them based on item path
    /// </summary>
    // A tree of filesystem subtree provider metadata. Maintains context that identifies path associated subtree info.
    internal class PathIndexTree<T>
    {
        public int ValueCount { get; private set; }

        /// <summary>
        /// Several values may share one path; they are all kept on that node, and ValueCount counts
        /// every add.
        /// </summary>
        public void AddPathData(ItemPath path, T data)
        {
            var currentNode = _rootNode;
            foreach (var pathElem in path)
            {
                if (currentNode.Children.TryGetValue(pathElem, out var node))
                {
                    currentNode = node;
                    continue;
                }

                // Missing intermediate nodes are created empty so deeper paths can hang under
                // them.
                currentNode = currentNode.Children[pathElem] = new PathIndexTreeNode<T>();
            }

            // Data for an empty path lands on the root, which GetAncestorAndSelfPathData never
            // yields.
            currentNode.Value.Add(data);
            ValueCount += 1;
        }

        /// <summary>
        /// Yields values from the shallowest matching node down to the path itself, stopping at the
        /// first missing segment.
        /// </summary>
        public IEnumerable<T> GetAncestorAndSelfPathData(ItemPath pathSegments)
        {
            var currentNode = _rootNode;
            foreach (var pathElement in pathSegments)
            {
                if (!currentNode.Children.TryGetValue(pathElement, out var childNode))
                {
                    yield break;
                }

                foreach (var datum in childNode.Value)
                {
                    yield return datum;
                }

                currentNode = childNode;
                childNode = null;
            }
        }
        
        private class PathIndexTreeNode<TNode>
        {
            public IList<T> Value { get; } = new List<T>(1);

            /// <summary>
            /// Segments compare case-insensitively, so paths differing only in letter case share
            /// nodes.
            /// </summary>
            public Dictionary<string, PathIndexTree<T>.PathIndexTreeNode<TNode>> Children { get; } = new Dictionary<string, PathIndexTree<T>.PathIndexTreeNode<TNode>>(StringComparer.OrdinalIgnoreCase);
        }
        
        // Eagerly allocated after construction - reduces cost of puposeless null checks
        private readonly PathIndexTreeNode<T> _rootNode = new PathIndexTreeNode<T>();
    }
}
