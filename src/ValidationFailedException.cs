/*
 * Message-only exception raised when filesystem integrity validation reports errors in serialized
 * files.
 */
using System;
using Sitecore.ZalneVio;

namespace Sitecore.ZalneVio.Serialization.Client
{
    public class ValidationFailedException : Exception, IMessageOnlyException
    {
        public ValidationFailedException(string message)
                : base(message)
        {
        }
    }
}
