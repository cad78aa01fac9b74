using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration
{
  /// <summary>
  /// Reads module configuration files, resolves the physical path of each subtree, filters the
  /// modules by include and exclude lists, and writes configuration back as indented camel-case
  /// JSON that leaves out null values.
  /// </summary>
  public class FilesystemSerializationModuleConfigurationManager : ISerializationModuleConfigurationManager
  {
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly IModuleConfigurationHandler _moduleConfigurationHandler;
    private static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings()
    {
      Converters = (IList<JsonConverter>) new List<JsonConverter>()
      {
        (JsonConverter) new JsonItemPathConverter(),
        (JsonConverter) new JsonItemPathMatchConverter(),
        (JsonConverter) new FilesystemSerializationModuleConfigurationManager.FilesystemTreeSpecRuleConverter(),
        (JsonConverter) new StringEnumConverter()
      },
      Formatting = Newtonsoft.Json.Formatting.Indented,
      ContractResolver = (Newtonsoft.Json.Serialization.IContractResolver) new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
      NullValueHandling = NullValueHandling.Ignore
    };

    public FilesystemSerializationModuleConfigurationManager(
      ILoggerFactory loggerFactory,
      IModuleConfigurationHandler moduleConfigurationHandler)
    {
      this._loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof (loggerFactory));
      this._logger = loggerFactory.CreateLogger<FilesystemSerializationModuleConfigurationManager>();
      this._moduleConfigurationHandler = moduleConfigurationHandler;
    }

    public async Task<SerializationModuleConfigurationCollection> ReadSerializationConfiguration(
      RootConfiguration configuration,
      IModuleGlobResolver moduleResolver,
      IReadOnlyList<string> includeModules = null,
      IReadOnlyList<string> excludeModules = null)
    {
      FilesystemSerializationModuleConfigurationManager mgr = this;
      if (configuration.Serialization == null)
        throw new InvalidOperationException("Serialization configuration was not defined in " + configuration.PhysicalPath);
      SerializationModuleConfigurationCollection allConfigs = new SerializationModuleConfigurationCollection((IEnumerable<SerializationModuleConfiguration>) await FilesystemSerializationModuleConfigurationManager.ReadSerializationModuleConfigurations(configuration, moduleResolver), mgr._loggerFactory, mgr._moduleConfigurationHandler);
      // Null filter lists are treated as empty, and empty lists select every module.
      includeModules = includeModules ?? (IReadOnlyList<string>) Array.Empty<string>();
      excludeModules = excludeModules ?? (IReadOnlyList<string>) Array.Empty<string>();
      SerializationModuleConfigurationCollection moduleConfigurations = allConfigs.CreateSubset(includeModules, excludeModules);
      // If a filter was given and nothing matched, that is an error rather than an empty run.
      // Matches are logged only when a filter was used.
      if (includeModules.Any<string>() || excludeModules.Any<string>())
      {
        if (moduleConfigurations.Any<SerializationModuleConfiguration>())
          FilesystemSerializationModuleConfigurationManager.PrintIncludedModules(moduleConfigurations, mgr._logger);
        else
          throw new InvalidConfigurationException("The filter \"include: " + string.Join(", ", (IEnumerable<string>) includeModules) + ", exclude: " + string.Join(", ", (IEnumerable<string>) excludeModules) + "\" did not match any defined serialization module configurations. Use the info command to see valid module names.");
      }
      // Validation runs after filtering, so modules that were excluded are never validated.
      moduleConfigurations.Validate();
      configuration.Serialization.Validate();
      return moduleConfigurations;
    }

    public void WriteSerializationConfiguration(
      SerializationModuleConfiguration moduleConfiguration)
    {
      string directoryName = Path.GetDirectoryName(moduleConfiguration.SourceIdentifier);
      if (!Directory.Exists(directoryName))
        Directory.CreateDirectory(directoryName);
      FileStream fileStream = new FileStream(moduleConfiguration.SourceIdentifier, FileMode.Create, FileAccess.Write);
      try
      {
        this.WriteSerializationConfiguration(moduleConfiguration, (Stream) fileStream);
      }
      finally
      {
        if (fileStream != null)
          ((IDisposable) fileStream).Dispose();
      }
    }

    public void WriteSerializationConfiguration(
      SerializationModuleConfiguration moduleConfiguration,
      Stream outputStream)
    {
      // Disposing the writer also disposes the stream passed in, so the caller cannot use it
      // afterwards.
      StreamWriter streamWriter = new StreamWriter(outputStream);
      try
      {
        JsonSerializer.Create(FilesystemSerializationModuleConfigurationManager._serializerSettings).Serialize((TextWriter) streamWriter, (object) moduleConfiguration);
      }
      finally
      {
        if (streamWriter != null)
          ((IDisposable) streamWriter).Dispose();
      }
    }

    private static async Task<IEnumerable<SerializationModuleConfiguration>> ReadSerializationModuleConfigurations(
      RootConfiguration rootConfiguration,
      IModuleGlobResolver moduleResolver)
    {
      IReadOnlyList<SerializationModuleConfiguration> list = await moduleResolver.ReadModules<SerializationModuleConfiguration>(Path.GetDirectoryName(rootConfiguration.PhysicalPath), rootConfiguration.Modules, FilesystemSerializationModuleConfigurationManager._serializerSettings, new CancellationToken());
      foreach (SerializationModuleConfiguration moduleConfiguration in (IEnumerable<SerializationModuleConfiguration>) list)
      {
        foreach (FilesystemTreeSpec filesystemTreeSpec in moduleConfiguration.Items.Includes)
        {
          // If the module has no path of its own, the root's default relative serialization path
          // is used.
          string str1 = string.IsNullOrWhiteSpace(moduleConfiguration.Items.Path) ? rootConfiguration.Serialization.DefaultModuleRelativeSerializationPath : moduleConfiguration.Items.Path;
          string str2 = (string) null;
          // A path starting with "~" is relative to the root configuration's directory. The first
          // two characters (for example "~/") are dropped, and $(module) is replaced with the
          // module namespace. Other paths are relative to the module file's own directory.
          if (str1.StartsWith("~", StringComparison.Ordinal))
          {
            str1 = str1.Substring(2);
            str1 = str1.Replace("$(module)", moduleConfiguration.Namespace);
            if (filesystemTreeSpec.Name != null)
              str2 = Path.Combine(Path.GetDirectoryName(rootConfiguration.PhysicalPath), str1, filesystemTreeSpec.Name);
          }
          else if (filesystemTreeSpec.Name != null)
          {
            str2 = Path.Combine(Path.GetDirectoryName(moduleConfiguration.SourceIdentifier), str1, filesystemTreeSpec.Name);
          }
          if (str2 != null)
            filesystemTreeSpec.PhysicalPath = new Uri(str2).LocalPath;
          // A subtree without its own length limit takes the root default.
          if (!filesystemTreeSpec.MaxRelativePathLength.HasValue)
            filesystemTreeSpec.MaxRelativePathLength = new int?(rootConfiguration.Serialization.DefaultMaxRelativeItemPathLength);
        }
      }
      return (IEnumerable<SerializationModuleConfiguration>) list;
    }

    private static void PrintIncludedModules(
      SerializationModuleConfigurationCollection moduleConfigurations,
      ILogger logger)
    {
      logger.LogInformation("Matched module configurations: " + string.Join(", ", moduleConfigurations.Select<SerializationModuleConfiguration, string>((Func<SerializationModuleConfiguration, string>) (c => c.Namespace))));
    }

    /// <summary>
    /// Makes every deserialized tree rule a FilesystemTreeSpecRule, so the alias property is read.
    /// This converter is read-only.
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
        FilesystemTreeSpecRule obj = new FilesystemTreeSpecRule();
        serializer.Populate(reader, (object) obj);
        return (TreeSpecRule) obj;
      }
    }
  }
}
