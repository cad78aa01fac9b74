using System;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml
{
    /// <summary>
    /// A serialized file that is not valid; the message names the file.
    /// </summary>
    public class YamlFormatException : Exception, IMessageOnlyException
    {
        public YamlFormatException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
