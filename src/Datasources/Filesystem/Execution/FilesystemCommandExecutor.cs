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
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks.Dataflow;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Execution
{
  /// <summary>
  /// Applies item commands to serialized files on disk: creates and updates write a file, recycles
  /// delete the file and its child directories, moves and renames rewrite the whole subtree at the
  /// new path.
  /// </summary>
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
      this._logger = logger.ThrowIfNull<ILogger<FilesystemCommandExecutor>>(nameof (logger));
      this._filesystemPathProvider = filesystemPathProvider.ThrowIfNull<IFilesystemPathProvider>(nameof (filesystemPathProvider));
      this._serializationFormatter = serializationFormatter.ThrowIfNull<ISerializationFormatter>(nameof (serializationFormatter));
    }

    public override async Task ExecuteCommands(
      ISourceBlock<IItemCommand> commands,
      IReadOnlyList<IExecutionPreprocessor> preprocessorPipeline,
      CancellationToken cancellationToken = default (CancellationToken))
    {
      commands.ThrowIfNull<ISourceBlock<IItemCommand>>(nameof (commands));
      preprocessorPipeline.ThrowIfNull<IReadOnlyList<IExecutionPreprocessor>>(nameof (preprocessorPipeline));
      // Commands are handed over in batches of 26, and the commands inside one batch run strictly
      // one after another.
      await this.ExecuteCommandsInSerialBatches(commands, 26, 4, preprocessorPipeline, new Func<IReadOnlyList<IItemCommand>, Task>(async commandBatch =>
      {
        foreach (IItemCommand command in (IEnumerable<IItemCommand>) commandBatch)
          await this.ExecuteCommand(command, cancellationToken).ConfigureAwait(false);
      }), cancellationToken).ConfigureAwait(false);
    }

    private async Task ExecuteCommand(IItemCommand command, CancellationToken cancellationToken)
    {
      FilesystemCommandExecutor commandExecutor = this;
      if (command is CreateCommand command1)
      {
        if (command1.SourceItemData == null)
          throw new InvalidOperationException("Received CreateCommand to execute without SourceItemData");
        // The data signature comes from the command's source item so that the file written to disk
        // carries it.
        command1.SourceItemData.DataSignature = command.SourceItem.Value.DataSignature;
        using (commandExecutor._logger.BeginWriteItem(true, command1.SourceItemData))
        {
          string str = await commandExecutor.WriteSerializedItem(command1.SourceItemData, cancellationToken).ConfigureAwait(false);
          commandExecutor._logger.CreateItem(command1.SourceItemData, str);
        }
        // The item data is cleared once it has been written, so a large batch does not keep every
        // written item in memory.
        command1.SourceItemData = (IItemData) null;
      }
      else if (command is UpdateCommand command2)
      {
        command2.SourceItemData.DataSignature = command.SourceItem.Value.DataSignature;
        using (commandExecutor._logger.BeginWriteItem(false, command2.SourceItemData))
        {
          string str = await commandExecutor.WriteSerializedItem(command2.SourceItemData, cancellationToken).ConfigureAwait(false);
          commandExecutor._logger.UpdateItem(command2.SourceItemData, str);
        }
        command2.SourceItemData = (IItemData) null;
      }
      else
      {
        if (command is RecycleCommand command3)
        {
          commandExecutor.RemoveSerializedItem(command3.SourceItem.Value);
          return;
        }
        if (command is RenameCommand command4)
        {
          // A rename acts only when the file at the destination path still exists; if it is gone,
          // the rename is skipped without an error.
          string physicalPathForItemPath = commandExecutor._filesystemPathProvider.GetPhysicalPathForItemPath(command4.DestinationItem.Value.Path, commandExecutor._serializationFormatter.Extension);
          if (!File.Exists(physicalPathForItemPath))
            return;
          // Renames pass true for allowOverwrite. A rename that only changes letter case can
          // resolve to the same file, which the overwrite check would otherwise reject.
          await commandExecutor.MoveSerializedItem(command4.DestinationItem.Value.Path, command4.SourceItem.Value.Path, command4.SourceItem.Value.ParentId, true, cancellationToken).ConfigureAwait(false);
        }
        else
        {
          if (!(command is MoveCommand command5))
            throw new InvalidOperationException("FilesystemCommandExecutor does not know how to process received command type " + command.GetType().FullName + ".");
          await commandExecutor.MoveSerializedItem(command5.DestinationItem.Value.Path, command5.SourceItem.Value.Path, command5.SourceItem.Value.ParentId, false, cancellationToken).ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    /// Writes one item to its resolved physical path and returns that path. A null path means the
    /// item path is ignored or cannot be resolved, and that is raised as an error.
    /// </summary>
    private async Task<string> WriteSerializedItem(
      IItemData data,
      CancellationToken cancellationToken)
    {
      string physicalPathForItemPath = this._filesystemPathProvider.GetPhysicalPathForItemPath(data.Path, this._serializationFormatter.Extension);
      if (physicalPathForItemPath == null)
        throw new FileNotFoundException(string.Format("Attempted to write to ignored or otherwise unresolvable item path {0}. May indicate not applying ignored paths to Sitecore data?", (object) data.Path));
      try
      {
        string directoryName = Path.GetDirectoryName(physicalPathForItemPath);
        if (directoryName != null)
          Directory.CreateDirectory(directoryName);
        // FileMode.Create truncates any existing file, and FileShare.None blocks other readers
        // while the write is in progress.
        FileStream fileStream = File.Open(physicalPathForItemPath, FileMode.Create, FileAccess.Write, FileShare.None);
        try
        {
          await this._serializationFormatter.WriteSerializedItem(data, (Stream) fileStream, cancellationToken).ConfigureAwait(false);
          await fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
          if (fileStream != null)
            ((IDisposable) fileStream).Dispose();
        }
        fileStream = (FileStream) null;
        return physicalPathForItemPath;
      }
      catch (PathTooLongException ex)
      {
        throw new InvalidOperationException("Item path " + data.Path.ToPathString() + " resulted in a physical path that was too long for the filesystem to handle. You may need to lower the `maxRelativePathLength` setting in your subtree config.json. Physical path attempted was " + physicalPathForItemPath + ".", (Exception) ex);
      }
      catch (Exception ex)
      {
        // Any failed write deletes the file, so a half-written item is not left behind. A
        // path-too-long failure never opened the file, so it is rethrown without this cleanup.
        if (File.Exists(physicalPathForItemPath))
          File.Delete(physicalPathForItemPath);
        throw new InvalidOperationException("Error while writing serialized item " + physicalPathForItemPath, ex);
      }
    }

    /// <summary>
    /// Deletes the item's file and every child directory recursively. An empty path is refused,
    /// because deleting the children of an empty path could remove a whole tree.
    /// </summary>
    private void RemoveSerializedItem(IItemMetadata metadata)
    {
      using (this._logger.BeginRecycleItem(metadata))
      {
        if (metadata.Path == null || metadata.Path.Count == 0)
          throw new InvalidOperationException("Metadata to remove had an empty path value. Not deleting directory.");
        string physicalPathForItemPath1 = this._filesystemPathProvider.GetPhysicalPathForItemPath(metadata.Path, this._serializationFormatter.Extension);
        if (File.Exists(physicalPathForItemPath1))
        {
          File.Delete(physicalPathForItemPath1);
          this._logger.RecycleItem(metadata, physicalPathForItemPath1);
        }
        foreach (string relativePathsForItemPath in (IEnumerable<string>) this._filesystemPathProvider.GetChildrenPathsForItemPath(metadata.Path))
        {
          if (Directory.Exists(relativePathsForItemPath))
          {
            Directory.Delete(relativePathsForItemPath, true);
            this._logger.RecycleItem(metadata, relativePathsForItemPath);
          }
        }
      }
    }

    /// <summary>
    /// Moves an item and all its descendants: each one is read and rewritten under the new path,
    /// and only then are the old files removed. If a write fails, the original files are still on
    /// disk.
    /// </summary>
    private async Task MoveSerializedItem(
      ItemPath originalPath,
      ItemPath newPath,
      Guid newParentId,
      bool allowOverwrite,
      CancellationToken cancellationToken)
    {
      FilesystemCommandExecutor commandExecutor = this;
      using (commandExecutor._logger.BeginMoveItem(originalPath, newPath))
      {
        string physicalPathForItemPath = commandExecutor._filesystemPathProvider.GetPhysicalPathForItemPath(newPath, commandExecutor._serializationFormatter.Extension);
        if (!allowOverwrite && File.Exists(physicalPathForItemPath))
          throw new InvalidOperationException(string.Format("Final path {0} of move/rename from {1} to {2} already existed. Won't overwrite an existing file.", (object) physicalPathForItemPath, (object) originalPath, (object) newPath));
        string originalPhysicalPath = commandExecutor._filesystemPathProvider.GetPhysicalPathForItemPath(originalPath, commandExecutor._serializationFormatter.Extension);
        if (!File.Exists(originalPhysicalPath))
          throw new InvalidOperationException(string.Format("Existing item path {0} of move/rename from {1} to {2} didn't exist!", (object) originalPhysicalPath, (object) originalPath, (object) newPath));
        IReadOnlyList<IFilesystemItemData> itemsToMove = await commandExecutor.GetSelfAndDescendantSerializedItems(originalPath, cancellationToken).ConfigureAwait(false);
        // The rebased items are written in parallel. Each write goes to its own path, so the
        // writes do not share a file.
        string[] strArray = await Task.WhenAll<string>(FilesystemCommandExecutor.RebaseItems(itemsToMove, originalPath, newPath, newParentId).AsParallel<IItemData>().Select<IItemData, Task<string>>(async movedItem =>
        {
          string filePath = await commandExecutor.WriteSerializedItem(movedItem, cancellationToken).ConfigureAwait(false);
          commandExecutor._logger.WriteMovedItem(movedItem, filePath);
          return filePath;
        })).ConfigureAwait(false);
        using (IEnumerator<string> enumerator = itemsToMove.Select<IFilesystemItemData, string>((Func<IFilesystemItemData, string>) (item => item.PhysicalPath)).GetEnumerator())
        {
          while (enumerator.MoveNext())
          {
            string pathToRemove = enumerator.Current;
            // An old file is kept when the same path was just rewritten, compared without regard
            // to case. Otherwise, on a case-insensitive filesystem, a case-only rename would
            // delete the file it had just written.
            if (!((IEnumerable<string>) strArray).Any<string>((Func<string, bool>) (writtenFilePath => pathToRemove.Equals(writtenFilePath, StringComparison.OrdinalIgnoreCase))) && File.Exists(pathToRemove))
            {
              File.Delete(pathToRemove);
              commandExecutor._logger.RecycleMovedItem(pathToRemove);
            }
          }
        }
        commandExecutor._logger.FinishMovingItem(originalPath, newPath);
      }
    }

    /// <summary>
    /// Maps each item onto the new root, keeping its path relative to the old root. Only the root
    /// item (relative path count 0) gets the new parent ID; descendants keep their own parents. For
    /// example, /a/b/c moved from /a to /x becomes /x/b/c.
    /// </summary>
    private static IEnumerable<IItemData> RebaseItems(
      IEnumerable<IFilesystemItemData> itemsToMove,
      ItemPath originalPath,
      ItemPath newPath,
      Guid newParentId)
    {
      foreach (IFilesystemItemData item in itemsToMove)
      {
        ItemPath relativePath = ((IItemMetadata) item).Path.CreateRelativePathFrom(originalPath);
        if (relativePath.Count == 0)
          yield return (IItemData) new FilesystemCommandExecutor.TreeRebasingItemData((IItemData) item, newPath.Concatenate(relativePath), new Guid?(newParentId));
        else
          yield return (IItemData) new FilesystemCommandExecutor.TreeRebasingItemData((IItemData) item, newPath.Concatenate(relativePath), new Guid?());
      }
    }

    /// <summary>
    /// Walks the tree breadth-first from the item at the given path, so the root comes first in the
    /// result and each parent comes before its children.
    /// </summary>
    private async Task<IReadOnlyList<IFilesystemItemData>> GetSelfAndDescendantSerializedItems(
      ItemPath path,
      CancellationToken cancellationToken)
    {
      List<IFilesystemItemData> results = new List<IFilesystemItemData>();
      Queue<IFilesystemItemData> processQueue = new Queue<IFilesystemItemData>();
      string rootPhysicalPath = this._filesystemPathProvider.GetPhysicalPathForItemPath(path.ThrowIfNull<ItemPath>(nameof (path)), this._serializationFormatter.Extension);
      Queue<IFilesystemItemData> filesystemItemDataQueue1 = processQueue;
      // The caller has already checked that the root file exists, so this read is expected to
      // return an item.
      IFilesystemItemData filesystemItemData1 = await this.ReadItemData(rootPhysicalPath, cancellationToken).ConfigureAwait(false);
      filesystemItemDataQueue1.Enqueue(filesystemItemData1);
      while (processQueue.Count > 0)
      {
        cancellationToken.ThrowIfCancellationRequested();
        IFilesystemItemData next = processQueue.Dequeue();
        results.Add(next);
        Queue<IFilesystemItemData> filesystemItemDataQueue2 = processQueue;
        IFilesystemItemData[] itemDataArray = await this.ReadItemChildren(next.Path, cancellationToken).ConfigureAwait(false);
        foreach (IFilesystemItemData filesystemItemData2 in itemDataArray)
          filesystemItemDataQueue2.Enqueue(filesystemItemData2);
      }
      return (IReadOnlyList<IFilesystemItemData>) results;
    }

    private async Task<IFilesystemItemData> ReadItemData(
      string physicalPath,
      CancellationToken cancellationToken)
    {
      // A null or missing path returns null instead of throwing.
      if (physicalPath == null || !File.Exists(physicalPath))
        return (IFilesystemItemData) null;
      FileStream stream = new FileStream(physicalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
      try
      {
        return await this._serializationFormatter.ReadSerializedItem((Stream) stream, physicalPath, 0L, cancellationToken).ConfigureAwait(false);
      }
      finally
      {
        if (stream != null)
          ((IDisposable) stream).Dispose();
      }
    }

    private Task<IFilesystemItemData[]> ReadItemChildren(
      ItemPath parentPath,
      CancellationToken cancellationToken)
    {
      List<Task<IFilesystemItemData>> processors = new List<Task<IFilesystemItemData>>();
      IReadOnlyList<string> childrenPathsForItemPaths = this._filesystemPathProvider.GetChildrenPathsForItemPath(parentPath);
      // Only files ending in the formatter's extension are read, from the top level of each child
      // directory.
      string filter = string.Intern("*" + this._serializationFormatter.Extension);
      foreach (string str in (IEnumerable<string>) childrenPathsForItemPaths)
      {
        if (Directory.Exists(str))
        {
          foreach (string file in Directory.EnumerateFiles(str, filter, SearchOption.TopDirectoryOnly))
            processors.Add(this.ReadItemData(file, cancellationToken));
        }
      }
      // Every child file in all the child directories is read concurrently.
      return Task.WhenAll<IFilesystemItemData>((IEnumerable<Task<IFilesystemItemData>>) processors);
    }

    /// <summary>
    /// Wraps an item to report a new path and, when one is given, a new parent ID. All other values
    /// come from the wrapped item.
    /// </summary>
    private class TreeRebasingItemData : ItemDecorator
    {
      private readonly Guid? _newParentId;

      public TreeRebasingItemData(IItemData innerItem, ItemPath alteredPath, Guid? newParentId = null) : base(innerItem)
      {
        this._newParentId = newParentId;
        this.Path = alteredPath.ThrowIfNull<ItemPath>(nameof (alteredPath));
      }

      public override Guid ParentId
      {
        get
        {
          Guid? newParentId = this._newParentId;
          return !newParentId.HasValue ? base.ParentId : newParentId.GetValueOrDefault();
        }
      }

      public override ItemPath Path { get; }
    }
  }
}
