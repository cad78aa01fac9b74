/*
 * Merges the excluded field IDs from every module configuration and from the serialization root
 * into one set. Any field not in that set is treated as included.
 */
using NuGet.Packaging;
using Sitecore.ZalneVio.Configuration.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sitecore.ZalneVio.Serialization.Client.Filtering
{
    public class ConfigurationFieldFilter : IFieldFilter, IEnumerableFieldFilter
    {
        private readonly HashSet<Guid> _excludedFieldIds = new HashSet<Guid>();

        /// <summary>
        /// Each FieldId string is parsed with Guid.Parse, so a malformed ID makes the constructor
        /// throw. The HashSet collapses IDs repeated across modules.
        /// </summary>
        public ConfigurationFieldFilter(Configuration.SerializationModuleConfigurationCollection moduleConfigurations, SerializationRootConfiguration serializationRootConfiguration)
        {
            foreach (var moduleConfiguration in moduleConfigurations)
            {
                if (moduleConfiguration.Items.ExcludedFields != null && moduleConfiguration.Items.ExcludedFields.Any())
                {
                    _excludedFieldIds.AddRange(moduleConfiguration.Items.ExcludedFields.Select(excludedField => System.Guid.Parse(excludedField.FieldId)));
                }
            }

            // Root-level exclusions are added only when at least one module configuration exists.
            if (moduleConfigurations.Any() && serializationRootConfiguration.ExcludedFields.Any())
            {
                _excludedFieldIds.AddRange(serializationRootConfiguration.ExcludedFields.Select(excludedField => System.Guid.Parse(excludedField.FieldId)));
            }
        }

        public virtual bool Includes(Guid fieldId) => !_excludedFieldIds.Contains(fieldId);

        /// <summary>
        /// Returns the filter's own set instance, not a copy.
        /// </summary>
        public IEnumerable<Guid> Excludes => _excludedFieldIds;
    }
}
