/*
 * Checks serialized item files on disk against their subtree specs and, in fix mode, repairs what
 * it can by deleting or moving files. Diagnostics for all subtrees are fetched concurrently from
 * the data store. Non-unique item paths are then checked across every subtree before anything
 * else, and a shared ID index finds duplicate IDs across subtrees. Each subtree then gets its own
 * ID index that the per-subtree checks trim in place: items outside the include rules go first,
 * then orphans and bad parent paths, so the physical path check sees only the survivors. The
 * boolean result is false when a checked issue was left unresolved; extra files and empty folders
 * are only reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Query;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Validation
{
  public class FilesystemValidator
  {
    /// <summary>
    /// Kept so that ValidateSubtree can build a FilesystemPathProvider for each subtree.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    public FilesystemValidator(ILoggerFactory loggerFactory)
    {
      this._loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
      this._logger = loggerFactory.CreateLogger<FilesystemValidator>();
    }

    /// <summary>
    /// Requests diagnostics for every subtree at once and awaits them together; the result array
    /// keeps the order of subtrees. trustDataStoreCache is passed both to the data store and as the
    /// quick flag, so a cached run also skips the missing root, parse error, extra file and empty
    /// folder checks.
    /// </summary>
    public async Task<bool> ValidateSubtrees(IReadOnlyList<FilesystemTreeSpec> subtrees, FilesystemTreeDataStore dataStore, bool fix, bool trustDataStoreCache, CancellationToken cancellationToken)
    {
      FilesystemSubtreeDiagnostics[] diagnostics = await Task.WhenAll(subtrees.Select(spec => dataStore.GetDiagnostics(spec, trustDataStoreCache, cancellationToken))).ConfigureAwait(false);
      return this.ValidateSubtrees(diagnostics, fix, trustDataStoreCache);
    }

    /// <summary>
    /// Path uniqueness is checked across all subtrees before any per-subtree work. In fix mode a
    /// clash throws NonUniquePathException here, so no file has been moved or deleted yet.
    /// </summary>
    private bool ValidateSubtrees(FilesystemSubtreeDiagnostics[] diagnostics, bool fix, bool quick)
    {
      bool valid = true;
      this._logger.LogTrace("Checking for non-unique paths...");
      if (!this.CheckForNonUniquePaths(diagnostics, fix))
        valid = false;
      // One ID index shared by all subtrees and presized to the total item count, so duplicate IDs
      // are found between subtrees as well as within one; later subtrees are compared with the
      // entries kept from earlier ones.
      Dictionary<Guid, SubtreeItem> subtreeItemsById = new Dictionary<Guid, SubtreeItem>(diagnostics.Sum(d => d.ItemMetadataList.Count));
      foreach (FilesystemSubtreeDiagnostics diagnostic in diagnostics)
      {
        IDictionary<Guid, IFilesystemItemMetadata> dictionary;
        // Builds this subtree's own ID index, which the following checks then trim in place.
        if (!this.TryBuildItemIndexAndFindDuplicateIds(diagnostic.Subtree, diagnostic.ItemMetadataList, fix, subtreeItemsById, out dictionary))
          valid = false;
        if (!this.ValidateSubtree(diagnostic, dictionary, fix, quick))
          valid = false;
      }
      return valid;
    }

    /// <summary>
    /// Runs the per-subtree checks inside a logging scope holding the subtree path. Order matters:
    /// non-included items are removed from itemDictionary first, then orphans and bad parent paths,
    /// so the physical path check only handles the items left. Any check that finds an unresolved
    /// issue makes the result false without stopping the others.
    /// </summary>
    private bool ValidateSubtree(FilesystemSubtreeDiagnostics diagnostic, IDictionary<Guid, IFilesystemItemMetadata> itemDictionary, bool fix, bool quick)
    {
      bool valid = true;
      using (this._logger.BeginScope<ItemPath>(diagnostic.Subtree.Path))
      {
        this._logger.LogTrace("Processing beginning...");
        if (!quick)
        {
          this._logger.LogTrace("Checking for missing root directory...");
          if (!this.HandleMissingRoot(diagnostic))
            valid = false;
          this._logger.LogTrace("Checking file parsing errors...");
          if (!this.HandleParseErrors(diagnostic.Subtree, diagnostic.ReadErrors))
            valid = false;
        }
        this._logger.LogTrace("Checking for non-included items...");
        if (!this.CheckForNonIncludedItems(diagnostic.Subtree, itemDictionary, fix))
          valid = false;
        this._logger.LogTrace("Ensuring parent/child integrity...");
        if (!this.CheckForInvalidParentRelationships(diagnostic.Subtree, itemDictionary, fix))
          valid = false;
        this._logger.LogTrace("Checking item path/physical path mappings...");
        // A path provider that knows only this subtree computes where each item's file is expected
        // to be.
        FilesystemPathProvider filesystemPathProvider = new FilesystemPathProvider(new FilesystemTreeSpec[]
        {
          diagnostic.Subtree
        }, this._loggerFactory);
        if (!this.EnsurePhysicalPathIsCorrect(diagnostic.Subtree, itemDictionary, filesystemPathProvider, fix))
          valid = false;
        if (!quick)
        {
          this._logger.LogTrace("Checking for extra non-serialized-item files...");
          this.HandleIgnoredFiles(diagnostic.Subtree, diagnostic.IgnoredFiles);
        }
        // Runs after the fixes above have deleted or moved files, so folders those fixes emptied
        // are found in the same run.
        if (!quick)
          this.HandleEmptyFolders(diagnostic.Subtree, fix);
        this._logger.LogTrace("Processing complete.");
      }
      return valid;
    }

    /// <summary>
    /// For each indexed item, asks the provider for the expected file path from the item path,
    /// keeping the file's current extension, and passes it through Uri.LocalPath to get a local
    /// file-system path. A mismatch counts as invalid only when not fixing; when fixing, the file
    /// is moved and an existing file at the target stops the run with NonUniquePathException.
    /// </summary>
    private bool EnsurePhysicalPathIsCorrect(FilesystemTreeSpec subtree, IDictionary<Guid, IFilesystemItemMetadata> itemDictionary, IFilesystemPathProvider filesystemPathProvider, bool fix)
    {
      bool valid = true;
      foreach (IFilesystemItemMetadata filesystemItemMetadata in itemDictionary.Values)
      {
        string localPath = new Uri(filesystemPathProvider.GetPhysicalPathForItemPath(filesystemItemMetadata.Path, Path.GetExtension(filesystemItemMetadata.PhysicalPath))).LocalPath;
        // The comparison is ordinal, so a difference in letter case alone is a mismatch, handled
        // by the temporary-name move below.
        if (!localPath.Equals(filesystemItemMetadata.PhysicalPath, StringComparison.Ordinal))
        {
          this.LogInvalidPhysicalPath(subtree, filesystemItemMetadata, localPath, fix);
          if (fix)
          {
            string directoryName = Path.GetDirectoryName(localPath);
            // File.Move does not create missing folders, so the target directory is created first.
            if (!Directory.Exists(directoryName))
              Directory.CreateDirectory(directoryName);
            string sourcePath = filesystemItemMetadata.PhysicalPath;
            // When the paths differ only in letter case, the file is moved to a temporary name
            // first, so the final move makes the new casing stick on case-insensitive filesystems.
            if (filesystemItemMetadata.PhysicalPath.Equals(localPath, StringComparison.OrdinalIgnoreCase))
            {
              // A new GUID name keeps the temporary file from clashing with others in the same
              // directory.
              string temporaryPath = Path.Combine(Path.GetDirectoryName(sourcePath), Guid.NewGuid().ToString() + ".temp");
              File.Move(sourcePath, temporaryPath);
              sourcePath = temporaryPath;
            }
            // Checked after the case-only rename, so on a case-insensitive filesystem the original
            // file no longer occupies localPath; a file found here is a different one, and fixing
            // stops rather than overwriting it.
            if (File.Exists(localPath))
            {
              string physicalPath = this.ShortenPhysicalPath(subtree, localPath);
              throw new NonUniquePathException("Unable to move a file " + this.ShortenPhysicalPath(subtree, filesystemItemMetadata.PhysicalPath) + " to " + physicalPath + " because " + physicalPath + " already exists");
            }
            File.Move(sourcePath, localPath);
            this.LogIssueResolution("[M] " + this.ShortenPhysicalPath(subtree, filesystemItemMetadata.PhysicalPath) + " -> " + this.ShortenPhysicalPath(subtree, localPath));
          }
          else
            valid = false;
        }
      }
      return valid;
    }

    /// <summary>
    /// Repeats passes until one removes no orphan, because dropping an orphan from the index can
    /// orphan its children. Example: A is missing, B is a child of A, C is a child of B. Pass 1
    /// drops B while C still finds B; pass 2 drops C; pass 3 finds nothing and ends. Items whose
    /// path does not match their parent's path are also dropped but do not cause another pass.
    /// </summary>
    private bool CheckForInvalidParentRelationships(FilesystemTreeSpec subtree, IDictionary<Guid, IFilesystemItemMetadata> itemDictionary, bool fix)
    {
      bool valid = true;
      bool removedOrphan;
      do
      {
        removedOrphan = false;
        // Removals are gathered and applied after the loop because a dictionary cannot be changed
        // while its values are being enumerated.
        List<Guid> removedIds = new List<Guid>();
        foreach (IFilesystemItemMetadata itemMetadata in itemDictionary.Values)
        {
          // The subtree root has no parent inside the subtree, and with ChildrenOnly scope the
          // root is not serialized, so the root's direct children need none either; both are skipped.
          if (!itemMetadata.Path.Equals(subtree.Path))
          {
            if (subtree.Scope != TreeScope.ChildrenOnly || !itemMetadata.Path.CreateParentPath().Equals(subtree.Path))
            {
              IFilesystemItemMetadata parentMetadata;
              // The parent is looked up by ID in this subtree's index only, so a parent serialized
              // in another subtree counts as missing.
              if (!itemDictionary.TryGetValue(itemMetadata.ParentId, out parentMetadata))
              {
                // The orphan leaves the index even when not fixing, so the path check skips it and
                // its children show up as orphans on the next pass.
                removedIds.Add(itemMetadata.Id);
                removedOrphan = true;
                this.LogOrphanParentId(subtree, itemMetadata, fix);
                if (fix)
                {
                  File.Delete(itemMetadata.PhysicalPath);
                  this.LogIssueResolution("[D] " + this.ShortenPhysicalPath(subtree, itemMetadata.PhysicalPath));
                }
                else
                  valid = false;
              }
              else if (!parentMetadata.Path.Equals(itemMetadata.Path.CreateParentPath()))
              {
                // The parent exists, but the item's path is not directly under it. This is
                // reported for a manual fix only, even in fix mode, so valid is always set to
                // false. The suggested path is the parent's path plus the item's own name.
                removedIds.Add(itemMetadata.Id);
                string message = "INVALID PATH: Item " + this.ShortenItemPath(subtree, itemMetadata.Path) + " did not match parent item path, " + Environment.NewLine + this.ShortenItemPath(subtree, parentMetadata.Path);
                this.LogIssue(message, false, string.Format("MANUAL FIX: Item path in {0} should be updated to {1}{2}", this.ShortenPhysicalPath(subtree, itemMetadata.PhysicalPath), Environment.NewLine, parentMetadata.Path.Concatenate(itemMetadata.Path.ItemName)), false);
                valid = false;
              }
            }
          }
        }
        foreach (Guid key in removedIds)
          itemDictionary.Remove(key);
      }
      while (removedOrphan);
      return valid;
    }

    /// <summary>
    /// Items that the subtree's include rules reject are dropped from the index, and their files
    /// are deleted when fixing. Because this runs before the parent check, any still-included
    /// children of a dropped item then count as orphans.
    /// </summary>
    private bool CheckForNonIncludedItems(FilesystemTreeSpec subtree, IDictionary<Guid, IFilesystemItemMetadata> itemDictionary, bool fix)
    {
      bool valid = true;
      List<Guid> removedIds = new List<Guid>();
      foreach (IFilesystemItemMetadata filesystemItemMetadata in itemDictionary.Values)
      {
        if (!subtree.IncludesPath(filesystemItemMetadata.Path, null))
        {
          removedIds.Add(filesystemItemMetadata.Id);
          this.LogNonIncludedItem(subtree, filesystemItemMetadata, fix);
          if (fix)
          {
            File.Delete(filesystemItemMetadata.PhysicalPath);
            this.LogIssueResolution("[D] " + this.ShortenPhysicalPath(subtree, filesystemItemMetadata.PhysicalPath));
          }
          else
            valid = false;
        }
      }
      foreach (Guid key in removedIds)
        itemDictionary.Remove(key);
      return valid;
    }

    private void HandleIgnoredFiles(
      FilesystemTreeSpec subtree,
      IReadOnlyCollection<FileInfo> ignoredFiles)
    {
      foreach (FileInfo ignoredFile in ignoredFiles)
      {
        // Hidden files are skipped; any other ignored file is reported as a warning, never
        // deleted, and never changes the result.
        if ((ignoredFile.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
        {
          string message = "EXTRA FILE: " + this.ShortenPhysicalPath(subtree, ignoredFile.FullName);
          this.LogIssue(message, false, "MANUAL FIX: delete or simply ignore warning", true);
        }
      }
    }

    private bool HandleMissingRoot(FilesystemSubtreeDiagnostics diagnostics)
    {
      if (!diagnostics.RootExists)
      {
        string message = "MISSING ITEMS DIRECTORY: " + diagnostics.Subtree.PhysicalPath + ": " + Environment.NewLine + "The serialized items directory did not exist.";
        this.LogIssue(message, false, "MANUAL FIX: most likely the items need to be pulled from Sitecore. It is also possible the include's `path` attribute is invalid, or the `defaultModuleRelativeSerializationPath` in sitecore.json is incorrect.", true);
        return false;
      }
      return true;
    }

    private bool HandleParseErrors(FilesystemTreeSpec subtree, IReadOnlyCollection<(Exception exception, FileInfo file)> readErrors)
    {
      // Each read failure is logged with the exception message and, after a dash, the inner
      // exception's message, which is empty when there is no inner exception. The subtree passes
      // only when there were no read errors.
      foreach ((Exception exception, FileInfo file) in readErrors)
      {
        string message = "CORRUPT FILE: " + this.ShortenPhysicalPath(subtree, file.FullName) + ": " + Environment.NewLine + exception.Message + " - " + exception.InnerException?.Message;
        this.LogIssue(message, false, "MANUAL FIX: delete + pull fresh copy, or hand editing");
      }
      return readErrors.Count == 0;
    }

    /// <summary>
    /// A folder counts as empty when no file exists anywhere beneath it, so each folder in a nested
    /// chain of empty folders is reported. A missing root returns at once, and this check never
    /// affects the result.
    /// </summary>
    private void HandleEmptyFolders(FilesystemTreeSpec subtree, bool fix)
    {
      DirectoryInfo rootDirectory = new DirectoryInfo(subtree.PhysicalPath);
      if (!rootDirectory.Exists)
        return;
      foreach (DirectoryInfo directory in rootDirectory.EnumerateDirectories("*", SearchOption.AllDirectories))
      {
        if (!directory.EnumerateFiles("*", SearchOption.AllDirectories).Any())
        {
          this.LogEmptyFolder(subtree, directory, fix);
          if (fix)
          {
            directory.Delete(true);
            this.LogIssueResolution("[D] " + this.ShortenPhysicalPath(subtree, directory.FullName));
          }
        }
      }
    }

    /// <summary>
    /// When an ID was already seen in this or an earlier subtree, HandleDuplicateItemId picks the
    /// newer file. That winner replaces the entry in both the shared index and this subtree's
    /// index, even when the winner belongs to an earlier subtree. The losing item leaves the
    /// indexes whether or not its file was deleted.
    /// </summary>
    private bool TryBuildItemIndexAndFindDuplicateIds(FilesystemTreeSpec subtree, IReadOnlyList<IFilesystemItemMetadata> metadatas, bool fix, IDictionary<Guid, SubtreeItem> allSubtreesDictionary, out IDictionary<Guid, IFilesystemItemMetadata> dictionary)
    {
      Dictionary<Guid, IFilesystemItemMetadata> itemsById = new Dictionary<Guid, IFilesystemItemMetadata>(metadatas.Count);
      bool valid = true;
      foreach (IFilesystemItemMetadata metadata in metadatas)
      {
        SubtreeItem subtreeItem = new SubtreeItem(subtree, metadata);
        if (allSubtreesDictionary.ContainsKey(metadata.Id))
        {
          SubtreeItem remainingFile;
          if (!this.HandleDuplicateItemId(subtreeItem, allSubtreesDictionary[metadata.Id], fix, out remainingFile))
            valid = false;
          itemsById[metadata.Id] = remainingFile.Item;
          allSubtreesDictionary[metadata.Id] = remainingFile;
        }
        else
        {
          // Every key in itemsById is also in the shared index, so an ID missing from the shared
          // index cannot already be here and Add does not throw.
          itemsById.Add(metadata.Id, metadata);
          allSubtreesDictionary.Add(metadata.Id, subtreeItem);
        }
      }
      dictionary = itemsById;
      return valid;
    }

    private bool CheckForNonUniquePaths(IEnumerable<FilesystemSubtreeDiagnostics> diagnostics, bool fix)
    {
      // Item paths are compared without regard to case across all subtrees, so paths that differ
      // only in case count as clashes. The first occurrence is kept, and each later one is
      // reported against it.
      Dictionary<string, SubtreeItem> itemsByPath = new Dictionary<string, SubtreeItem>(StringComparer.OrdinalIgnoreCase);
      bool valid = true;
      foreach (FilesystemSubtreeDiagnostics diagnostic in diagnostics)
      {
        foreach (IFilesystemItemMetadata itemMetadata in diagnostic.ItemMetadataList)
        {
          string pathString = itemMetadata.Path.ToPathString();
          SubtreeItem nonUniqueItem = new SubtreeItem(diagnostic.Subtree, itemMetadata);
          if (itemsByPath.ContainsKey(pathString))
          {
            valid = false;
            this.LogNonUniquePath(nonUniqueItem, itemsByPath[pathString], fix);
          }
          else
            itemsByPath.Add(pathString, nonUniqueItem);
        }
      }
      return valid;
    }

    /// <summary>
    /// The item with the later LastModified is kept. On a tie, item2 (the entry already in the
    /// index) is kept and item1 is the deletion target. A file is deleted only when fixing and both
    /// items share the same subtree spec. Across subtrees the method returns false even in fix
    /// mode, so both files stay for a manual fix.
    /// </summary>
    private bool HandleDuplicateItemId(SubtreeItem item1, SubtreeItem item2, bool fix, out SubtreeItem remainingFile)
    {
      SubtreeItem targetDeletion = item1.Item.LastModified > item2.Item.LastModified ? item2 : item1;
      remainingFile = item1.Item.LastModified > item2.Item.LastModified ? item1 : item2;
      this.LogDuplicateItemId(item1, item2, targetDeletion, fix);
      if (!fix)
        return false;
      if (item1.Subtree == item2.Subtree)
      {
        File.Delete(targetDeletion.Item.PhysicalPath);
        this.LogIssueResolution("[D] " + this.ShortenPhysicalPath(targetDeletion.Subtree, targetDeletion.Item.PhysicalPath));
        return true;
      }
      return false;
    }

    private void LogInvalidPhysicalPath(FilesystemTreeSpec subtree, IFilesystemItemMetadata item, string expectedPhysicalPath, bool fixing) => this.LogIssue("INCORRECT FILE PATH: " + this.ShortenItemPath(subtree, item.Path) + ", " + Environment.NewLine + "found:    " + this.ShortenPhysicalPath(subtree, item.PhysicalPath) + ", " + Environment.NewLine + "expected: " + this.ShortenPhysicalPath(subtree, expectedPhysicalPath), fixing, "Fix will move to correct location", false);

    private void LogOrphanParentId(FilesystemTreeSpec subtree, IFilesystemItemMetadata orphanItem, bool fixing) => this.LogIssue(string.Format("ORPHAN ITEM: {0}, {1}parent {2} not serialized", this.ShortenPhysicalPath(subtree, orphanItem.PhysicalPath), Environment.NewLine, orphanItem.ParentId), fixing, "Fix will delete orphan file", false);

    private void LogNonIncludedItem(FilesystemTreeSpec subtree, IFilesystemItemMetadata item, bool fixing) => this.LogIssue("EXTRA ITEM: " + this.ShortenItemPath(subtree, item.Path) + " is not included, but is serialized as " + Environment.NewLine + this.ShortenPhysicalPath(subtree, item.PhysicalPath), fixing, "Fix will delete file", false);

    private void LogEmptyFolder(FilesystemTreeSpec subtree, DirectoryInfo emptyFolder, bool fixing) => this.LogIssue("EMPTY FOLDER: " + this.ShortenPhysicalPath(subtree, emptyFolder.FullName), fixing, "Fix will delete empty folder", true);

    private void LogDuplicateItemId(SubtreeItem item1, SubtreeItem item2, SubtreeItem targetDeletion, bool fixing)
    {
      string fixActionDescription = "Fix removes older file " + targetDeletion.Item.PhysicalPath;
      if (item1.Subtree != item2.Subtree)
        fixActionDescription = "MANUAL FIX: Modify your serialization configurations to include the item only once, then delete one of the duplicate files";
      this.LogIssue(string.Format("DUPLICATE ID: {0} found in {1}{2}, and {3}{4}", item1.Item.Id, Environment.NewLine, item1.Item.PhysicalPath, Environment.NewLine, item2.Item.PhysicalPath), fixing, fixActionDescription, false);
    }

    /// <summary>
    /// In fix mode this throws after logging, so validation stops before any move or delete is made
    /// on items whose paths clash.
    /// </summary>
    private void LogNonUniquePath(SubtreeItem item1, SubtreeItem item2, bool fixing)
    {
      this.LogIssue(string.Format("NON-UNIQUE ITEM PATH: {0} found in {1}{2}, and {3}{4}", item1.Item.Path, Environment.NewLine, item1.Item.PhysicalPath, Environment.NewLine, item2.Item.PhysicalPath), fixing, "MANUAL FIX: rename one of the items (change 'path' in file, run fix) so they have unique item paths", false);
      if (!fixing)
        return;
      throw new NonUniquePathException("Non-unique paths must be fixed manually before completing validation to prevent possible corruption. Fix the non-unique paths before running validation in fix mode.");
    }

    /// <summary>
    /// With debug logging on, the full item path is always shown. Otherwise a path under the
    /// subtree root is shown relative to it with a "~" prefix, and the full path is the fallback
    /// when CreateRelativePathFrom returns null.
    /// </summary>
    private string ShortenItemPath(
      FilesystemTreeSpec subtree,
      ItemPath path)
    {
      if (this._logger.IsEnabled(LogLevel.Debug))
        return path.ToPathString();
      ItemPath relativePathFrom = path.CreateRelativePathFrom(subtree.Path);
      return relativePathFrom != null ? "~" + relativePathFrom.ToPathString() : path.ToPathString();
    }

    /// <summary>
    /// Removes the subtree's physical root prefix (an ordinal, case-sensitive match) and adds "~".
    /// Example: root C:\proj\items and file C:\proj\items\a.yml give ~\a.yml. Paths outside the
    /// root, or any path when debug logging is on, stay in full.
    /// </summary>
    private string ShortenPhysicalPath(
      FilesystemTreeSpec subtree,
      string physicalPath)
    {
      return this._logger.IsEnabled(LogLevel.Debug) || !physicalPath.StartsWith(subtree.PhysicalPath, StringComparison.Ordinal) ? physicalPath : "~" + physicalPath.Substring(subtree.PhysicalPath.Length);
    }

    /// <summary>
    /// The message is logged as a warning or an error. When fixing, only the message is written.
    /// Otherwise the "&gt; " advice follows as a warning, and then an empty information line
    /// separates the entries.
    /// </summary>
    private void LogIssue(string message, bool fixing, string fixActionDescription, bool warning = false)
    {
      string fixMessage = "> " + fixActionDescription;
      if (warning)
      {
        this._logger.LogWarning(message);
        if (fixing)
          return;
        this._logger.LogWarning(fixMessage);
        this._logger.LogInformation(string.Empty);
      }
      else
      {
        this._logger.LogError(message);
        if (fixing)
          return;
        this._logger.LogWarning(fixMessage);
        this._logger.LogInformation(string.Empty);
      }
    }

    /// <summary>
    /// Callers tag resolution lines with [M] for moved files and [D] for deleted files or folders.
    /// Each one is followed by a blank line.
    /// </summary>
    private void LogIssueResolution(string message)
    {
      this._logger.LogInformation(message);
      this._logger.LogInformation(string.Empty);
    }

    /// <summary>
    /// Pairs item metadata with the subtree it was read from, so the duplicate ID and path clash
    /// handling can tell whether two items share a subtree and shorten paths against the right
    /// root.
    /// </summary>
    private class SubtreeItem
    {
      public FilesystemTreeSpec Subtree { get; }

      public IFilesystemItemMetadata Item { get; }

      public SubtreeItem(FilesystemTreeSpec subtree, IFilesystemItemMetadata item)
      {
        this.Subtree = subtree;
        this.Item = item;
      }
    }
  }
}
