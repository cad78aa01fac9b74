/*
 * Resolves expressions of the form tags:[...] to the modules that have any tag wildcard-matching
 * any listed tag, and passes every other expression down the chain.
 */
using System.Collections.Generic;
using System.Linq;
using Sitecore.ZalneVio.Serialization.Client.Configuration;

namespace Sitecore.ZalneVio.Serialization.Client.Services
{
    public class TagResolverService : AbstractConfigurationResolver
    {
        private const string _tagMarkerStart = "tags:[";
        private const string _tagMarkerEnd = "]";
        private const char _delimiter = ',';
    
        public override IEnumerable<SerializationModuleConfiguration> Resolve(string expression, SerializationModuleConfigurationCollection moduleConfigurationCollection)
        {
            if(IsTagExpression(expression))
            {
                // Turn the expression into an array by deleting the marking start and end chars and separating by the delimeter

                string[] tagExpressions = expression.Replace(_tagMarkerStart, string.Empty).Replace(_tagMarkerEnd, string.Empty).Split(_delimiter);
                // For tags:[a,b] the markers are stripped to give a,b, which splits into a and b;
                // a module is returned if any of its tags matches either one.
                return moduleConfigurationCollection.Where(c => c.Tags.Any(t => tagExpressions.Any(e => t.IsWildcardMatch(e))));
            }

            return base.Resolve(expression, moduleConfigurationCollection);
        }

        private bool IsTagExpression(string expressions)
        {
            // Both markers must be present, so tags:[a with no closing bracket is handed to the
            // next resolver.
            return (expressions.StartsWith(_tagMarkerStart) && expressions.EndsWith(_tagMarkerEnd));
        }
    }
}
