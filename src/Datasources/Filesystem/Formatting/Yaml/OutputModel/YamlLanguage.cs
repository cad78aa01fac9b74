/*
 * Represents one language of an item in the YAML model, with its unversioned fields and its
 * numbered versions. It is built either from a group of item versions or by parsing a "Language"
 * list entry. The writer and reader agree on the layout: the Language entry comes first, then an
 * optional Fields map, then a Versions map that is always present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Serialization.Client.Filtering;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml.OutputModel
{
	internal class YamlLanguage : IComparable<YamlLanguage>
	{
		public YamlLanguage()
		{
			this.Versions = new SortedSet<YamlVersion>();
			this.UnversionedFields = new SortedSet<YamlFieldValue>();
		}

		public string Language { get; set; }

		public SortedSet<YamlVersion> Versions { get; }

		public SortedSet<YamlFieldValue> UnversionedFields { get; }

		/// <summary>
		/// Ordinal comparison on `Language` alone, so two entries with the same language are equal
		/// and `SortedSet.Add` keeps only the first.
		/// </summary>
		public int CompareTo(YamlLanguage other)
		{
			return string.Compare(this.Language, other.Language, StringComparison.Ordinal);
		}

		/// <summary>
		/// The language is taken from the first version only. An empty sequence leaves `Language`
		/// null and `Versions` empty.
		/// </summary>
		public void LoadFrom(IEnumerable<IItemVersion> versions)
		{
			var first = true;
			foreach (var version in versions)
			{
				if (first)
				{
					this.Language = version.Language;
					first = false;
				}

				var yamlVersion = new YamlVersion();

				yamlVersion.LoadFrom(version);
				this.Versions.Add(yamlVersion);
			}
		}

		public async Task WriteYamlAsync(YamlWriter writer)
		{
			// A language with neither fields nor versions writes nothing at all, so an empty
			// language does not reach the blank-language check below.
			if (this.UnversionedFields.Count == 0 && this.Versions.Count == 0)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(this.Language))
			{
				throw new InvalidOperationException("Serialized version contained a blank language value!");
			}

			await writer.WriteBeginListItemAsync("Language", this.Language).ConfigureAwait(false);

			if (this.UnversionedFields.Count > 0)
			{
				await writer.WriteMapAsync("Fields").ConfigureAwait(false);
				writer.IncreaseIndent();

				foreach (var unversionedField in this.UnversionedFields)
				{
					await unversionedField.WriteYamlAsync(writer).ConfigureAwait(false);
				}

				writer.DecreaseIndent();
			}

			// The Versions key is written even when the set is empty, because `ReadYamlAsync`
			// reads it with `ReadExpectedMapAsync` and would fail without it.
			await writer.WriteMapAsync("Versions").ConfigureAwait(false);
			writer.IncreaseIndent();

			foreach (var version in this.Versions)
			{
				await version.WriteYamlAsync(writer).ConfigureAwait(false);
			}

			writer.DecreaseIndent();
		}

		/// <summary>
		/// Returns false when no "Language" key is present, which is how `YamlItem` detects the end
		/// of the language list. It returns true after consuming one full language entry.
		/// </summary>
		public async Task<bool> ReadYamlAsync(YamlReader reader, IFieldFilter fieldFilter)
		{
			var (hasValue, value) = await reader.ReadOptionalMapAsync("Language").ConfigureAwait(false);

			if (!hasValue)
			{
				return false;
			}

			this.Language = value;

			if (string.IsNullOrWhiteSpace(this.Language))
			{
				// Reading rejects a blank language with `InvalidDataException`, which mirrors the
				// `InvalidOperationException` thrown on write.
				throw new InvalidDataException("Read YAML version with empty language value.");
			}

			if ((await reader.ReadOptionalMapAsync("Fields").ConfigureAwait(false)).Success)
			{
				while (true)
				{
					var unversionedField = new YamlFieldValue();
					if (!await unversionedField.ReadYamlAsync(reader).ConfigureAwait(false))
					{
						break;
					}

					if (fieldFilter != null)
					{
						if (!fieldFilter.Includes(unversionedField.Id))
						{
							continue;
						}
					}

					this.UnversionedFields.Add(unversionedField);
				}
			}

			await reader.ReadExpectedMapAsync("Versions").ConfigureAwait(false);
			while (true)
			{
				var version = new YamlVersion();

				if (!await version.ReadYamlAsync(reader, fieldFilter).ConfigureAwait(false))
				{
					break;
				}

				this.Versions.Add(version);
			}

			return true;
		}
	}
}
