/*
 * Loads the serialization module configurations named by a root configuration, narrows them with
 * include and exclude filters, and writes one module back out as JSON. Reading goes through the
 * module glob resolver using the shared static serializer settings. Each include of each module
 * then gets a default maximum relative path length if it has none, and a resolved physical folder
 * when it has a name, before the collection is built. Filtering runs before validation, so only
 * the selected modules are validated, followed by the root serialization settings. A private
 * converter turns each deserialized tree rule into a FilesystemTreeSpecRule so that rule aliases
 * are read.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration
{
  public class FilesystemSerializationModuleConfigurationManager : ISerializationModuleConfigurationManager
  {
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly IModuleConfigurationHandler _moduleConfigurationHandler;
    /// <summary>
    /// Shared by reading and writing so that both sides agree on the format: camel-cased property
    /// names, enums as strings, null properties omitted, and the item path and rule converters
    /// applied.
    /// </summary>
    private static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings()
    {
      Converters = new List<JsonConverter>()
      {
        new JsonItemPathConverter(),
        new JsonItemPathMatchConverter(),
        new FilesystemTreeSpecRuleConverter(),
        new StringEnumConverter()
      },
      Formatting = Newtonsoft.Json.Formatting.Indented,
      ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
      NullValueHandling = NullValueHandling.Ignore
    };

    public FilesystemSerializationModuleConfigurationManager(
      ILoggerFactory loggerFactory,
      IModuleConfigurationHandler moduleConfigurationHandler)
    {
      // The factory is kept as well as the logger because each
      // SerializationModuleConfigurationCollection built here is handed the factory.
      this._loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
      this._logger = loggerFactory.CreateLogger<FilesystemSerializationModuleConfigurationManager>();
      this._moduleConfigurationHandler = moduleConfigurationHandler;
    }

    public async Task<SerializationModuleConfigurationCollection> ReadSerializationConfiguration(
      RootConfiguration configuration,
      IModuleGlobResolver moduleResolver,
      IReadOnlyList<string> includeModules = null,
      IReadOnlyList<string> excludeModules = null)
    {
      if (configuration.Serialization == null)
        throw new InvalidOperationException("Serialization configuration was not defined in " + configuration.PhysicalPath);
      // The full set is read and path-resolved first, and filtering is applied to that collection
      // afterwards.
      SerializationModuleConfigurationCollection allConfigs = new SerializationModuleConfigurationCollection(await ReadSerializationModuleConfigurations(configuration, moduleResolver), this._loggerFactory, this._moduleConfigurationHandler);
      // Null filters become empty lists so that the Any checks and the string.Join in the error
      // message below need no null handling.
      includeModules = includeModules ?? Array.Empty<string>();
      excludeModules = excludeModules ?? Array.Empty<string>();
      SerializationModuleConfigurationCollection moduleConfigurations = allConfigs.CreateSubset(includeModules, excludeModules);
      // Matched modules are only logged, and an empty match only fails, when the caller actually
      // supplied a filter; with no filters the subset is returned without either.
      if (includeModules.Any() || excludeModules.Any())
      {
        if (moduleConfigurations.Any())
          PrintIncludedModules(moduleConfigurations, this._logger);
        else
          throw new InvalidConfigurationException("The filter \"include: " + string.Join(", ", includeModules) + ", exclude: " + string.Join(", ", excludeModules) + "\" did not match any defined serialization module configurations. Use the info command to see valid module names.");
      }
      // Validation comes after filtering, so a broken module that was filtered out does not stop
      // the run.
      moduleConfigurations.Validate();
      configuration.Serialization.Validate();
      return moduleConfigurations;
    }

    public void WriteSerializationConfiguration(
      SerializationModuleConfiguration moduleConfiguration)
    {
      // The target folder is created on demand, so writing a module to a new location works
      // without any setup.
      string directoryName = Path.GetDirectoryName(moduleConfiguration.SourceIdentifier);
      if (!Directory.Exists(directoryName))
        Directory.CreateDirectory(directoryName);
      // FileMode.Create truncates an existing file, so a shorter configuration does not leave old
      // trailing content behind.
      using (FileStream fileStream = new FileStream(moduleConfiguration.SourceIdentifier, FileMode.Create, FileAccess.Write))
        this.WriteSerializationConfiguration(moduleConfiguration, fileStream);
    }

    public void WriteSerializationConfiguration(
      SerializationModuleConfiguration moduleConfiguration,
      Stream outputStream)
    {
      // Disposing the StreamWriter also disposes the stream it wraps, so the caller's outputStream
      // is closed once this overload returns.
      using (StreamWriter streamWriter = new StreamWriter(outputStream))
        JsonSerializer.Create(_serializerSettings).Serialize(streamWriter, moduleConfiguration);
    }

    private static async Task<IEnumerable<SerializationModuleConfiguration>> ReadSerializationModuleConfigurations(
      RootConfiguration rootConfiguration,
      IModuleGlobResolver moduleResolver)
    {
      // Module files are found relative to the folder that holds the root configuration file.
      IReadOnlyList<SerializationModuleConfiguration> list = await moduleResolver.ReadModules<SerializationModuleConfiguration>(Path.GetDirectoryName(rootConfiguration.PhysicalPath), rootConfiguration.Modules, _serializerSettings, CancellationToken.None);
      foreach (SerializationModuleConfiguration moduleConfiguration in list)
      {
        foreach (FilesystemTreeSpec filesystemTreeSpec in moduleConfiguration.Items.Includes)
        {
          // A module without its own items path falls back to the root default. The choice is made
          // per include, but it depends only on the module.
          string serializationPath = string.IsNullOrWhiteSpace(moduleConfiguration.Items.Path) ? rootConfiguration.Serialization.DefaultModuleRelativeSerializationPath : moduleConfiguration.Items.Path;
          string physicalPath = null;
          // A leading "~" makes the path relative to the root configuration's folder, and
          // "$(module)" is replaced with the module namespace. Any other path is relative to the
          // module file's own folder.
          if (serializationPath.StartsWith("~", StringComparison.Ordinal))
          {
            // Drops the "~" and the character after it. For example, "~/serialization/$(module)"
            // becomes "serialization/$(module)", and for a module named Foo this becomes
            // "serialization/Foo" on the next line.
            serializationPath = serializationPath.Substring(2);
            serializationPath = serializationPath.Replace("$(module)", moduleConfiguration.Namespace);
            if (filesystemTreeSpec.Name != null)
              physicalPath = Path.Combine(Path.GetDirectoryName(rootConfiguration.PhysicalPath), serializationPath, filesystemTreeSpec.Name);
          }
          else if (filesystemTreeSpec.Name != null)
          {
            physicalPath = Path.Combine(Path.GetDirectoryName(moduleConfiguration.SourceIdentifier), serializationPath, filesystemTreeSpec.Name);
          }
          // An include without a Name gets no PhysicalPath here. FilesystemTreeSpec.Validate
          // rejects a missing Name or PhysicalPath.
          if (physicalPath != null)
            filesystemTreeSpec.PhysicalPath = new Uri(physicalPath).LocalPath;
          // An explicit per-include value wins; only a missing one takes the root default.
          if (!filesystemTreeSpec.MaxRelativePathLength.HasValue)
            filesystemTreeSpec.MaxRelativePathLength = rootConfiguration.Serialization.DefaultMaxRelativeItemPathLength;
        }
      }
      return list;
    }

    private static void PrintIncludedModules(
      SerializationModuleConfigurationCollection moduleConfigurations,
      ILogger logger)
    {
      logger.LogInformation("Matched module configurations: " + string.Join(", ", moduleConfigurations.Select(c => c.Namespace)));
    }

    /// <summary>
    /// Read-only converter: because CanWrite is false, Json.NET serializes rules with its default
    /// handling and never calls WriteJson.
    /// </summary>
    private class FilesystemTreeSpecRuleConverter : JsonConverter<TreeSpecRule>
    {
      public override bool CanWrite => false;

      public override void WriteJson(
        JsonWriter writer,
        TreeSpecRule value,
        JsonSerializer serializer)
      {
        throw new NotSupportedException();
      }

      public override TreeSpecRule ReadJson(
        JsonReader reader,
        Type objectType,
        TreeSpecRule existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
      {
        FilesystemTreeSpecRule rule = new FilesystemTreeSpecRule();
        // The rule's JSON properties, including Alias, are populated onto a new
        // FilesystemTreeSpecRule, whatever TreeSpecRule type was requested.
        serializer.Populate(reader, rule);
        return rule;
      }
    }
  }
}
