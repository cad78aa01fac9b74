/*
 * Configuration errors whose text already names the file and the problem, so hosts can print the
 * message without a stack trace.
 */
using System;

namespace Sitecore.ZalneVio.Configuration
{
    public class InvalidConfigurationException : Exception, IMessageOnlyException
    {
        public InvalidConfigurationException(string message) : base(message)
        {
        }

        public InvalidConfigurationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
