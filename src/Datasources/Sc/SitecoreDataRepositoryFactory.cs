/*
 * Builds the Sitecore-backed tree data store and command executor for a given database, each with
 * an API client obtained from the supplied delegate. Every client is pointed at the one endpoint
 * configuration given to the constructor before it is handed out. As a result, all stores and
 * executors this factory creates talk to the same environment.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Execution;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Query;
using Sitecore.ZalneVio.Serialization.Client.Execution;
using Sitecore.ZalneVio.Serialization.Client.Filtering;
using Sitecore.ZalneVio.Serialization.Client.Query;

#nullable enable

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc
{
    internal class SitecoreDataRepositoryFactory : IDataRepositoryFactory
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly Func<ISitecoreApiClient> _apiClientFactory;
        private readonly EnvironmentConfiguration _endpointConfiguration;
        /// <summary>
        /// Passed on to every tree data store this factory creates; defaults to false.
        /// </summary>
        private readonly bool _useDebugSignatures;

        public SitecoreDataRepositoryFactory(ILoggerFactory loggerFactory, Func<ISitecoreApiClient> apiClientFactory, EnvironmentConfiguration endpointConfiguration, bool useDebugSignatures = false)
        {
            _loggerFactory = loggerFactory;
            this._apiClientFactory = apiClientFactory;
            this._endpointConfiguration = endpointConfiguration;
            this._useDebugSignatures = useDebugSignatures;
        }

        public ITreeDataStore CreateTreeDataStore(string databaseName, IReadOnlyList<TreeSpec> subtrees, IFieldFilter fieldFilter)
        {
            return new SitecoreTreeDataStore(subtrees, CreateApiClient(), databaseName, 6, _useDebugSignatures, _loggerFactory.CreateLogger<SitecoreTreeDataStore>(),fieldFilter);
        }

        public ICommandExecutor CreateExecutor(string databaseName, IReadOnlyList<TreeSpec> subtrees, IFieldFilter fieldFilter)
        {
            // The database name goes to the executor as its destination database.
            return new SitecoreCommandExecutor(CreateApiClient(), destinationDatabaseName: databaseName, _loggerFactory.CreateLogger<SitecoreCommandExecutor>());
        }

        /// <summary>
        /// Called once for each store or executor created. Assigning Endpoint here is what lets the
        /// client's queries pass their endpoint check, and the same configuration is assigned on
        /// every call.
        /// </summary>
        private ISitecoreApiClient CreateApiClient()
        {
            var client = _apiClientFactory();
            client.Endpoint = _endpointConfiguration;
            return client;
        }
    }
}
