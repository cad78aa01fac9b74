/*
 * Starts content publishes through the management GraphQL endpoint and waits for them to finish.
 * PublishContent sends the publish mutation through BeginPublish, then polls CheckPublishStatus
 * every 750 ms until the state is Completed, and returns the processed count. The multi-target
 * overload runs one such publish per target concurrently and adds their counts together. Each
 * public call takes a client from the factory through CreateApiClient and points it at the given
 * environment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client;
using GraphQL.Common.Request;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Sc;

namespace Sitecore.ZalneVio.Serialization.Client.Publishing
{
  /// <summary>
  /// The values are read from the stateCode field of the publish and status responses; Unknown is
  /// 0, which is also the enum's default value.
  /// </summary>
  internal enum PublishingState
  {
    Unknown = 0,
    Pending = 1,
    Running = 2,
    Completed = 3,
    Failed = 4
  }

  /// <inheritdoc />
  public class PublishFailedException : Exception, IMessageOnlyException
  {
    public PublishFailedException(string message) : base(message)
    {
    }
  }

  /// <summary>
  /// Shape of the publish and publishingStatus responses, with one property for each field the
  /// GraphQL selections request.
  /// </summary>
  [ExcludeFromCodeCoverage]
  internal class PublishingStatus
  {
    public string ID { get; set; }
    public long ProcessedCount { get; set; }
    public PublishingState StateCode { get; set; }
    public string StateName { get; set; }
  }

  internal class
    DataserviceContentPublisher : IContentPublisher
  {
    /// <summary>
    /// Used only in log and error text when no target is given; a null target is still sent to the
    /// service as null.
    /// </summary>
    private const string _defaultPublishTarget = "Internet(web)";

    private const string _publishMutation = @"
mutation($path: String, $languages: [String] , $itemIds : [String], $republish : Boolean, $target : String) {
  publish(path: $path, languages: $languages, itemIds :$itemIds, republish :$republish, target :$target) {
    id
    processedCount
    stateCode
    stateName
  }
}";

    private const string _publishStatusQuery = @"
query($id: String)
{
  publishingStatus(id: $id)
  {
    id
    processedCount
    stateCode
    stateName
  }
}";

    private const string _listOfTargetsQuery = @"
query{
  listOfTargets
}";

    private readonly ILogger _logger;
    private readonly Func<ISitecoreApiClient> _apiClientFactory;

    public DataserviceContentPublisher(ILogger<DataserviceContentPublisher> logger, Func<ISitecoreApiClient> apiClientFactory)
    {
      _logger = logger;
      _apiClientFactory = apiClientFactory;
    }

    public async Task<long> PublishContent(EnvironmentConfiguration environmentConfig,
      IEnumerable<string> languagesToPublish, string pathToPublish, CancellationToken cancellationToken = default,
      IEnumerable<string> itemIds = null, bool republish = false, string target = null)
    {
      var client = CreateApiClient(environmentConfig);

      var status = await BeginPublish(client, pathToPublish, languagesToPublish, cancellationToken, itemIds, republish,
        target);

      _logger.LogInformation($"Publish to [{target ?? _defaultPublishTarget}] started...");

      // Pending and Running keep polling, while Unknown and Failed throw. The status returned by
      // the mutation is checked before any delay, so a publish that is already Completed returns
      // at once.
      while (status.StateCode != PublishingState.Completed)
      {
        switch (status.StateCode)
        {
          case PublishingState.Unknown:
            throw new PublishFailedException(
              "Publish identifier was not found. This is likely caused by the service being restarted during a publish.\nPlease verify the status of the environment and re-issue the publish request.");
          case PublishingState.Failed:
            throw new PublishFailedException($"Publish to [{target ?? _defaultPublishTarget}] failed.");
        }

        _logger.LogTrace($"Checking publish status. State: {status.StateCode}");

        // If the token is cancelled during the wait, Task.Delay throws and polling ends.
        await Task.Delay(750, cancellationToken);
        status = await CheckPublishStatus(client, status.ID, cancellationToken);
      }

      _logger.LogInformation($"Publish to [{target ?? _defaultPublishTarget}] Complete");

      return status.ProcessedCount;
    }

    /// <summary>
    /// With targets, each one gets its own publish running concurrently; with null or empty
    /// targets, one publish runs with a null target. For example, targets reporting 10 and 15
    /// processed items return 25. If any publish throws, awaiting WhenAll rethrows once all tasks
    /// have finished.
    /// </summary>
    public async Task<long> PublishContent(EnvironmentConfiguration environmentConfig,
      IEnumerable<string> languagesToPublish, string pathToPublish, IEnumerable<string> targets,
      CancellationToken cancellationToken = default, IEnumerable<string> itemIds = null, bool republish = false)
    {
      var publishTasks = new List<Task<long>>();
      if (targets != null && targets.Any())
      {
        publishTasks.AddRange(targets.Select(target => PublishContent(environmentConfig, languagesToPublish,
          pathToPublish, cancellationToken, itemIds, republish, target)));
      }
      else
      {
        publishTasks.Add(PublishContent(environmentConfig, languagesToPublish, pathToPublish, cancellationToken, itemIds,
          republish));
      }

      return (await Task.WhenAll(publishTasks)).Sum();
    }

    public Task<IEnumerable<string>> GetListOfTargetsAsync(EnvironmentConfiguration environmentConfig,
      CancellationToken cancellationToken = default)
    {
      var client = CreateApiClient(environmentConfig);

      var request = new GraphQLRequest
      {
        Query = _listOfTargetsQuery,
        Variables = new Dictionary<string, object>()
      };
      // The third argument is the root field name of the query, matching the selection in the
      // query text.
      return client.RunQuery<IEnumerable<string>>("/sitecore/api/management", request, "listOfTargets",
        cancellationToken);
    }

    private async Task<PublishingStatus> CheckPublishStatus(ISitecoreApiClient client, string publishId,
      CancellationToken cancellationToken)
    {
      var variables = new Dictionary<string, string>
      {
        {"id", publishId}
      };
      var request = new GraphQLRequest {Query = _publishStatusQuery, Variables = variables};

      return await client.RunQuery<PublishingStatus>("/sitecore/api/management", request, "publishingStatus",
        cancellationToken);
    }

    private async Task<PublishingStatus> BeginPublish(ISitecoreApiClient client, string pathToPublish,
      IEnumerable<string> languagesToPublish, CancellationToken cancellationToken, IEnumerable<string> itemIds,
      bool republish, string target)
    {
      // Path and target are always sent, even when null; languagesToPublish must not be null,
      // because Any is called on it.
      var variables = new Dictionary<string, object>
      {
        {"path", pathToPublish},
        {"target", target}
      };

      // Languages and item IDs are added only when non-empty; otherwise those mutation variables
      // are left out of the request.
      if (languagesToPublish.Any())
      {
        variables.Add("languages", languagesToPublish);
      }

      if (itemIds != null && itemIds.Any())
      {
        variables.Add("itemIds", itemIds);
      }

      // Republish is always sent and is false unless the caller asks otherwise.
      variables.Add("republish", republish);

      var request = new GraphQLRequest {Query = _publishMutation, Variables = variables};

      return await client.RunQuery<PublishingStatus>("/sitecore/api/management", request, "publish", cancellationToken);
    }

    /// <summary>
    /// Each call takes a client from the factory and sets its Endpoint before any request is made
    /// with it.
    /// </summary>
    private ISitecoreApiClient CreateApiClient(EnvironmentConfiguration environmentConfig)
    {
      var client = _apiClientFactory();
      client.Endpoint = environmentConfig;

      return client;
    }
  }
}
