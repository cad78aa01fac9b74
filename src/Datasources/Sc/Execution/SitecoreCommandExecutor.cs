/*
 * Sends item commands to a Sitecore management endpoint as one GraphQL mutation per batch.
 * ExecuteCommands rejects endpoints that disallow writes, then passes the dataflow source and
 * preprocessors to the base class's ExecuteCommandsInSerialBatches with a lambda that handles each
 * batch. MapCommandData picks an API operation per command type and hands updates to
 * MapUpdateCommand, which folds one item's changes into a single UpdateItem command. Server
 * results are logged, and the first unsuccessful one raises an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using GraphQL.Common.Request;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Execution;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands.ItemCommands;
using Sitecore.ZalneVio.Serialization.Client.Execution.Preprocessing;
using Sitecore.ZalneVio.Serialization.Execution;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Execution
{
    public class SitecoreCommandExecutor : BaseCommandExecutor
    {
        private readonly ISitecoreApiClient _apiClient;
        private readonly string _destinationDatabaseName;
        private readonly ILogger _logger;

        /// <summary>
        /// Takes the command list and a minimum log level; each returned operation carries its
        /// name, success flag and log messages.
        /// </summary>
        private const string _graphQLQuery = @"
mutation($commands: [ItemCommand!]!, $logLevel: SerializationResultLogLevel) {
  executeSerializationCommands(commands: $commands minimumLogLevel: $logLevel) {
    name
    success
    messages {
      logLevel
      message
      eventID {
        id
        name
      }
    }
  }
}";

        /// <summary>
        /// Every command this executor maps targets the destination database named here.
        /// </summary>
        public SitecoreCommandExecutor(
            ISitecoreApiClient apiClient,
            string destinationDatabaseName,
            ILogger<SitecoreCommandExecutor> logger) : base(logger)
        {
            _logger = logger.ThrowIfNull(nameof(logger));
            _destinationDatabaseName = destinationDatabaseName.ThrowIfNullOrWhiteSpace(nameof(destinationDatabaseName));
            _apiClient = apiClient.ThrowIfNull(nameof(apiClient));
        }

        public override async Task ExecuteCommands(ISourceBlock<IItemCommand> commands, IReadOnlyList<IExecutionPreprocessor> preprocessorPipeline, CancellationToken cancellationToken = default)
        {
            commands.ThrowIfNull(nameof(commands));
            preprocessorPipeline.ThrowIfNull(nameof(preprocessorPipeline));

            // A null Endpoint skips this check; an endpoint with AllowWrite false is rejected
            // before any command is read from the source.
            if (_apiClient.Endpoint != null &&
                !_apiClient.Endpoint.AllowWrite)
            {
                throw new ReadOnlyException($"Endpoint {_apiClient.Endpoint.Name} is configured to disallow writes.");
            }

            // The batch size and queue limit are handed to the base class, which feeds batches to
            // the lambda below.
            await ExecuteCommandsInSerialBatches(
                commands,
                batchSize: 26,
                maxQueuedBatches: 1,
                preprocessorPipeline,
                async commandBatch =>
                {
                    // Empty updates map to null and are dropped here, so a request may carry fewer
                    // commands than the batch held.
                    IReadOnlyList<SitecoreCommand> commandsToExecute = commandBatch
                        .Select(MapCommandData)
                        .Where(command => command != null)
                        .ToArray();

                    // Requests the most verbose level the local logger has enabled; with neither
                    // Trace nor Debug on it asks for Information, even if Information is disabled
                    // locally.
                    var logLevel = _logger.IsEnabled(LogLevel.Trace) ? LogLevel.Trace :
                                    _logger.IsEnabled(LogLevel.Debug) ? LogLevel.Debug :
                                    LogLevel.Information;

                    var graphQlRequest = new GraphQLRequest
                    {
                        Variables = new ExecutionApiVariables(commandsToExecute.ToArray(), logLevel),
                        Query = _graphQLQuery,
                    };

                    var operationResults = await _apiClient.RunQuery<IEnumerable<Logging.OperationResult>>(
                            "/sitecore/api/management",
                            graphQlRequest,
                            "executeSerializationCommands",
                            cancellationToken)
                        .ConfigureAwait(false);

                    foreach (Logging.OperationResult result in operationResults)
                    {
                        // Messages are written inside a scope named after the result and before
                        // its success check, so a failing operation's messages are logged before
                        // the throw.
                        using (_logger.BeginScope(result.Name))
                        {
                            foreach (Logging.OperationMessage message in result.Messages)
                            {
                                message.WriteTo(_logger);
                            }
                        }

                        if (!result.Success)
                        {
                            // Results after the first failure in this batch are neither logged nor
                            // checked.
                            throw new SitecoreCommandExecutionException(result);
                        }
                    }
                }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Chooses the API operation by runtime type and throws for any type not matched; it
        /// returns null only for an update without sub-commands.
        /// </summary>
        private SitecoreCommand MapCommandData(IItemCommand command)
        {
            if (command is CreateCommand createCommand)
            {
                if (createCommand.SourceItemData == null)
                {
                    throw new InvalidOperationException("Received CreateCommand to execute without SourceItemData.");
                }

                var apiCommand = new SitecoreCommand(
                    ItemCommands.AddFromTemplate,
                    createCommand.SourceItem.Value,
                    _destinationDatabaseName,
                    _apiClient.SerializeJson(createCommand.SourceItemData));

                // The data is dropped once serialized; mapping the same CreateCommand again would
                // then fail the null check above.
                createCommand.SourceItemData = null;

                return apiCommand;
            }

            if (command is UpdateCommand updateCommand)
            {
                var apiCommand = MapUpdateCommand(updateCommand);

                updateCommand.SourceItemData = null;

                return apiCommand;
            }

            if (command is RecycleCommand recycleCommand)
            {
                // Recycling has no payload, so an empty JSON object fills Data, which
                // SitecoreCommand requires to be non-blank.
                return new SitecoreCommand(
                    ItemCommands.MoveToRecycleBin,
                    recycleCommand.SourceItem.Value,
                    _destinationDatabaseName,
                    "{}");
            }

            if (command is RenameCommand renameCommand)
            {
                return new SitecoreCommand(
                    ItemCommands.Rename,
                    renameCommand.SourceItem.Value,
                    _destinationDatabaseName,
                    _apiClient.SerializeJson(renameCommand.NewName));
            }

            if (command is MoveCommand moveCommand)
            {
                // For a move the IDs come from the destination item, and the payload is the source
                // item's serialized ParentId.
                return new SitecoreCommand(
                    ItemCommands.MoveToDestination,
                    moveCommand.DestinationItem.Value,
                    _destinationDatabaseName,
                    _apiClient.SerializeJson(moveCommand.SourceItem.Value.ParentId));
            }

            throw new InvalidOperationException($"{nameof(SitecoreCommandExecutor)} does not know how to process received command type {command.GetType().FullName}.");
        }

        /// <summary>
        /// Collects the recognized sub-commands as steps serialized into one UpdateItem payload;
        /// sub-command types matched by no branch add no step.
        /// </summary>
        private SitecoreCommand MapUpdateCommand(UpdateCommand updateCommand)
        {
            // Logged as a warning; the null is filtered out by the batch lambda.
            if (updateCommand.ItemCommands.Count == 0)
            {
                _logger.LogWarning($"Skipping empty update command {updateCommand}.");
                return null;
            }

            var mappedCommands = new List<SitecoreItemCommand>();

            foreach (IUpdateItemCommand nextCommand in updateCommand.ItemCommands)
            {
                if (nextCommand is ChangeTemplateCommand changeTemplateCommand)
                {
                    mappedCommands.Add(new SitecoreItemCommand(ItemUpdateCommands.ChangeTemplate, changeTemplateCommand.NewTemplateId));
                }
                else if (nextCommand is RemoveVersionCommand removeVersionCommand)
                {
                    // Invariant culture keeps the version digits independent of the machine's
                    // locale.
                    mappedCommands.Add(new SitecoreItemCommand(ItemUpdateCommands.RemoveVersion, new Dictionary<string, string>
                    {
                        ["language"] = removeVersionCommand.Language,
                        ["version"] = removeVersionCommand.VersionNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    }));
                }
                else if (nextCommand is ResetFieldCommand resetFieldCommand)
                {
                    // A reset names the field from its existing value; language and version keys
                    // appear only when set.
                    var data = new Dictionary<string, string>
                    {
                        ["fieldId"] = resetFieldCommand.ExistingFieldValue.FieldId.ToString(),
                    };

                    if (resetFieldCommand.Language != null)
                    {
                        data["language"] = resetFieldCommand.Language;
                    }

                    if (resetFieldCommand.Version.HasValue)
                    {
                        data["version"] = resetFieldCommand.Version.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }

                    mappedCommands.Add(new SitecoreItemCommand(ItemUpdateCommands.ResetField, data));
                }
                else if (nextCommand is UpdateFieldCommand updateFieldCommand)
                {
                    var data = new Dictionary<string, string>
                    {
                        ["fieldId"] = updateFieldCommand.NewFieldValue.FieldId.ToString(),
                        ["value"] = updateFieldCommand.NewFieldValue.Value,
                    };

                    // The blobId key is added only when the new value carries one.
                    if (updateFieldCommand.NewFieldValue.BlobId.HasValue)
                    {
                        data.Add("blobId", updateFieldCommand.NewFieldValue.BlobId.ToString());
                    }

                    if (updateFieldCommand.Language != null)
                    {
                        data["language"] = updateFieldCommand.Language;
                    }

                    if (updateFieldCommand.Version.HasValue)
                    {
                        data["version"] = updateFieldCommand.Version.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }

                    mappedCommands.Add(new SitecoreItemCommand(ItemUpdateCommands.UpdateField, data));
                }
            }

            // For example, three field updates on one item become one UpdateItem command whose
            // payload lists three steps.
            var mergedCommandData = _apiClient.SerializeJson(mappedCommands);

            return new SitecoreCommand(
                ItemCommands.UpdateItem,
                updateCommand.SourceItem.Value,
                _destinationDatabaseName,
                mergedCommandData);
        }
    }
}
