/*
 * Exception that carries only a message, marked by IMessageOnlyException.
 */
using System;

namespace Sitecore.ZalneVio.Serialization.Client
{
  public class NonUniquePathException : Exception, IMessageOnlyException
  {
    public NonUniquePathException(string message) : base(message)
    {
    }
  }
}
