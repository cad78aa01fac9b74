using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    /// <summary>
    /// Records what is logged, so a test can look for the explanation it expects.
    /// </summary>
    internal sealed class ListLogger : ILogger
    {
        public List<(LogLevel Level, string Message)> Entries { get; } = new List<(LogLevel, string)>();

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            lock (Entries)
            {
                Entries.Add((logLevel, formatter(state, exception)));
            }
        }
    }
}
