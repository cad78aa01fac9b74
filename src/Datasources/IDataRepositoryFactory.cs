using System.Collections.Generic;
using Sitecore.ZalneVio.Serialization.Client.Execution;
using Sitecore.ZalneVio.Serialization.Client.Filtering;
using Sitecore.ZalneVio.Serialization.Client.Query;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources
{
    /// <summary>
    /// Creates the store and the command executor of one kind of data source for a database.
    /// </summary>
    public interface IDataRepositoryFactory
    {
        ITreeDataStore CreateTreeDataStore(string databaseName, IReadOnlyList<TreeSpec> subtrees, IFieldFilter fieldFilter);

        ICommandExecutor CreateExecutor(string databaseName, IReadOnlyList<TreeSpec> subtrees, IFieldFilter fieldFilter);
    }
}
