/*
 * Exception raised when commands would be executed against an endpoint whose configuration
 * disallows writes.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Execution
{
    [ExcludeFromCodeCoverage]
    public class ReadOnlyException : Exception, IMessageOnlyException
    {
        public ReadOnlyException(string message)
            : base(message)
        {
        }
    }
}
