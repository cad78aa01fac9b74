/*
 * Applies item commands to serialized files on disk. Commands flow through the base class's
 * batching and preprocessor pipeline, and each batch is applied one command at a time. Create and
 * update commands write the item file. Recycle deletes the item file and its child folders. Rename
 * and move read the whole serialized subtree, rebase every item onto the new path, write the
 * copies in parallel, and then delete old files that were not rewritten. The path provider maps
 * item paths to files, and the formatter supplies the file extension and reads and writes file
 * content.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting;
using Sitecore.ZalneVio.Serialization.Client.Execution;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using Sitecore.ZalneVio.Serialization.Client.Execution.Preprocessing;
using Sitecore.ZalneVio.Serialization.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks.Dataflow;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Execution
{
  public class FilesystemCommandExecutor : BaseCommandExecutor
  {
    private readonly IFilesystemPathProvider _filesystemPathProvider;
    private readonly ILogger<FilesystemCommandExecutor> _logger;
    private readonly ISerializationFormatter _serializationFormatter;

    public FilesystemCommandExecutor(
      IFilesystemPathProvider filesystemPathProvider,
      ISerializationFormatter serializationFormatter,
      ILogger<FilesystemCommandExecutor> logger) : base(logger)
    {
      this._logger = logger.ThrowIfNull(nameof(logger));
      this._filesystemPathProvider = filesystemPathProvider.ThrowIfNull(nameof(filesystemPathProvider));
      this._serializationFormatter = serializationFormatter.ThrowIfNull(nameof(serializationFormatter));
    }

    public override async Task ExecuteCommands(
      ISourceBlock<IItemCommand> commands,
      IReadOnlyList<IExecutionPreprocessor> preprocessorPipeline,
      CancellationToken cancellationToken = default)
    {
      commands.ThrowIfNull(nameof(commands));
      preprocessorPipeline.ThrowIfNull(nameof(preprocessorPipeline));
      // The lambda awaits each command in turn, so commands within a batch are never applied
      // concurrently.
      await this.ExecuteCommandsInSerialBatches(commands, 26, 4, preprocessorPipeline, async commandBatch =>
      {
        foreach (IItemCommand command in commandBatch)
          await this.ExecuteCommand(command, cancellationToken).ConfigureAwait(false);
      }, cancellationToken).ConfigureAwait(false);
    }

    private async Task ExecuteCommand(IItemCommand command, CancellationToken cancellationToken)
    {
      if (command is CreateCommand createCommand)
      {
        if (createCommand.SourceItemData == null)
          throw new InvalidOperationException("Received CreateCommand to execute without SourceItemData");
        // The signature from the command's source item metadata is copied onto the data before
        // writing.
        createCommand.SourceItemData.DataSignature = command.SourceItem.Value.DataSignature;
        using (this._logger.BeginWriteItem(true, createCommand.SourceItemData))
        {
          string physicalPath = await this.WriteSerializedItem(createCommand.SourceItemData, cancellationToken).ConfigureAwait(false);
          this._logger.CreateItem(createCommand.SourceItemData, physicalPath);
        }
        // The item data is released once written, so large batches do not keep every item's
        // content in memory.
        createCommand.SourceItemData = null;
      }
      else if (command is UpdateCommand updateCommand)
      {
        updateCommand.SourceItemData.DataSignature = command.SourceItem.Value.DataSignature;
        using (this._logger.BeginWriteItem(false, updateCommand.SourceItemData))
        {
          string physicalPath = await this.WriteSerializedItem(updateCommand.SourceItemData, cancellationToken).ConfigureAwait(false);
          this._logger.UpdateItem(updateCommand.SourceItemData, physicalPath);
        }
        updateCommand.SourceItemData = null;
      }
      else
      {
        // Recycle returns straight away because RemoveSerializedItem handles its own logging
        // scope.
        if (command is RecycleCommand recycleCommand)
        {
          this.RemoveSerializedItem(recycleCommand.SourceItem.Value);
          return;
        }
        if (command is RenameCommand renameCommand)
        {
          // The file currently on disk sits at the destination item's path, and it moves to the
          // source item's path. If no such file exists there is nothing to rename, so the command
          // is a no-op.
          string physicalPathForItemPath = this._filesystemPathProvider.GetPhysicalPathForItemPath(renameCommand.DestinationItem.Value.Path, this._serializationFormatter.Extension);
          if (!File.Exists(physicalPathForItemPath))
            return;
          // Rename passes allowOverwrite as true, so an existing file at the new path is replaced.
          // Move passes false and fails instead.
          await this.MoveSerializedItem(renameCommand.DestinationItem.Value.Path, renameCommand.SourceItem.Value.Path, renameCommand.SourceItem.Value.ParentId, true, cancellationToken).ConfigureAwait(false);
        }
        else
        {
          if (!(command is MoveCommand moveCommand))
            throw new InvalidOperationException("FilesystemCommandExecutor does not know how to process received command type " + command.GetType().FullName + ".");
          await this.MoveSerializedItem(moveCommand.DestinationItem.Value.Path, moveCommand.SourceItem.Value.Path, moveCommand.SourceItem.Value.ParentId, false, cancellationToken).ConfigureAwait(false);
        }
      }
    }

    private async Task<string> WriteSerializedItem(
      IItemData data,
      CancellationToken cancellationToken)
    {
      // A null result means the path provider could not map the item path, so the write is
      // refused.
      string physicalPathForItemPath = this._filesystemPathProvider.GetPhysicalPathForItemPath(data.Path, this._serializationFormatter.Extension);
      if (physicalPathForItemPath == null)
        throw new FileNotFoundException(string.Format("Attempted to write to ignored or otherwise unresolvable item path {0}. May indicate not applying ignored paths to Sitecore data?", data.Path));
      try
      {
        string directoryName = Path.GetDirectoryName(physicalPathForItemPath);
        if (directoryName != null)
          Directory.CreateDirectory(directoryName);
        // FileMode.Create truncates any existing file, and FileShare.None blocks other readers or
        // writers while the formatter writes.
        using (FileStream fileStream = File.Open(physicalPathForItemPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
          await this._serializationFormatter.WriteSerializedItem(data, fileStream, cancellationToken).ConfigureAwait(false);
          await fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        return physicalPathForItemPath;
      }
      catch (PathTooLongException ex)
      {
        throw new InvalidOperationException("Item path " + data.Path.ToPathString() + " resulted in a physical path that was too long for the filesystem to handle. You may need to lower the `maxRelativePathLength` setting in your subtree config.json. Physical path attempted was " + physicalPathForItemPath + ".", ex);
      }
      catch (Exception ex)
      {
        // A failed write may leave a partial file. It is deleted so that a later read does not
        // meet corrupt content.
        if (File.Exists(physicalPathForItemPath))
          File.Delete(physicalPathForItemPath);
        throw new InvalidOperationException("Error while writing serialized item " + physicalPathForItemPath, ex);
      }
    }

    private void RemoveSerializedItem(IItemMetadata metadata)
    {
      using (this._logger.BeginRecycleItem(metadata))
      {
        // Refuses an empty path, so the delete below can never be aimed at the path provider's
        // mapping for an empty item path.
        if (metadata.Path == null || metadata.Path.Count == 0)
          throw new InvalidOperationException("Metadata to remove had an empty path value. Not deleting directory.");
        string physicalPathForItemPath = this._filesystemPathProvider.GetPhysicalPathForItemPath(metadata.Path, this._serializationFormatter.Extension);
        if (File.Exists(physicalPathForItemPath))
        {
          File.Delete(physicalPathForItemPath);
          this._logger.RecycleItem(metadata, physicalPathForItemPath);
        }
        // Child folders are deleted recursively even when the item file itself was already gone,
        // so orphaned descendants are removed too.
        foreach (string childrenPath in this._filesystemPathProvider.GetChildrenPathsForItemPath(metadata.Path))
        {
          if (Directory.Exists(childrenPath))
          {
            Directory.Delete(childrenPath, true);
            this._logger.RecycleItem(metadata, childrenPath);
          }
        }
      }
    }

    private async Task MoveSerializedItem(
      ItemPath originalPath,
      ItemPath newPath,
      Guid newParentId,
      bool allowOverwrite,
      CancellationToken cancellationToken)
    {
      using (this._logger.BeginMoveItem(originalPath, newPath))
      {
        string physicalPathForItemPath = this._filesystemPathProvider.GetPhysicalPathForItemPath(newPath, this._serializationFormatter.Extension);
        // Checked before anything is read or written, so a refused move changes nothing on disk.
        if (!allowOverwrite && File.Exists(physicalPathForItemPath))
          throw new InvalidOperationException(string.Format("Final path {0} of move/rename from {1} to {2} already existed. Won't overwrite an existing file.", physicalPathForItemPath, originalPath, newPath));
        string originalPhysicalPath = this._filesystemPathProvider.GetPhysicalPathForItemPath(originalPath, this._serializationFormatter.Extension);
        if (!File.Exists(originalPhysicalPath))
          throw new InvalidOperationException(string.Format("Existing item path {0} of move/rename from {1} to {2} didn't exist!", originalPhysicalPath, originalPath, newPath));
        // Everything is read into memory before the writes start, so writes into the new location
        // cannot affect what is being read.
        IReadOnlyList<IFilesystemItemData> itemsToMove = await this.GetSelfAndDescendantSerializedItems(originalPath, cancellationToken).ConfigureAwait(false);
        // All rebased items are written concurrently, and the old files are removed only after
        // every write has succeeded. If a write throws, the originals stay in place.
        string[] writtenFilePaths = await Task.WhenAll(RebaseItems(itemsToMove, originalPath, newPath, newParentId).AsParallel().Select(async movedItem =>
        {
          string filePath = await this.WriteSerializedItem(movedItem, cancellationToken).ConfigureAwait(false);
          this._logger.WriteMovedItem(movedItem, filePath);
          return filePath;
        })).ConfigureAwait(false);
        foreach (string pathToRemove in itemsToMove.Select(item => item.PhysicalPath))
        {
          // The comparison ignores case, so an old file that was just rewritten at the same
          // location, such as one differing only in letter case, is kept rather than deleted.
          if (!writtenFilePaths.Any(writtenFilePath => pathToRemove.Equals(writtenFilePath, StringComparison.OrdinalIgnoreCase)) && File.Exists(pathToRemove))
          {
            File.Delete(pathToRemove);
            this._logger.RecycleMovedItem(pathToRemove);
          }
        }
        this._logger.FinishMovingItem(originalPath, newPath);
      }
    }

    /// <summary>
    /// Re-roots each item by swapping the original path prefix for the new one. For example, moving
    /// /a/b to /a/c turns /a/b/x into /a/c/x, which keeps its parent ID. Only /a/b itself has a
    /// relative path with zero segments, so only it becomes /a/c with newParentId.
    /// </summary>
    private static IEnumerable<IItemData> RebaseItems(
      IEnumerable<IFilesystemItemData> itemsToMove,
      ItemPath originalPath,
      ItemPath newPath,
      Guid newParentId)
    {
      foreach (IFilesystemItemData item in itemsToMove)
      {
        ItemPath relativePath = item.Path.CreateRelativePathFrom(originalPath);
        if (relativePath.Count == 0)
          yield return new TreeRebasingItemData(item, newPath.Concatenate(relativePath), newParentId);
        else
          yield return new TreeRebasingItemData(item, newPath.Concatenate(relativePath), null);
      }
    }

    /// <summary>
    /// Breadth-first walk from the item file at path. Results come parents first, so the subtree
    /// root is always at index 0.
    /// </summary>
    private async Task<IReadOnlyList<IFilesystemItemData>> GetSelfAndDescendantSerializedItems(
      ItemPath path,
      CancellationToken cancellationToken)
    {
      List<IFilesystemItemData> results = new List<IFilesystemItemData>();
      Queue<IFilesystemItemData> processQueue = new Queue<IFilesystemItemData>();
      string rootPhysicalPath = this._filesystemPathProvider.GetPhysicalPathForItemPath(path.ThrowIfNull(nameof(path)), this._serializationFormatter.Extension);
      processQueue.Enqueue(await this.ReadItemData(rootPhysicalPath, cancellationToken).ConfigureAwait(false));
      while (processQueue.Count > 0)
      {
        cancellationToken.ThrowIfCancellationRequested();
        IFilesystemItemData next = processQueue.Dequeue();
        results.Add(next);
        foreach (IFilesystemItemData child in await this.ReadItemChildren(next.Path, cancellationToken).ConfigureAwait(false))
          processQueue.Enqueue(child);
      }
      return results;
    }

    private async Task<IFilesystemItemData> ReadItemData(
      string physicalPath,
      CancellationToken cancellationToken)
    {
      // A missing or unmapped file yields null instead of throwing.
      if (physicalPath == null || !File.Exists(physicalPath))
        return null;
      using (FileStream stream = new FileStream(physicalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        return await this._serializationFormatter.ReadSerializedItem(stream, physicalPath, 0L, cancellationToken).ConfigureAwait(false);
    }

    private Task<IFilesystemItemData[]> ReadItemChildren(
      ItemPath parentPath,
      CancellationToken cancellationToken)
    {
      List<Task<IFilesystemItemData>> processors = new List<Task<IFilesystemItemData>>();
      IReadOnlyList<string> childrenPathsForItemPaths = this._filesystemPathProvider.GetChildrenPathsForItemPath(parentPath);
      // Only files with the formatter's extension count as items. For example, the extension
      // ".yml" gives the filter "*.yml".
      string filter = string.Intern("*" + this._serializationFormatter.Extension);
      foreach (string childrenPath in childrenPathsForItemPaths)
      {
        if (Directory.Exists(childrenPath))
        {
          // TopDirectoryOnly keeps this to direct children; deeper levels are reached as
          // GetSelfAndDescendantSerializedItems dequeues each child.
          foreach (string file in Directory.EnumerateFiles(childrenPath, filter, SearchOption.TopDirectoryOnly))
            processors.Add(this.ReadItemData(file, cancellationToken));
        }
      }
      // All child files start reading together, and the array keeps the order in which they were
      // enumerated.
      return Task.WhenAll(processors);
    }

    /// <summary>
    /// A decorator that exposes an inner item under a new path, and optionally a new parent ID,
    /// while every other member comes from the wrapped item.
    /// </summary>
    private class TreeRebasingItemData : ItemDecorator
    {
      private readonly Guid? _newParentId;

      public TreeRebasingItemData(IItemData innerItem, ItemPath alteredPath, Guid? newParentId = null) : base(innerItem)
      {
        this._newParentId = newParentId;
        this.Path = alteredPath.ThrowIfNull(nameof(alteredPath));
      }

      public override Guid ParentId
      {
        get
        {
          // A null override falls back to the wrapped item's parent, which is how descendants keep
          // their parents during a move.
          return this._newParentId ?? base.ParentId;
        }
      }

      public override ItemPath Path { get; }
    }
  }
}
