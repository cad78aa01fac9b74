/*
 * Loads the full item data for the CreateCommands in a batch from the source data store in one
 * request and attaches it to each command, ignoring other command types. Item specs are collected
 * with duplicate ids skipped, the returned data is indexed by id, and each create command then
 * takes its entry. A command with no matching data stops the run with an exception.
 */
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Preprocessing
{
    public class CreatedItemDataFetcherPreprocessor : IExecutionPreprocessor
    {
        private readonly ILogger<CreatedItemDataFetcherPreprocessor> _logger;
        private readonly ITreeDataStore _sourceDataStore;

        public CreatedItemDataFetcherPreprocessor(ITreeDataStore sourceDataStore, ILogger<CreatedItemDataFetcherPreprocessor> logger)
        {
            _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
            _sourceDataStore = sourceDataStore ?? throw new System.ArgumentNullException(nameof(sourceDataStore));
        }

        public async Task Preprocess(IReadOnlyList<IItemCommand> commandBatch, CancellationToken cancellationToken = default)
        {
            var createCommands = commandBatch.OfType<CreateCommand>().ToList();
            var itemMetadatas = new List<ItemSpec>();
            // Groups the warnings below under one logging scope.
            using (_logger.BeginScope("Fetch created item data"))
            {
                foreach (CreateCommand createCommand in createCommands)
                {
                    // An id that is already queued means the item came from overlapping modules.
                    // It is warned about and not requested twice, but the command still receives
                    // data in the second loop through the shared id.
                    if (itemMetadatas.Any(x => x.Id != null && x.Id == createCommand?.SourceItem.Value.Id))
                    {
                        _logger.LogWarning($"The item {createCommand.SourceItem.Value.Path} ({createCommand.SourceItem.Value.Id}) is contained multiple modules, please remove the overlapping includes or use rules to exclude the item.");
                        continue;
                    }

                    itemMetadatas.Add(new ItemSpec(createCommand.SourceItem.Value.Path, createCommand.SourceItem.Value.Id));
                }

                // Null results are dropped, and a lookup is built instead of a dictionary so that
                // repeated ids in the response do not throw.
                var sourceItemData = (await _sourceDataStore.GetItemData(itemMetadatas, cancellationToken).ConfigureAwait(false))
                    .Where(i => i != null)
                    .ToLookup(item => item.Id, item => item);

                foreach (CreateCommand createCommand in createCommands)
                {
                    // Throws on the first missing id, leaving any earlier commands already
                    // populated.
                    if (!sourceItemData.Contains(createCommand.SourceItem.Value.Id))
                    {
                        throw new System.InvalidOperationException(
                            $"Unable to find item data for {createCommand.SourceItem.Value.GetDisplayIdentifier()}, flagged to be created, in source data store. This should never occur.");
                    }

                    // If several entries share the id, the first one is used.
                    createCommand.SourceItemData = sourceItemData[createCommand.SourceItem.Value.Id].FirstOrDefault();
                }
            }
        }
    }
}
