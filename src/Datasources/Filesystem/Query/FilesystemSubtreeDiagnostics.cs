/*
 * Holds what was gathered for one serialized subtree: its spec, whether its root directory exists,
 * files that were skipped, the parsed item metadata and per-file read failures with their
 * exceptions. The collection properties start as empty arrays rather than null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Query
{
  public class FilesystemSubtreeDiagnostics
  {
    public FilesystemTreeSpec Subtree { get; internal set; }

    public bool RootExists { get; set; }

    public IReadOnlyCollection<FileInfo> IgnoredFiles { get; internal set; } = Array.Empty<FileInfo>();

    public IReadOnlyList<IFilesystemItemMetadata> ItemMetadataList { get; internal set; } = Array.Empty<IFilesystemItemMetadata>();

    public IReadOnlyCollection<(Exception exception, FileInfo file)> ReadErrors { get; internal set; } = Array.Empty<(Exception, FileInfo)>();
  }
}
