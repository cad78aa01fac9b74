/*
 * Fills each pending update command with the item changes it must apply. PostProcessCommands
 * gathers the update commands from all subtree results, reads the current data for their items
 * from the source and destination stores at the same time, and pairs each command with both items
 * by ID. AddItemCommands then compares each pair and appends template, version, unversioned-field
 * and shared-field commands to the command's ItemCommands list. The pairing is lazy, so lookups
 * and comparisons run one command at a time, and the first item missing from either store stops
 * the run with an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Models;
using Sitecore.ZalneVio.Serialization.Client.Comparison;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands.ItemCommands;
using Sitecore.ZalneVio.Serialization.Client.Query;

namespace Sitecore.ZalneVio.Serialization.Client.Postprocessing
{
  public class ItemUpdateCommandBuilderPostProcessor : ICommandPostProcessor
  {
    private readonly ITreeDataStore _destinationDataStore;
    private readonly IItemComparer _itemComparer;
    private readonly ILogger<ItemUpdateCommandBuilderPostProcessor> _logger;
    private readonly ITreeDataStore _sourceDataStore;

    /// <summary>
    /// Every dependency is required; a null argument throws ArgumentNullException naming that
    /// parameter.
    /// </summary>
    public ItemUpdateCommandBuilderPostProcessor(IItemComparer itemComparer, ITreeDataStore sourceDataStore,
      ITreeDataStore destinationDataStore, ILogger<ItemUpdateCommandBuilderPostProcessor> logger)
    {
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _itemComparer = itemComparer ?? throw new ArgumentNullException(nameof(itemComparer));
      _sourceDataStore = sourceDataStore ?? throw new ArgumentNullException(nameof(sourceDataStore));
      _destinationDataStore = destinationDataStore ?? throw new ArgumentNullException(nameof(destinationDataStore));
    }

    public async Task PostProcessCommands(IList<CommandBuilderResult> subtreeResults,
      CancellationToken cancellationToken = default)
    {
      using (_logger.BeginScope("Fetch updated item data"))
      {
        // Only UpdateCommand instances are handled; other command types in the results are left as
        // they are.
        var updateCommands = subtreeResults
          .SelectMany(c => c.Commands)
          .OfType<UpdateCommand>()
          .ToList();

        // Both stores are queried with the source item's path and ID, because the command carries
        // only the source side's metadata.
        var itemSpecs = updateCommands.Select(updateCommand => new ItemSpec(updateCommand.SourceItem.Value.Path,
            updateCommand.SourceItem.Value.Id)).ToList();

        // With no update commands there is nothing to fetch, so neither store is called.
        if (itemSpecs.Count == 0)
        {
          return;
        }

        // Both fetches are started before either is awaited, so the two stores are read
        // concurrently.
        var sourceItemDataTask = _sourceDataStore.GetItemData(itemSpecs, cancellationToken).ConfigureAwait(false);
        var destinationItemData = _destinationDataStore.GetItemData(itemSpecs, cancellationToken).ConfigureAwait(false);

        var sourceDataResult = await sourceItemDataTask;
        // Null entries in a store result are dropped, and ToDictionary throws ArgumentException if
        // one store returns two items with the same ID.
        var sourceItemLookup = sourceDataResult.Where(i => i != null).ToDictionary(item => item.Id, item => item);
        var destDataResult = await destinationItemData;
        var destinationItemLookup = destDataResult.Where(i => i != null).ToDictionary(item => item.Id, item => item);

        // Deferred: ResultFromData runs only as AddItemCommands enumerates, once per command.
        var matchedCommands = updateCommands
          .Select(command => ResultFromData(command, sourceItemLookup, destinationItemLookup));

        AddItemCommands(matchedCommands);
      }
    }

    /// <summary>
    /// Both sides are looked up by the source item's ID, and a side with no entry stays null
    /// instead of throwing, so AddItemCommands decides what a gap means.
    /// </summary>
    private static MatchedCommand ResultFromData(UpdateCommand command,
      IReadOnlyDictionary<Guid, IItemData> sourceItemDictionary,
      IReadOnlyDictionary<Guid, IItemData> destinationItemDictionary)
    {
      var result = new MatchedCommand {Command = command};

      if (sourceItemDictionary.TryGetValue(command.SourceItem.Value.Id, out var sourceItemData))
        result.SourceItemData = sourceItemData;

      if (destinationItemDictionary.TryGetValue(command.SourceItem.Value.Id, out var destinationItemData))
        result.DestinationItemData = destinationItemData;
      return result;
    }

    private void AddItemCommands(IEnumerable<MatchedCommand> matchedCommands)
    {
      // We don't currently support rename/move/copy in this Postprocessor. This allows us to define behavior
      // where SourceItemData and DestinationItemData match our filter (because name/path changes) so the correct commands
      // can be applied.

      // There are cases where source and dest are both null (such as if a change is applied to an item that was just moved away)
      foreach (var matchedCommand in matchedCommands)
      {
        // The source check comes first, so an item missing from both stores is reported against
        // the source store.
        if (matchedCommand.SourceItemData == null)
        {
          throw new InvalidOperationException(
            $"Unable to find item data for {matchedCommand.Command.SourceItem.Value.GetDisplayIdentifier()}, flagged to be updated, in {_sourceDataStore.GetType().Name}.");
        }

        // The source data is attached to the command even if the destination check below then
        // throws.
        matchedCommand.Command.SourceItemData = matchedCommand.SourceItemData;

        if (matchedCommand.DestinationItemData == null)
        {
          throw new InvalidOperationException(
            $"Unable to find item data for {matchedCommand.Command.SourceItem.Value.GetDisplayIdentifier()}, flagged to be updated, in {_destinationDataStore.GetType().Name}.");
        }

        // Compare gets the source data first and the destination data second, and every command
        // below is chosen from the left and right sides of its result.
        var match = _itemComparer.Compare(matchedCommand.SourceItemData, matchedCommand.DestinationItemData);
        var command = matchedCommand.Command;

        if (match.IsTemplateChanged)
        {
          command.ItemCommands.Add(new ChangeTemplateCommand(match));
        }

        // A null right version queues an AddVersionCommand and still goes on to its field loop,
        // while a null left version queues only a RemoveVersionCommand. For example, a version
        // with a null right side and two changed fields that have left values yields AddVersion,
        // UpdateField, UpdateField.
        if (match.ChangedVersions.Count > 0)
        {
          foreach (var changedVersion in match.ChangedVersions)
          {
            if (changedVersion.RightVersion == null)
            {
              command.ItemCommands.Add(new AddVersionCommand(changedVersion));
            }

            if (changedVersion.LeftVersion == null)
            {
              command.ItemCommands.Add(new RemoveVersionCommand(changedVersion));
              continue;
            }

            foreach (var changedVersionField in changedVersion.ChangedFields)
            {
              // A field with a left value is updated from it, a field with only a right value is
              // reset, and a field with neither gets no command.
              if (changedVersionField.LeftField != null)
              {
                command.ItemCommands.Add(new UpdateFieldCommand(changedVersion.LeftVersion, changedVersionField));
              }
              else if (changedVersionField.RightField != null)
              {
                command.ItemCommands.Add(new ResetFieldCommand(changedVersion.RightVersion, changedVersionField));
              }
            }
          }
        }

        if (match.ChangedUnversionedFields.Count > 0)
        {
          foreach (var unversionedLanguageField in match.ChangedUnversionedFields)
          {
            foreach (var changedUnversionedField in unversionedLanguageField.ChangedFields)
            {
              // Same left/right rule as versioned fields, but the commands are bound to the
              // language instead of a version.
              if (changedUnversionedField.LeftField != null)
              {
                command.ItemCommands.Add(new UpdateFieldCommand(unversionedLanguageField.Language,
                  changedUnversionedField));
              }
              else if (changedUnversionedField.RightField != null)
              {
                command.ItemCommands.Add(new ResetFieldCommand(unversionedLanguageField.Language,
                  changedUnversionedField));
              }
            }
          }
        }

        if (match.ChangedSharedFields.Count > 0)
        {
          foreach (var changedShared in match.ChangedSharedFields)
          {
            if (changedShared.LeftField != null)
            {
              command.ItemCommands.Add(new UpdateFieldCommand(changedShared));
            }
            else if (changedShared.RightField != null)
            {
              command.ItemCommands.Add(new ResetFieldCommand(changedShared));
            }
          }
        }
      }
    }

    /// <summary>
    /// Pairs one update command with the data found for its item in each store; either data
    /// property stays null when that store had no entry.
    /// </summary>
    private class MatchedCommand
    {
      public UpdateCommand Command { get; set; }
      public IItemData SourceItemData { get; set; }
      public IItemData DestinationItemData { get; set; }
    }
  }
}
