using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Execution;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem
{
    /// <summary>
    /// Maps item paths to absolute physical paths and back (uses a user-supplied mapping: see the constructors)
    /// </summary>
    public class FilesystemPathProvider : IFilesystemPathProvider
    {
        private readonly string _examplePhysicalPath;
        private readonly PathIndexTree<SubtreeFilesystemPathProvider> _subtrees = new PathIndexTree<SubtreeFilesystemPathProvider>();

        public FilesystemPathProvider(IEnumerable<FilesystemTreeSpec> subtreeSpecs, ILoggerFactory loggerFactory)
        {
            loggerFactory.ThrowIfNull(nameof(loggerFactory));

            foreach (var spec in subtreeSpecs.ThrowIfNull(nameof(subtreeSpecs)))
            {
                var subtree = new SubtreeFilesystemPathProvider(spec);
                _subtrees.AddPathData(spec.Path, subtree);
                // Only the last spec's physical path is kept, and only for ToString.
                _examplePhysicalPath = spec.PhysicalPath;
            }
        }

        /// <summary>
        /// This call will throw an exception if more than one module provider path can provide a valid path to the same item
        /// </summary>
        /// <param name="itemPath">path of the item</param>
        /// <param name="extension">extension of the file, including the dot</param>
        /// <returns>absolute physical path of the metadata file for the item, or null if the path doesn't belong to courier</returns>
        public string GetPhysicalPathForItemPath(ItemPath itemPath, string extension)
        {
            return InvokeExpectedUniqueSubtreeCalculation<string, SubtreeFilesystemPathProvider>(itemPath, _subtrees, (subtree) => subtree.GetPhysicalPathForItemPath(itemPath, extension));
        }

        public IReadOnlyList<string> GetChildrenPathsForItemPath(ItemPath itemPath)
        {
            return InvokeExpectedUniqueSubtreeCalculation<IReadOnlyList<string>, SubtreeFilesystemPathProvider>(itemPath, _subtrees, (subtree) => subtree.GetChildrenPathsForItemPath(itemPath));
        }

        public override string ToString()
        {
            return $"{_subtrees.ValueCount} subtrees, e.g. {_examplePhysicalPath}";
        }

        /// <summary>
        /// Every subtree rooted at the path or one of its ancestors is asked; at most one may
        /// return a non-null result.
        /// </summary>
        private static TResult InvokeExpectedUniqueSubtreeCalculation<TResult, TSubtreeData>(ItemPath normalizedPath, PathIndexTree<TSubtreeData> index, Func<TSubtreeData, TResult> function)
            where TResult : class
        {
            var ancestorAndSelfSubtreeDatas = index.GetAncestorAndSelfPathData(normalizedPath);
            // Remembers the subtree that produced the first result so both claimants can be named
            // in the error.
            TSubtreeData duplicatePathSubtreeData = default;
            TResult data = default;

            foreach (var subtree in ancestorAndSelfSubtreeDatas)
            {
                var result = function.Invoke(subtree);

                // A second non-null result means two configured subtrees claim the same item,
                // which is rejected rather than choosing one.
                if (result != null && data != null)
                {
                    // This means that a path fell through two or more subtree implementation paths.
                    // Resolution is usually to address this condition with exclusion ignore rules.
                    throw new SubtreePathException($"The item path {string.Join("/", normalizedPath)} was included in multiple places. A given item may only be serialized to a single file; use scopes or ignore rules to ensure this item is only selected by one module or include. Found valid file paths within these modules: {Environment.NewLine}{Environment.NewLine}{subtree} {Environment.NewLine}{duplicatePathSubtreeData}");
                }

                if (result != null)
                {
                    duplicatePathSubtreeData = subtree;
                    data = result;
                }
            }

            // Null when no subtree matched, meaning the item is outside all configured subtrees.
            return data;
        }
    }
}
