/*
 * Turns a failed OperationResult into an exception whose message is the result name and a colon,
 * then each message text on its own line; for name X with messages a and b it reads X:, a and b on
 * three lines.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Sitecore.ZalneVio.Serialization.Logging;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Execution
{
    [ExcludeFromCodeCoverage]
    public class SitecoreCommandExecutionException : Exception
    {
        public SitecoreCommandExecutionException(OperationResult failedResult)
            : base(CreateFailureMessage(failedResult))
        {
        }

        private static string CreateFailureMessage(OperationResult result)
        {
            return result.Name + ":" +
                   Environment.NewLine +
                   string.Join(Environment.NewLine, result.Messages.Select(m => m.Message));
        }
    }
}
