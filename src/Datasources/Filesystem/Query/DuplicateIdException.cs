/*
 * Exception type with a single message-only constructor; it also implements IMessageOnlyException
 * and is excluded from code coverage.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Query
{
  [ExcludeFromCodeCoverage]
  public class DuplicateIdException : Exception, IMessageOnlyException
  {
    public DuplicateIdException(string message)
      : base(message)
    {
    }
  }
}
