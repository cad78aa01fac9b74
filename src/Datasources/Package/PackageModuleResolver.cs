/*
 * Loads module configurations from entries of an already open zip archive, for the package's root
 * configuration. Each string in moduleGlobs is taken as an exact entry name, deserialized with
 * Json.NET using the given settings, and tagged with its package source. The work is synchronous
 * and the list comes back as a completed task.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Configuration.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Package
{
    internal class PackageModuleResolver : IModuleGlobResolver
    {
        private readonly ZipArchive _archive;

        public PackageModuleResolver(ZipArchive archive)
        {
            _archive = archive;
        }

        public Task<IReadOnlyList<T>> ReadModules<T>(
            string globRootPath,
            IReadOnlyList<string> moduleGlobs,
            JsonSerializerSettings serializerSettings = null,
            CancellationToken cancellationToken = default) where T : ModuleConfiguration
        {
            // An empty list throws instead of yielding no modules.
            if (moduleGlobs.Count == 0)
            {
                throw new InvalidOperationException("Root configuration did not contain any serialization configurations.");
            }

            var configurations = new List<T>();
            var serializer = JsonSerializer.Create(serializerSettings);

            foreach (string configRef in moduleGlobs)
            {
                var configEntry = _archive.GetEntry(configRef);
                if (configEntry == null)
                {
                    // A single missing entry fails the whole read; no partial list is returned.
                    throw new InvalidOperationException($"Unable to find module configuration {configRef} referenced in root package configuration.");
                }

                using (var fs = configEntry.Open())
                using (var sr = new StreamReader(fs))
                using (var reader = new JsonTextReader(sr))
                {
                    var moduleConfig = serializer.Deserialize<T>(reader);
                    // Example: entry Foo/Foo.module.json gets the SourceIdentifier
                    // package:Foo/Foo.module.json.
                    moduleConfig.SourceIdentifier = "package:" + configEntry.FullName;
                    configurations.Add(moduleConfig);
                }
            }

            return Task.FromResult<IReadOnlyList<T>>(configurations.ToArray());
        }
    }
}
