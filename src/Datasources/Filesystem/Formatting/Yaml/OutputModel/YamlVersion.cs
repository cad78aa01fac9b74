/*
 * Represents a single numbered version and its fields. It is loaded from an `IItemVersion`,
 * written as a "Version" list entry with an optional Fields map, and read back with an optional
 * field filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Serialization.Client.Filtering;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml.OutputModel
{
	internal class YamlVersion : IComparable<YamlVersion>
	{
		public YamlVersion()
		{
			this.Fields = new SortedSet<YamlFieldValue>();
		}

		public int VersionNumber { get; set; }

		public SortedSet<YamlFieldValue> Fields { get; }

		/// <summary>
		/// Versions are ordered by number, so a second version with the same number is rejected by
		/// `SortedSet.Add`.
		/// </summary>
		public int CompareTo(YamlVersion other)
		{
			return this.VersionNumber.CompareTo(other.VersionNumber);
		}

		public void LoadFrom(IItemVersion version)
		{
			this.VersionNumber = version.VersionNumber;
			foreach (var field in version.Fields)
			{
				var yamlField = new YamlFieldValue();
				yamlField.LoadFrom(field);
				this.Fields.Add(yamlField);
			}
		}

		public async Task WriteYamlAsync(YamlWriter writer)
		{
			// The version number is written with the invariant culture so that `int.Parse` with
			// the same culture reads it back. For example, 3 becomes "3".
			await writer.WriteBeginListItemAsync("Version", this.VersionNumber.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);

			if (this.Fields.Any())
			{
				await writer.WriteMapAsync("Fields").ConfigureAwait(false);
				writer.IncreaseIndent();
				foreach (var yamlFieldValue in this.Fields)
				{
					await yamlFieldValue.WriteYamlAsync(writer).ConfigureAwait(false);
				}

				writer.DecreaseIndent();
			}
		}

		public async Task<bool> ReadYamlAsync(YamlReader reader, IFieldFilter fieldFilter)
		{
			var (hasValue, value) = await reader.ReadOptionalMapAsync("Version").ConfigureAwait(false);

			if (!hasValue)
			{
				return false;
			}

			// Throws `FormatException` if the value is not an integer.
			this.VersionNumber = int.Parse(value, CultureInfo.InvariantCulture);

			if ((await reader.ReadOptionalMapAsync("Fields").ConfigureAwait(false)).Success)
			{
				while (true)
				{
					var field = new YamlFieldValue();
					// As with the item and language lists, a false result ends the list, and
					// fields excluded by the filter are still read before being skipped.
					if (!await field.ReadYamlAsync(reader).ConfigureAwait(false))
					{
						break;
					}

					if (fieldFilter != null)
					{
						if (!fieldFilter.Includes(field.Id))
						{
							continue;
						}
					}

					this.Fields.Add(field);
				}
			}

			return true;
		}
	}
}
