/*
 * Declares a factory of tree sync operation collections for each pair of item sources: serialized
 * files alone, a server endpoint and files in a chosen direction, files and an item package, a
 * package and a server, and two server instances. Every collection method takes the module
 * configurations and the serialization root configuration, and the endpoint-and-files variant also
 * takes a flag for debug signatures.
 */
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Package;
using Sitecore.ZalneVio.Serialization.Client.Filtering;

namespace Sitecore.ZalneVio.Serialization.Client
{
    public interface ITreeSyncOperationFactory
    {
        TreeSyncOperationCollection CreateWithFilesOnly(SerializationModuleConfigurationCollection moduleConfigurations, SerializationRootConfiguration serializationRootConfiguration);

        TreeSyncOperationCollection CreateBetweenSitecoreAndFiles(EnvironmentConfiguration endpoint, SerializationModuleConfigurationCollection moduleConfigurations, SerializationRootConfiguration serializationRootConfiguration, SyncDirection direction, bool useDebugSignatures);

        TreeSyncOperationCollection CreateBetweenFilesAndPackage(ItemPackage package, SerializationModuleConfigurationCollection moduleConfigurations, SerializationRootConfiguration serializationRootConfiguration);

        TreeSyncOperationCollection CreateBetweenPackageAndSitecore(EnvironmentConfiguration endpoint, ItemPackage package, SerializationModuleConfigurationCollection moduleConfigurations, SerializationRootConfiguration serializationRootConfiguration);

        TreeSyncOperationCollection CreateBetweenSitecoreInstances(EnvironmentConfiguration sourceEndpoint, EnvironmentConfiguration destinationEndpoint, SerializationModuleConfigurationCollection moduleConfigurations, SerializationRootConfiguration serializationRootConfiguration);

        /// <summary>
        /// Builds one operation, not a collection, for a single tree spec between named source and
        /// destination databases, with the caller's field filter.
        /// </summary>
        TreeSyncOperation CreateBetweenSitecoreInstances(EnvironmentConfiguration sourceEndpoint, EnvironmentConfiguration destinationEndpoint, TreeSpec spec, string sourceDatabase, string destinationDatabase, IFieldFilter fieldFilter);
    }
}
