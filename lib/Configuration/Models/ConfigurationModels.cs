using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Sitecore.ZalneVio.Configuration.Models
{
    public enum SyncDirection
    {
        push,
        pull,
    }

    /// <summary>
    /// A CM server the client talks to.
    /// </summary>
    public class EnvironmentConfiguration
    {
        public string Name { get; set; }

        public Uri Host { get; set; }

        public bool AllowWrite { get; set; } = true;

        /// <summary>
        /// Sent as a bearer token with every request when set; obtaining one is the host's business.
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Runs the request with the access token attached. The callback hands back a response only
        /// when the server refused it; that refusal is reported with its status, not retried.
        /// </summary>
        public async Task MakeAuthenticatedRequest(HttpClient client, Func<HttpClient, Task<HttpResponseMessage>> request)
        {
            if (!string.IsNullOrEmpty(AccessToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            }

            var refused = await request(client).ConfigureAwait(false);
            if (refused != null)
            {
                throw new HttpRequestException($"The server {Host} refused the request with status {(int)refused.StatusCode} {refused.StatusCode}. Check the access token of environment {Name}.", null, refused.StatusCode);
            }
        }

        public override string ToString() => $"{Name} ({Host})";
    }

    public class ModuleConfiguration
    {
        public string Namespace { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Where the module was read from (the module file's full path); not part of the file.
        /// </summary>
        [JsonIgnore]
        public string SourceIdentifier { get; set; }

        public IList<string> References { get; set; } = new List<string>();

        public IList<string> Tags { get; set; } = new List<string>();
    }

    /// <summary>
    /// The root configuration file (sitecore.json).
    /// </summary>
    public class RootConfiguration
    {
        /// <summary>
        /// Full path of the root file; module globs and "~/" paths are relative to its folder.
        /// </summary>
        [JsonIgnore]
        public string PhysicalPath { get; set; }

        public IReadOnlyList<string> Modules { get; set; } = Array.Empty<string>();

        public SerializationRootConfiguration Serialization { get; set; } = new SerializationRootConfiguration();
    }

    public class SerializationRootConfiguration
    {
        public const string DefaultSerializationPath = "serialization";

        public const int DefaultMaxRelativePathLength = 120;

        public string DefaultModuleRelativeSerializationPath { get; set; } = DefaultSerializationPath;

        public int DefaultMaxRelativeItemPathLength { get; set; } = DefaultMaxRelativePathLength;

        public IList<FieldFilter> ExcludedFields { get; set; } = new List<FieldFilter>();

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(DefaultModuleRelativeSerializationPath))
            {
                throw new InvalidConfigurationException($"{nameof(DefaultModuleRelativeSerializationPath)} was empty.");
            }

            if (DefaultMaxRelativeItemPathLength < 1)
            {
                throw new InvalidConfigurationException($"{nameof(DefaultMaxRelativeItemPathLength)} must be positive, was {DefaultMaxRelativeItemPathLength}.");
            }

            foreach (var field in ExcludedFields ?? Array.Empty<FieldFilter>())
            {
                if (!Guid.TryParse(field?.FieldId, out _))
                {
                    throw new InvalidConfigurationException($"Excluded field ID {field?.FieldId} in the root configuration is not a valid GUID.");
                }
            }
        }
    }

    public class FieldFilter
    {
        public string FieldId { get; set; }

        public string Description { get; set; }
    }
}
