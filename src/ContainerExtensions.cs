/*
 * Registers the serialization client's services in a dependency injection container: configuration
 * handling, YAML formatters, the Sitecore API client, publishing, tree sync operations, command
 * ordering and a named HTTP client. Most registrations use TryAdd, so a registration the host made
 * earlier for the same service type wins. A few use plain Add, which always appends. The method
 * returns the same collection so calls can be chained.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using Sitecore.ZalneVio;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Serialization.Client.CommandsOrdering;
using Sitecore.ZalneVio.Serialization.Client.CommandsOrdering.Interfaces;
using Sitecore.ZalneVio.Serialization.Client.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Sc;
using Sitecore.ZalneVio.Serialization.Client.Publishing;
using Sitecore.ZalneVio.Serialization.Client.Services;

namespace Sitecore.ZalneVio.Serialization.Client
{
  [ExcludeFromCodeCoverage]
  public static class ContainerExtensions
  {
    public static IServiceCollection AddSerialization(this IServiceCollection serviceCollection)
    {
      AssemblyName thisAssemblyName = typeof(ContainerExtensions).Assembly.GetName();
      // The User-Agent value is built from this assembly's name and version and is sent with every
      // request from the named client.
      var userAgent = new ProductInfoHeaderValue(thisAssemblyName.Name, thisAssemblyName.Version.ToString());

      serviceCollection.TryAddSingleton<ISerializationModuleConfigurationManager, FilesystemSerializationModuleConfigurationManager>();
      serviceCollection.TryAddSingleton<ISerializationFormatter, YamlSerializationFormatter>();
      serviceCollection.TryAddSingleton<IRoleSerializationFormatter, YamlRoleSerializationFormatter>();
      serviceCollection.TryAddTransient<IContentPublisher, DataserviceContentPublisher>();
      serviceCollection.TryAddTransient<ISitecoreApiClient, SitecoreApiClient>();
      // Consumers get a factory delegate instead of one client instance. Because the client is
      // transient, each call to the delegate resolves a new ISitecoreApiClient.
      serviceCollection.TryAddTransient<Func<ISitecoreApiClient>>(provider => provider.GetRequiredService<ISitecoreApiClient>);
      serviceCollection.TryAddTransient<ITreeSyncOperationFactory, TreeSyncOperationFactory>();
      serviceCollection.AddModuleFileJsonSchemaPart<SerializationModuleConfiguration>();
      serviceCollection.TryAddTransient<IModuleGuard, ModuleGuard>();

      // Unlike the TryAdd calls above, these Add calls register even when the service type already
      // has a registration.
      serviceCollection.AddSingleton<IConfigurationResolverFactory, ConfigurationResolverFactory>();
      serviceCollection.AddSingleton<IModuleConfigurationHandler, ModuleConfigurationHandler>();
      serviceCollection.TryAddTransient<ITreeSyncOperationBuilder, TreeSyncOperationBuilder>();
      // Two ordering managers are registered under the same interface. Resolving
      // IEnumerable<ICommandOrderingManager> yields both, create first and then standard values,
      // while resolving a single instance yields only the last one.
      serviceCollection.AddSingleton<ICommandOrderingManager, CreateCommandOrderingManager>();
      serviceCollection.AddSingleton<ICommandOrderingManager, StandardValueCommandOrderingManager>();
      serviceCollection.AddSingleton<ICommandsOrderingProvider, CommandsOrderingProvider>();
      // Consumers must request this client by the name "Sitecore.Serialization" to get the
      // timeout, header and handler set here.
      serviceCollection.AddHttpClient(
          "Sitecore.Serialization",
          client =>
          {
            // The five-minute timeout is much longer than HttpClient's default of 100 seconds.
            client.Timeout = TimeSpan.FromMinutes(5.0);
            client.DefaultRequestHeaders.UserAgent.Add(userAgent);
          })
        .ConfigurePrimaryHttpMessageHandler(config =>
        {
          return new CompressionAwareHttpClientHandler();
        });

      return serviceCollection;
    }
  }
}
