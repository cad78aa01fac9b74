/*
 * Raised when a configured source item path is missing from a tree data store. It keeps the store
 * and the path for callers, and its message tells the user to fill the source first, usually by
 * pulling from Sitecore before pushing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Sitecore.ZalneVio.Serialization.Client.Query;

namespace Sitecore.ZalneVio.Serialization.Client
{
  [ExcludeFromCodeCoverage]
  public class SourceMissingException : Exception, IMessageOnlyException
  {
    public SourceMissingException(ITreeDataStore treeDataStore, string missingItemPath)
      : base(CreateMessage(treeDataStore, missingItemPath))
    {
      TreeDataStore = treeDataStore;
      MissingItemPath = missingItemPath;
    }

    public ITreeDataStore TreeDataStore { get; }

    public string MissingItemPath { get; }

    private static string CreateMessage(ITreeDataStore treeDataStore, string missingItemPath)
    {
      // The store appears in the message through string interpolation, which calls its ToString.
      return $"Configured source item path {missingItemPath} did not exist in {treeDataStore} data store. An empty source indicates that you need to fill that source with data before attempting to push it into a destination. Usually that means you need to pull an initial data set from Sitecore to fill serialized files before being able to push serialized data into Sitecore.";
    }
  }
}
