/*
 * Declares three ways to pick module configurations from a collection: a resolver for one
 * expression, a factory that returns an abstract resolver, and a handler that maps a list of
 * expressions to a list of configurations.
 */
using System.Collections.Generic;
using Sitecore.ZalneVio.Serialization.Client.Configuration;

namespace Sitecore.ZalneVio.Serialization.Client.Services
{
    public interface IConfigurationResolver
    {
        IEnumerable<SerializationModuleConfiguration> Resolve(string expression, SerializationModuleConfigurationCollection moduleConfigurationCollection);
    }

    public interface IConfigurationResolverFactory
    {
        AbstractConfigurationResolver GetResolver();
    }

    public interface IModuleConfigurationHandler
    {
        IList<SerializationModuleConfiguration> Resolve(IList<string> expressions, SerializationModuleConfigurationCollection moduleConfigurationCollection);
    }
}
