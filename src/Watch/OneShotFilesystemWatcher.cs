/*
 * Turns the first filesystem event under a set of serialized subtrees into the outcome of a single
 * task. The task comes from StartWatching, which stores the shared cancellation source. A change,
 * create, delete or rename faults the task with a FileChangedException, and a watcher error faults
 * it with that error. In both cases the shared source is cancelled and the watchers are disposed.
 * Cancelling the source from outside cancels the task instead. PauseWatching and RestartWatching
 * switch event raising off and on for every inner watcher. Because the TrySet calls are used, only
 * the first outcome reaches the task, and later events change nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;

namespace Sitecore.ZalneVio.Serialization.Client.Watch
{
    internal class OneShotFilesystemWatcher : IDisposable
    {
        private CancellationTokenSource _cancellationTokenSource;
        private readonly List<FileSystemWatcher> _innerWatchers = new List<FileSystemWatcher>();

        /// <summary>
        /// RunContinuationsAsynchronously stops the awaiting code from running inline on the
        /// watcher's event thread when the task completes.
        /// </summary>
        private readonly TaskCompletionSource<object> _taskCompletionSource
            = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

        public OneShotFilesystemWatcher(IEnumerable<FilesystemTreeSpec> subtrees, string filter)
        {
            foreach (var subtree in subtrees)
            {
                // One recursive watcher per subtree's physical path. Events stay off until
                // StartWatching enables them; RestartWatching does so only after StartWatching.
                var watcher = new FileSystemWatcher(subtree.PhysicalPath, filter);
                watcher.IncludeSubdirectories = true;
                watcher.Changed += WatcherOnChanged;
                watcher.Created += WatcherOnChanged;
                watcher.Deleted += WatcherOnChanged;
                watcher.Renamed += WatcherOnRenamed;
                watcher.Error += WatcherOnError;
                _innerWatchers.Add(watcher);
            }
        }

        public void RestartWatching()
        {
            // A watcher that was never started (local changes allowed) stays off.
            if (_cancellationTokenSource == null)
                return;

            foreach (var watcher in _innerWatchers)
            {
                watcher.EnableRaisingEvents = true;
            }
        }

        public Task StartWatching(CancellationTokenSource cancellationTokenSource)
        {
            _cancellationTokenSource = cancellationTokenSource;
            // After a change or error has faulted the task, the resulting cancellation finds
            // TrySetCanceled has no effect. The callback still disposes the watchers.
            cancellationTokenSource.Token.Register(() =>
            {
                _taskCompletionSource.TrySetCanceled();
                Dispose();
            });

            RestartWatching();

            return _taskCompletionSource.Task;
        }

        public void PauseWatching()
        {
            foreach (var watcher in _innerWatchers)
            {
                watcher.EnableRaisingEvents = false;
            }
        }

        public void Dispose()
        {
            foreach (var watcher in _innerWatchers)
            {
                watcher.Dispose();
            }
        }

        private void WatcherOnError(object sender, ErrorEventArgs e)
        {
            // The task is faulted before Cancel runs, so the registered callback cannot turn this
            // into a cancellation.
            _taskCompletionSource.TrySetException(e.GetException());
            _cancellationTokenSource.Cancel();
            Dispose();
        }

        private void WatcherOnRenamed(object sender, RenamedEventArgs e)
        {
            // RenamedEventArgs is a FileSystemEventArgs, so a rename is reported like any other
            // change, using its new full path.
            WatcherOnChanged(sender, e);
        }

        private void WatcherOnChanged(object sender, FileSystemEventArgs e)
        {
            // The changed file's full path is appended on a new line of the message.
            _taskCompletionSource.TrySetException(
                new FileChangedException("Serialized file was modified outside the watcher! To ensure consistency, watch will be stopped." +
                                            Environment.NewLine +
                                            e.FullPath));

            _cancellationTokenSource.Cancel();
            Dispose();
        }
    }
}
