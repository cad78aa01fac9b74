/*
 * Builds the resolver chain with the tag resolver first and the module-namespace resolver after
 * it, and returns the head, so tag expressions are tried before namespace matching.
 */
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Configuration;

namespace Sitecore.ZalneVio.Serialization.Client.Services
{
    public class ConfigurationResolverFactory : IConfigurationResolverFactory
    {
        public AbstractConfigurationResolver GetResolver()
        {
            var tagResolver = new TagResolverService();
            tagResolver.SetNext(new ModuleResolverService());
            return tagResolver;
        }
    }
}
