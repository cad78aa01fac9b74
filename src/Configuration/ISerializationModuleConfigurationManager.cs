/*
 * Contract for loading the module configurations a root configuration points to, found through a
 * glob resolver, and for writing one module's configuration back out.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Configuration.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Configuration
{
    public interface ISerializationModuleConfigurationManager
    {
        /// <summary>
        /// Both module filter lists are optional and default to null.
        /// </summary>
        Task<SerializationModuleConfigurationCollection> ReadSerializationConfiguration(RootConfiguration configuration, IModuleGlobResolver moduleResolver, IReadOnlyList<string> includeModules = null, IReadOnlyList<string> excludeModules = null);

        void WriteSerializationConfiguration(SerializationModuleConfiguration moduleConfiguration);

        void WriteSerializationConfiguration(SerializationModuleConfiguration moduleConfiguration, Stream outputStream);
    }
}
