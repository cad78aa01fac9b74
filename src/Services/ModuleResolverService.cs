using System.Collections.Generic;
using System.Linq;
using Sitecore.ZalneVio.Serialization.Client.Configuration;

namespace Sitecore.ZalneVio.Serialization.Client.Services
{
    /// <summary>
    /// This is the end of the chain: every expression is treated as a wildcard pattern on the
    /// module namespace and is never passed on.
    /// </summary>
    public class ModuleResolverService : AbstractConfigurationResolver
    {
        public override IEnumerable<SerializationModuleConfiguration> Resolve(string includeExpression, SerializationModuleConfigurationCollection moduleConfigurationCollection)
        {
            return ResolveModuleConfigurations(includeExpression, moduleConfigurationCollection);
        }

        /// <summary>
        /// Maches the suppled include expression with the given configuratons in the collection.
        /// </summary>
        /// <param name="includeExpression">The include nexpression.</param>
        /// <param name="moduleConfigurationCollection">The module configuration collection.</param>
        private IEnumerable<SerializationModuleConfiguration> ResolveModuleConfigurations(string includeExpression, SerializationModuleConfigurationCollection moduleConfigurationCollection)
        {
            // Lazy; an expression that matches no namespace yields an empty sequence, not null.
            return moduleConfigurationCollection.Where(c => c.Namespace.IsWildcardMatch(includeExpression));
        }
    }
}
