/*
 * Polls the Sitecore management GraphQL history endpoint and hands each non-empty batch of change
 * entries to every registered handler. The first registration starts one shared polling task. That
 * task reads the current timestamp, then after each delay asks for entries since the last
 * timestamp, awaits all handlers together and only then advances the timestamp. Every registration
 * awaits that same task, so it runs until the shared token source is cancelled or a query or
 * handler fails, which cancels the source and faults every caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Common.Request;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Sc;
using Sitecore.ZalneVio.Serialization.Models;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace Sitecore.ZalneVio.Serialization.Client.Watch
{
    public class SitecoreWatcher : IDisposable
    {
        /// <summary>
        /// Reads only the server's current timestamp, which becomes the starting point, so changes
        /// made before watching began are not delivered.
        /// </summary>
        private const string _timestampQuery = @"
{
  history {
    currentTimestamp
  }
}";

        /// <summary>
        /// Returns the entries newer than the given timestamp together with the timestamp to use
        /// for the next poll.
        /// </summary>
        private const string _entriesQuery = @"
query Entries($timestamp: String!) {
  history {
    currentTimestamp
    entries(timestamp: $timestamp) {
      id
      path
      database
      oldPath
      changeType
    }
  }
}";

        /// <summary>
        /// Guards the first start so that concurrent registrations create only one polling task.
        /// </summary>
        private readonly SemaphoreSlim _startLock = new SemaphoreSlim(1, 1);
        // A concurrent queue, so a handler registered while the loop hands out a batch is safe.
        private readonly ConcurrentQueue<Func<IReadOnlyList<HistoryEntry>, CancellationToken, Task>> _handlers = new ConcurrentQueue<Func<IReadOnlyList<HistoryEntry>, CancellationToken, Task>>();

        private readonly ISitecoreApiClient _apiClient;
        private readonly ILogger _logger;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly int _pollIntervalMs;
        private long _lastTimestamp;
        private Task? _watcher;

        public SitecoreWatcher(int pollIntervalMs, ISitecoreApiClient apiClient, ILogger<SitecoreWatcher> logger, CancellationTokenSource cancellationTokenSource)
        {
            // For example, 500 is rejected, while 1000 polls once a second.
            if (pollIntervalMs < 1000)
                throw new ArgumentOutOfRangeException(nameof(pollIntervalMs), "Can't poll faster than once a second.");

            _pollIntervalMs = pollIntervalMs;
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _cancellationTokenSource = cancellationTokenSource ?? throw new ArgumentNullException(nameof(cancellationTokenSource));
        }

        public async Task RegisterWatcher(Func<IReadOnlyList<HistoryEntry>, CancellationToken, Task> handleChangeFunc)
        {
            if (_watcher == null)
            {
                await _startLock.WaitAsync(100000).ConfigureAwait(false);

                try
                {
                    // Checked again under the lock because another caller may have started the
                    // loop while this one was waiting.
                    if (_watcher == null)
                        _watcher = StartWatching();
                }
                finally
                {
                    _startLock.Release();
                }
            }

            _handlers.Enqueue(handleChangeFunc);

            // The returned task completes only when polling stops, so awaiting a registration
            // lasts for the life of the watcher.
            await _watcher.ConfigureAwait(false);
        }

        public void Dispose()
        {
            // Polling is cancelled before its token source is disposed, and the loop's task is
            // disposed only once it has finished.
            if (_cancellationTokenSource?.IsCancellationRequested == false)
                _cancellationTokenSource.Cancel();
            _cancellationTokenSource?.Dispose();
            _startLock?.Dispose();
            if (_watcher?.IsCompleted == true)
                _watcher.Dispose();
        }

        private async Task StartWatching()
        {
            try
            {
                var timestampQuery = new GraphQLRequest { Query = _timestampQuery };

                var historyAdapter = await _apiClient.RunQuery<HistoryAdapter>("/sitecore/api/management", timestampQuery, "history", _cancellationTokenSource.Token).ConfigureAwait(false);

                _lastTimestamp = historyAdapter!.CurrentTimestamp;

                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    // The delay comes before each query, so the first batch is requested one
                    // interval after the starting timestamp is read; cancellation throws here and
                    // leaves the loop through the catch.
                    await Task.Delay(_pollIntervalMs, _cancellationTokenSource.Token).ConfigureAwait(false);

                    var recordsQuery = new GraphQLRequest { Query = _entriesQuery, Variables = new { timestamp = _lastTimestamp.ToString(CultureInfo.InvariantCulture) } };

                    var queryResults = await _apiClient.RunQuery<HistoryAdapter>("/sitecore/api/management", recordsQuery, "history", _cancellationTokenSource.Token).ConfigureAwait(false);

                    _logger.LogTrace($"Watch polling: {queryResults!.Entries.Count} updates");

                    if (queryResults.Entries.Count > 0)
                    {
                        // Handlers run concurrently on the same list of entries, and the timestamp
                        // is advanced only after all of them have finished.
                        await Task.WhenAll(_handlers.Select(handler => handler(queryResults.Entries, _cancellationTokenSource.Token))).ConfigureAwait(false);
                    }

                    _lastTimestamp = queryResults.CurrentTimestamp;
                }
            }
            catch
            {
                // Cancelling the shared source stops other work that uses its token before the
                // error is rethrown to every awaiting caller.
                _cancellationTokenSource.Cancel();
                throw;
            }
        }

        private class HistoryAdapter
        {
            public long CurrentTimestamp { get; set; }

            public List<HistoryEntry> Entries { get; set; } = null!;
        }
    }
}
