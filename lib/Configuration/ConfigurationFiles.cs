/*
 * Reads the root configuration and the module files it points to, and writes the root back.
 * Reading the root deserializes one stream and stamps the caller's path onto the result. Reading
 * modules expands glob patterns under a folder, reads each matching file, and records the file's
 * path on each module. Both readers turn JSON errors and null results into
 * InvalidConfigurationException naming the file, so a host can show just the message. Module files
 * are read in ordinal order of their full paths, which keeps the resulting list stable across runs
 * and machines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.FileSystemGlobbing;
using Newtonsoft.Json;
using Sitecore.ZalneVio.Configuration.Models;

namespace Sitecore.ZalneVio.Configuration
{
    public interface IModuleGlobResolver
    {
        Task<IReadOnlyList<T>> ReadModules<T>(string globRootPath, IReadOnlyList<string> moduleGlobs, JsonSerializerSettings serializerSettings = null, CancellationToken cancellationToken = default)
            where T : ModuleConfiguration;
    }

    public interface IRootConfigurationManager
    {
        Task<RootConfiguration> ReadRootConfiguration(Stream stream, string physicalPath, JsonSerializerSettings serializerSettings);

        Task SaveRootConfiguration(RootConfiguration configuration, Stream stream, JsonSerializerSettings serializerSettings);
    }

    /// <summary>
    /// Reads and writes the root configuration file (sitecore.json).
    /// </summary>
    public class RootConfigurationManager : IRootConfigurationManager
    {
        public async Task<RootConfiguration> ReadRootConfiguration(Stream stream, string physicalPath, JsonSerializerSettings serializerSettings)
        {
            // The StreamReader disposes the stream when it is done, so the caller's stream is
            // closed after this call.
            using var reader = new StreamReader(stream.ThrowIfNull(nameof(stream)));
            var json = await reader.ReadToEndAsync().ConfigureAwait(false);
            RootConfiguration configuration;
            try
            {
                // With no settings, plain default settings are used, which include none of the
                // item path converters.
                configuration = JsonConvert.DeserializeObject<RootConfiguration>(json, serializerSettings ?? new JsonSerializerSettings());
            }
            catch (JsonException ex)
            {
                throw new InvalidConfigurationException($"The root configuration {physicalPath} is not valid JSON: {ex.Message}", ex);
            }

            // An empty file or the literal JSON null deserializes to null rather than throwing, so
            // it is rejected here.
            if (configuration == null)
            {
                throw new InvalidConfigurationException($"The root configuration {physicalPath} was empty.");
            }

            // PhysicalPath is ignored by JSON, so it is set here; module globs are resolved
            // relative to its folder.
            configuration.PhysicalPath = physicalPath;
            return configuration;
        }

        public async Task SaveRootConfiguration(RootConfiguration configuration, Stream stream, JsonSerializerSettings serializerSettings)
        {
            // Indented output is used only when the caller passes no settings.
            var json = JsonConvert.SerializeObject(configuration.ThrowIfNull(nameof(configuration)), serializerSettings ?? new JsonSerializerSettings { Formatting = Formatting.Indented });
            // Disposing the writer flushes the JSON and closes the stream.
            using var writer = new StreamWriter(stream.ThrowIfNull(nameof(stream)));
            await writer.WriteAsync(json).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Finds module files by the root configuration's globs, relative to the root file's folder, and
    /// reads each one; a module's SourceIdentifier is its file's full path.
    /// </summary>
    public class FilesystemModuleGlobResolver : IModuleGlobResolver
    {
        public async Task<IReadOnlyList<T>> ReadModules<T>(string globRootPath, IReadOnlyList<string> moduleGlobs, JsonSerializerSettings serializerSettings = null, CancellationToken cancellationToken = default)
            where T : ModuleConfiguration
        {
            // Pattern matching ignores case, so "*.Module.json" also finds "x.module.json".
            var matcher = new Matcher(StringComparison.OrdinalIgnoreCase);
            matcher.AddIncludePatterns(moduleGlobs.ThrowIfNull(nameof(moduleGlobs)));
            // Sorting uses ordinal comparison, so uppercase sorts before lowercase:
            // "B.module.json" is read before "a.module.json". A blank root path throws before any
            // file is read.
            var files = matcher.GetResultsInFullPath(globRootPath.ThrowIfNullOrWhiteSpace(nameof(globRootPath)))
                .Select(Path.GetFullPath)
                .OrderBy(file => file, StringComparer.Ordinal);

            var modules = new List<T>();
            foreach (var file in files)
            {
                // Cancellation is checked between files, so a half-read list is never returned.
                cancellationToken.ThrowIfCancellationRequested();
                T module;
                try
                {
                    module = JsonConvert.DeserializeObject<T>(await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false), serializerSettings ?? new JsonSerializerSettings());
                }
                catch (JsonException ex)
                {
                    throw new InvalidConfigurationException($"The module file {file} is not valid: {ex.Message}", ex);
                }

                if (module == null)
                {
                    throw new InvalidConfigurationException($"The module file {file} was empty.");
                }

                // SourceIdentifier is ignored by JSON, so it is always the path the file was found
                // at.
                module.SourceIdentifier = file;
                modules.Add(module);
            }

            // When no file matches, the result is an empty list rather than an error.
            return modules;
        }
    }
}
