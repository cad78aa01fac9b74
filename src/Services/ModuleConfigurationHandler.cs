/*
 * Runs each include expression through the resolver chain that the factory supplies and merges all
 * matches into one list.
 */
using System.Collections.Generic;
using System.Linq;
using Sitecore.ZalneVio.Serialization.Client.Configuration;

namespace Sitecore.ZalneVio.Serialization.Client.Services
{
    public class ModuleConfigurationHandler : IModuleConfigurationHandler
    {
        private readonly AbstractConfigurationResolver _resolver;

        public ModuleConfigurationHandler(IConfigurationResolverFactory configurationResolverFactory)
        {
            _resolver = configurationResolverFactory.GetResolver();
        }


        /// <summary>
        /// A module matched by several expressions, such as a namespace pattern and a tag, appears
        /// only once, with duplicates judged by the configuration type's equality; an empty
        /// expressions list gives an empty list.
        /// </summary>
        public IList<SerializationModuleConfiguration> Resolve(IList<string> expressions, SerializationModuleConfigurationCollection moduleConfigurationCollection)
        {
            // we need to make sure to exclude the possible duplicates before returning the list
            var includedModules = new HashSet<SerializationModuleConfiguration>(
                expressions.SelectMany(e => _resolver.Resolve(e, moduleConfigurationCollection)));

            return includedModules.ToList();
        }
    }
}
