/*
 * Carries the two GraphQL variables for one request: the batch of mapped commands and the minimum
 * log level the server should report.
 */
using Microsoft.Extensions.Logging;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Execution
{
    internal class ExecutionApiVariables
    {
        public ExecutionApiVariables(SitecoreCommand[] commands, LogLevel logLevel)
        {
            LogLevel = logLevel;
            Commands = commands.ThrowIfNull(nameof(commands));
        }

        public SitecoreCommand[] Commands { get; }
        public LogLevel LogLevel { get; }
    }
}
