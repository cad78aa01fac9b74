/*
 * Defines the event IDs for serialization logging and the shape of a server's result for one
 * command. Changes use IDs in the 1000s, and traces and queries use the 2000s. OperationMessage
 * replays one server message into a local logger, keeping its level, event ID and text.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Sitecore.ZalneVio.Serialization.Logging
{
    public static class SerializationEventIds
    {
        public static readonly EventId Created = new EventId(1001, nameof(Created));
        public static readonly EventId Updated = new EventId(1002, nameof(Updated));
        public static readonly EventId Recycled = new EventId(1003, nameof(Recycled));
        public static readonly EventId Moved = new EventId(1004, nameof(Moved));
        public static readonly EventId FilesystemTreeTrace = new EventId(2001, nameof(FilesystemTreeTrace));
        public static readonly EventId SitecoreTreeTrace = new EventId(2002, nameof(SitecoreTreeTrace));
        public static readonly EventId SitecoreApiQuery = new EventId(2003, nameof(SitecoreApiQuery));
    }

    /// <summary>
    /// The server's result of one serialization command.
    /// </summary>
    public class OperationResult
    {
        public string Name { get; set; }

        public bool Success { get; set; }

        /// <summary>
        /// Defaults to an empty list, so a result with no messages can be enumerated without a null
        /// check.
        /// </summary>
        public IEnumerable<OperationMessage> Messages { get; set; } = new List<OperationMessage>();
    }

    public class OperationMessage
    {
        public LogLevel LogLevel { get; set; }

        public string Message { get; set; }

        public OperationEventId EventId { get; set; }

        public void WriteTo(ILogger logger)
        {
            // A message without an event ID is logged with ID 0 and no name.
            logger.Log(LogLevel, new EventId(EventId?.Id ?? 0, EventId?.Name), Message);
        }
    }

    public class OperationEventId
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
