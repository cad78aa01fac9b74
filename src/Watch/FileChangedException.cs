/*
 * Message-only exception that faults a watch when a watched file changes outside it.
 */
using System;
using Sitecore.ZalneVio;

namespace Sitecore.ZalneVio.Serialization.Client.Watch
{
    public class FileChangedException : Exception, IMessageOnlyException
    {
        public FileChangedException(string message)
                : base(message)
        {
        }
    }
}
