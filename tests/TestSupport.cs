using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    /// <summary>
    /// Records what is logged, so a test can look for the explanation it expects.
    /// </summary>
    internal sealed class ListLogger : ILogger, ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => this;

        public void Dispose()
        {
        }

        public List<(LogLevel Level, string Message)> Entries { get; } = new List<(LogLevel, string)>();

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            lock (Entries)
            {
                Entries.Add((logLevel, formatter(state, exception)));
            }
        }
    }
}

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    using System.IO;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging.Abstractions;
    using Sitecore.ZalneVio.Configuration;
    using Sitecore.ZalneVio.Configuration.Models;
    using Sitecore.ZalneVio.Serialization.Client.Configuration;
    using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
    using Sitecore.ZalneVio.Serialization.Client.Services;

    /// <summary>
    /// A copy of the sample configuration in example/ in a temporary folder, read as the library
    /// reads it.
    /// </summary>
    internal sealed class SampleConfiguration : IDisposable
    {
        public SampleConfiguration()
        {
            Folder = Directory.CreateTempSubdirectory("scs-").FullName;
            var source = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(source, "example", "sitecore.json")))
            {
                source = Path.GetDirectoryName(source);
            }

            source = Path.Combine(source, "example");
            foreach (var file in Directory.GetFiles(source, "*.json", SearchOption.AllDirectories))
            {
                var target = Path.Combine(Folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public string Folder { get; }

        public string RootFile => Path.Combine(Folder, "sitecore.json");

        public static FilesystemSerializationModuleConfigurationManager CreateManager() =>
            new FilesystemSerializationModuleConfigurationManager(NullLoggerFactory.Instance, new ModuleConfigurationHandler(new ConfigurationResolverFactory()));

        public async Task<RootConfiguration> ReadRoot()
        {
            using var stream = File.OpenRead(RootFile);
            return await new RootConfigurationManager().ReadRootConfiguration(stream, RootFile, null);
        }

        public async Task<SerializationModuleConfigurationCollection> ReadModules(string[] include = null, string[] exclude = null)
        {
            return await CreateManager().ReadSerializationConfiguration(await ReadRoot(), new FilesystemModuleGlobResolver(), include, exclude);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
