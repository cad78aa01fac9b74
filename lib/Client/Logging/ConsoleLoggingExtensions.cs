using System;
using Microsoft.Extensions.Logging;

namespace Sitecore.ZalneVio.Client.Logging
{
    /// <summary>
    /// Messages meant for a console host. The color is a hint carried in the log scope; loggers that
    /// cannot color output ignore it.
    /// </summary>
    public static class ConsoleLoggingExtensions
    {
        public static void LogConsoleInformation(this ILogger logger, string message, ConsoleColor color)
        {
            using (logger.BeginScope(color))
            {
                logger.LogInformation(message);
            }
        }

        public static void LogConsoleVerbose(this ILogger logger, string message, ConsoleColor color = ConsoleColor.Gray)
        {
            using (logger.BeginScope(color))
            {
                logger.LogDebug(message);
            }
        }
    }
}
