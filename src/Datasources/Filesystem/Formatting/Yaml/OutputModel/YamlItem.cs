/*
 * Holds one item in memory between the item data model and its YAML form. `LoadFrom` copies an
 * `IItemData` into this object, and `WriteYamlAsync` emits it as a fixed sequence of keys.
 * `ReadYamlAsync` parses the same sequence back and applies an optional field filter. Shared
 * fields are stored directly on the item, while versioned and unversioned fields are grouped under
 * `YamlLanguage` entries, which in turn hold `YamlVersion` entries. All of these collections are
 * sorted sets, so the output order follows their comparers rather than the order of the input.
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
	internal class YamlItem
	{
		/// <summary>
		/// Both sets are created here and exposed without setters, so they are never null, and
		/// loading only adds to them.
		/// </summary>
		public YamlItem()
		{
			this.SharedFields = new SortedSet<YamlFieldValue>();
			this.Languages = new SortedSet<YamlLanguage>();
		}

		public Guid Id { get; set; }

		public Guid ParentId { get; set; }

		public Guid TemplateId { get; set; }

		public ItemPath Path { get; set; }

		public Guid BranchId { get; set; }

		public string Db { get; set; }

		public SortedSet<YamlFieldValue> SharedFields { get; }

		public SortedSet<YamlLanguage> Languages { get; }

		public virtual void LoadFrom(IItemData itemData)
		{
			this.Id = itemData.Id;
			this.ParentId = itemData.ParentId;
			this.TemplateId = itemData.TemplateId;
			this.Path = itemData.Path;
			this.BranchId = itemData.BranchId;

			foreach (var sharedField in itemData.SharedFields)
			{
				var yamlFieldValue = new YamlFieldValue();
				yamlFieldValue.LoadFrom(sharedField);
				this.SharedFields.Add(yamlFieldValue);
			}

			// `GroupBy` yields one non-empty group per language, so each `YamlLanguage` receives
			// every version of its language at once. The count check keeps out any language that
			// ends up with no versions.
			foreach (var g in itemData.Versions.GroupBy(x => x.Language))
			{
				var yamlLanguage = new YamlLanguage();

				yamlLanguage.LoadFrom(g);
				if (yamlLanguage.Versions.Count > 0)
				{
					this.Languages.Add(yamlLanguage);
				}
			}

			// Unversioned fields are merged into the language built in the previous loop if there
			// is one. If there is none, a language with no versions is added. For example, an item
			// whose only content is unversioned "en" fields gets an "en" entry with an empty
			// `Versions` set.
			foreach (var unversionedFieldLanguage in itemData.UnversionedFields)
			{
				var yamlLanguage = this.Languages.FirstOrDefault(language => language.Language == unversionedFieldLanguage.Language);

				if (yamlLanguage == null)
				{
					yamlLanguage = new YamlLanguage()
					{
						Language = unversionedFieldLanguage.Language,
					};
					this.Languages.Add(yamlLanguage);
				}

				foreach (var unversionedField in unversionedFieldLanguage.Fields)
				{
					var yamlFieldValue = new YamlFieldValue();
					yamlFieldValue.LoadFrom(unversionedField);
					yamlLanguage.UnversionedFields.Add(yamlFieldValue);
				}
			}

			// `Db` is set only for filesystem item data; for other sources it keeps its previous
			// value.
			if (itemData is IFilesystemItemData dbItemData)
			{
				this.Db = dbItemData.Db;
			}
		}

		/// <summary>
		/// Keys are written in the order `ReadYamlAsync` consumes them: ID, Parent, Template, Path,
		/// optional DB, optional BranchID, then SharedFields and Languages. Empty collections and
		/// an empty branch are left out entirely.
		/// </summary>
		public async Task WriteYamlAsync(YamlWriter writer)
		{
			await writer.WriteMapAsync("ID", this.Id.ToString("D", CultureInfo.InvariantCulture)).ConfigureAwait(false);
			await writer.WriteMapAsync("Parent", this.ParentId.ToString("D", CultureInfo.InvariantCulture)).ConfigureAwait(false);
			await writer.WriteMapAsync("Template", this.TemplateId.ToString("D", CultureInfo.InvariantCulture)).ConfigureAwait(false);
			await writer.WriteMapAsync("Path", this.Path.ToPathString()).ConfigureAwait(false);

			// Right after Path, where ReadYamlAsync looks for it.
			if (!string.IsNullOrEmpty(this.Db))
			{
				await writer.WriteMapAsync("DB", this.Db).ConfigureAwait(false);
			}

			if (this.BranchId != Guid.Empty)
			{
				// Parameterless `Guid.ToString()` uses the "D" format (32 hex digits in hyphenated
				// groups of 8-4-4-4-12), which is the format `Guid.ParseExact` requires on read.
				await writer.WriteMapAsync("BranchID", this.BranchId.ToString()).ConfigureAwait(false);
			}

			if (this.SharedFields.Any())
			{
				await writer.WriteMapAsync("SharedFields").ConfigureAwait(false);
				writer.IncreaseIndent();

				foreach (var sharedField in this.SharedFields)
				{
					await sharedField.WriteYamlAsync(writer).ConfigureAwait(false);
				}

				writer.DecreaseIndent();
			}

			if (this.Languages.Any())
			{
				await writer.WriteMapAsync("Languages").ConfigureAwait(false);
				writer.IncreaseIndent();

				foreach (var language in this.Languages)
				{
					await language.WriteYamlAsync(writer).ConfigureAwait(false);
				}

				writer.DecreaseIndent();
			}
		}

		/// <summary>
		/// Required keys throw through the `ReadExpected…` calls if they are absent. Optional keys
		/// are tried in turn, so each one must appear in this relative order if it is present.
		/// </summary>
		public async Task ReadYamlAsync(YamlReader reader, IFieldFilter fieldFilter)
		{
			this.Id = await reader.ReadExpectedGuidMapAsync("ID").ConfigureAwait(false);
			this.ParentId = await reader.ReadExpectedGuidMapAsync("Parent").ConfigureAwait(false);
			this.TemplateId = await reader.ReadExpectedGuidMapAsync("Template").ConfigureAwait(false);
			var path = await reader.ReadExpectedMapAsync("Path").ConfigureAwait(false);
			this.Path = ItemPath.FromPathString(path);

			var (read, value) = await reader.ReadOptionalMapAsync("DB").ConfigureAwait(false);

			if (read)
			{
				this.Db = value;
			}

			// Discard, we don't need this
			await reader.ReadOptionalMapAsync("Created").ConfigureAwait(false);

			// Read here since we don't know if SharedFields will come after BranchID
			var (hasBranchId, branchId) = await reader.ReadOptionalMapAsync("BranchID").ConfigureAwait(false);
			if (hasBranchId)
			{
				// `ParseExact` throws `FormatException` for any value that is not in "D" form.
				this.BranchId = Guid.ParseExact(branchId, "D");
			}

			if ((await reader.ReadOptionalMapAsync("SharedFields").ConfigureAwait(false)).Success)
			{
				while (true)
				{
					var sharedField = new YamlFieldValue();
					// A false result ends the list. The field is read before the filter is
					// checked, so an excluded field is still consumed and the reader moves on to
					// the next entry.
					if (!await sharedField.ReadYamlAsync(reader).ConfigureAwait(false))
					{
						break;
					}

					// A null filter keeps every field.
					if (fieldFilter != null)
					{
						if (!fieldFilter.Includes(sharedField.Id))
						{
							continue;
						}
					}

					this.SharedFields.Add(sharedField);
				}
			}

			if ((await reader.ReadOptionalMapAsync("Languages").ConfigureAwait(false)).Success)
			{
				while (true)
				{
					var language = new YamlLanguage();
					if (!await language.ReadYamlAsync(reader, fieldFilter).ConfigureAwait(false))
					{
						break;
					}

					this.Languages.Add(language);
				}
			}
		}
	}
}
