/*
 * An exception that carries only a message and is tagged with IMessageOnlyException.
 */
using System;

namespace Sitecore.ZalneVio.Serialization.Client.Configuration
{
  public class ModuleDependencyException : Exception, IMessageOnlyException
  {
    public ModuleDependencyException(string message) : base(message)
    {
    }
  }
}
