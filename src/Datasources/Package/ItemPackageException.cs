/*
 * Exception thrown for package misuse or failures, carrying a message and an optional inner
 * exception.
 */
using System;
using System.Runtime.CompilerServices;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Package
{
    public class ItemPackageException : Exception, IMessageOnlyException
    {
        public ItemPackageException(string message) : base(message)
        {
        }

        public ItemPackageException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
