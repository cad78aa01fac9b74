/*
 * Base link of a chain of configuration resolvers: a resolver that does not handle an expression
 * passes it to the handler it was linked to, and a chain with no further link returns null.
 */
using System.Collections.Generic;
using Sitecore.ZalneVio.Serialization.Client.Configuration;

namespace Sitecore.ZalneVio.Serialization.Client.Services
{
    public class AbstractConfigurationResolver : IConfigurationResolver
    {
        private IConfigurationResolver _nextHandler;

        /// <summary>
        /// Returns the handler it was given rather than this one, so links can be chained as
        /// a.SetNext(b).SetNext(c).
        /// </summary>
        public IConfigurationResolver SetNext(IConfigurationResolver handler)
        {
            _nextHandler = handler;
            return handler;
        }

        public virtual IEnumerable<SerializationModuleConfiguration> Resolve(string expression, SerializationModuleConfigurationCollection moduleConfigurationCollection)
        {
            if (_nextHandler != null)
                return _nextHandler.Resolve(expression, moduleConfigurationCollection);

            return null;
        }
    }
}
