/*
 * Reads item metadata and serialized item data from one Sitecore database through GraphQL
 * `serialize` queries sent to the management API, and keeps metadata in an item tree cache.
 * Initialize clears the cache, groups the configured subtrees by scope, fetches the groups
 * concurrently and fills the cache; Reinitialize evicts and refetches chosen items as single
 * items. GetTreeNodes answers from the cache and fetches the misses. GetChildren and the nested
 * tree node look up children in the cache, or else fetch the parent with its children. Every
 * request goes through ExecuteSingleBatchQuery, which packs up to 26 specs into one query as
 * aliases a to z. Two dataflow pipelines spread larger spec sets over parallel requests, capped by
 * the configured parallelism.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using GraphQL.Common.Request;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Sitecore.ZalneVio.Serialization.Client.Filtering;
using Sitecore.ZalneVio.Serialization.Client.Query;
using Sitecore.ZalneVio.Serialization.Logging;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Query
{
  /// <summary>
  /// Encapsulates a query-side Sitecore database (for instance Core or Master); an implementation of the query side of the source proxy provider abstraction.
  /// </summary>
  public class SitecoreTreeDataStore : ITreeDataStore
  {
    private readonly ISitecoreApiClient                 _apiClient;
    /// <summary>
    /// Used as MaxDegreeOfParallelism in both dataflow pipelines, so it caps how many GraphQL
    /// requests run at once for a single call.
    /// </summary>
    private readonly int                                _maxParallelFetches;
    /// <summary>
    /// Either the plain metadata fragment or its debug-signature variant, fixed at construction and
    /// used for every metadata fetch.
    /// </summary>
    private readonly string                             _metadataFragment;
    private readonly string                             _databaseName;
    private readonly ILogger                            _logger;
    private readonly IReadOnlyList<TreeSpec>            _subtrees;
    /// <summary>
    /// Its Excludes are sent as the excluded field ids with every spec of every query, whether data
    /// or metadata.
    /// </summary>
    private readonly IEnumerableFieldFilter _fieldFilter;

    /// <summary>
    /// CreateParallelBatchQuery sends spec sets smaller than this as one request, so up to 26 specs
    /// need no pipeline. With 26 specs there is one query; with 27 the pipeline splits them into 26
    /// + 1.
    /// </summary>
    private const int    _batchSize = 27;

    /// <summary>
    /// Data fetch fragment.
    /// </summary>
    private const string _serializeDataFragment = @"
  serialize(path: $path, database: $database, scope: $scope, excludedFieldIds : $excludedFieldIds) {
    data
  }";

    /// <summary>
    /// Metadata fetch fragment.
    /// </summary>
    private const string _serializeMetadataFragment = @"
  serialize(path: $path, database: $database, scope: $scope , excludedFieldIds : $excludedFieldIds) {
    id
    parentId
    templateId
    path
    hasChildren
    dataSignature
  }";

    /// <summary>
    /// Debugging metadata fetch fragment variant.
    /// </summary>
    private static readonly string _serializeMetadataWithDebugSignatureFragment =
      _serializeMetadataFragment.Replace("dataSignature", "dataSignature(debug: true)");

    /// <summary>
    /// Shared by Initialize, Reinitialize, GetTreeNodes and child lookup; only Initialize and
    /// Reinitialize add entries to it.
    /// </summary>
    private readonly ItemTreeCache<ScItemMetadata> _cache = new ItemTreeCache<ScItemMetadata>();

    /// <summary>
    /// Initializes a new instance of the <see cref="SitecoreTreeDataStore" /> class.
    /// </summary>
    /// <param name="subtrees">The subtrees to consider for this data store.</param>
    /// <param name="apiClient">The underlying GraphQL client.</param>
    /// <param name="databaseName">Name of the database.</param>
    /// <param name="maxParallelFetches">The maximum number of parallel fetches.</param>
    /// <param name="useDebugSignatures">Whether to ask Sitecore to provide serializer signatures.</param>
    public SitecoreTreeDataStore(IReadOnlyList<TreeSpec>       subtrees,
                                 ISitecoreApiClient            apiClient,
                                 string                        databaseName,
                                 int                           maxParallelFetches,
                                 bool                          useDebugSignatures,
                                 ILogger<SitecoreTreeDataStore> logger,
                                 IFieldFilter                  fieldFilter)
    {
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _subtrees = subtrees ?? throw new ArgumentNullException(nameof(subtrees));
      _databaseName = databaseName.ThrowIfNullOrWhiteSpace(nameof(databaseName));
      _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
      // Not validated here, but the dataflow options reject values other than a positive number or
      // -1 (unbounded) when a pipeline is built.
      _maxParallelFetches = maxParallelFetches;
      _metadataFragment = useDebugSignatures
        ? _serializeMetadataWithDebugSignatureFragment
        : _serializeMetadataFragment;
      // A direct cast, so a filter that does not implement IEnumerableFieldFilter fails here with
      // InvalidCastException rather than at query time.
      _fieldFilter = (IEnumerableFieldFilter)fieldFilter;
    }

    /// <summary>
    /// Initializes this instance asynchronously.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>
    /// Task.
    /// </returns>
    public async Task<int> Initialize(CancellationToken cancellationToken = default)
    {
      // Used only to time the trace message at the end.
      var stopwatch = System.Diagnostics.Stopwatch.StartNew();

      // Clearing first means a repeated Initialize rebuilds the cache from the configured subtrees
      // instead of merging with older entries.
      _cache.Clear();

      // group by spec types for efficient fetch
      var itemSpecByScopeDictionary = new Dictionary<TreeScope, List<ItemSpec>>();
      // Subtrees that share a scope are sent together. For example, two ItemAndDescendants
      // subtrees and one SingleItem subtree make two groups and so two GetTreeNodesInternal calls.
      foreach (var treeSpec in _subtrees)
      {
        if (!itemSpecByScopeDictionary.TryGetValue(treeSpec.Scope, out var specs))
        {
          itemSpecByScopeDictionary[treeSpec.Scope] = specs = new List<ItemSpec>();
        }

        specs.Add(new ItemSpec(treeSpec.Path));
      }

      // The Select is lazy; Task.WhenAll enumerates it, which starts one fetch per scope group,
      // and the groups then run concurrently.
      var groupedSpecs = itemSpecByScopeDictionary.Select(keyPair =>
      {
        return GetTreeNodesInternal(keyPair.Value, keyPair.Key, cancellationToken);
      });

      // Nothing is added until every group has finished. If any group fails, WhenAll throws before
      // the loop, so the cache stays empty after the Clear above.
      foreach (var result in await Task
                               .WhenAll(groupedSpecs)
                               .ConfigureAwait(false))
      {
        foreach (var resultItem in result)
        {
          _cache.Add(resultItem);
        }
      }

      _logger.LogTrace(SerializationEventIds.SitecoreTreeTrace,
        $"SCIndex: Loaded Sitecore subtrees in {stopwatch.ElapsedMilliseconds}ms ({_cache.Count} metadatas)");
      // Returns the cache's count after loading, not the number of items the server returned.
      return _cache.Count;
    }

    /// <summary>
    /// Reinitializes this instance asynchronously.
    /// </summary>
    /// <param name="itemSpecs">The item specs.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>
    /// Task.
    /// </returns>
    public async Task Reinitialize(
      IEnumerable<ItemSpec> itemSpecs,
      CancellationToken cancellationToken = default)
    {
      // Materialized once, because the specs are enumerated three times: for eviction, for the
      // fetch and for the logged count.
      var recalcSpecs = itemSpecs.ToArray();
      foreach (var target in recalcSpecs)
      {
        // Stale entries are removed before the fetch. An item that no longer exists therefore
        // stays out of the cache, since no result comes back for it.
        _cache.Remove(target);
      }

      // SingleItem scope refetches only the listed items; their descendants keep whatever is
      // already cached.
      var result = await GetTreeNodesInternal(recalcSpecs, TreeScope.SingleItem, cancellationToken);

      foreach (var resultItem in result)
      {
        _cache.Add(resultItem);
      }

      _logger.LogTrace(SerializationEventIds.SitecoreTreeTrace,
        $"SCIndex: reloaded {recalcSpecs.Length} metadatas");
    }

    /// <summary>
    /// Gets the data for the specified item specification(s).
    /// </summary>
    /// <param name="itemSpecs">The item specifications.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>
    /// The data payload.
    /// </returns>
    public async Task<IEnumerable<IItemData>> GetItemData(
      IEnumerable<ItemSpec> itemSpecs,
      CancellationToken cancellationToken = default)
    {
      var specs = itemSpecs.ToArray();
      // An empty request returns at once without calling the API.
      if (specs.Length == 0)
      {
        return Enumerable.Empty<IItemData>();
      }

      using var scope = _logger.BeginScope($"GraphQL> Get data ({_databaseName}; {specs.Length} items)");

      // Each spec's alias yields a list of adapters, one list per spec. The lists come back in
      // spec order, because the single-query path reads aliases in order and the pipeline's
      // TransformBlock keeps input order by default.
      var results = await CreateParallelBatchQuery<IEnumerable<ItemDataAdapter>>(
          _serializeDataFragment,
          TreeScope.SingleItem,
          specs,
          cancellationToken)
        .ConfigureAwait(false);

      // Flattens the per-spec lists and unwraps the data; a null adapter becomes a null entry
      // instead of being dropped.
      return results
        .SelectMany(batch =>
        {
          return batch;
        })
        .Select(item => item?.Data)
        .ToList();
    }

    /// <summary>
    /// Gets subtrees. Will load and cache metadata for all specified subtrees. 
    /// </summary>
    /// <param name="itemSpecs">The item specifications.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>
    /// Subtrees
    /// </returns>
    public async Task<IEnumerable<IItemTreeNode>> GetTreeNodes(
      IEnumerable<ItemSpec> itemSpecs,
      CancellationToken cancellationToken = default)
    {
      // One task per input spec, in input order, so the final WhenAll result lines up with the
      // input.
      var results = new List<Task<IItemTreeNode>>();
      var fetchItemSpecs = new List<ItemSpec>();
      var fetchTasks = new List<TaskCompletionSource<IItemTreeNode>>();

      foreach (var itemSpec in itemSpecs)
      {
        // Cache hits become completed tasks at once; only misses are collected for a single fetch.
        if (_cache.TryGetMetadata(itemSpec, out var metadata))
        {
          results.Add(Task.FromResult<IItemTreeNode>(MetadataToTreeNode(metadata)));
        }
        else
        {
          // Each miss gets a placeholder task, completed below once the batch returns.
          // RunContinuationsAsynchronously keeps SetResult from running awaiting code inline.
          var fetchTask = new TaskCompletionSource<IItemTreeNode>(TaskCreationOptions.RunContinuationsAsynchronously);
          fetchItemSpecs.Add(itemSpec);
          fetchTasks.Add(fetchTask);
          results.Add(fetchTask.Task);
        }
      }

      if (fetchTasks.Count > 0)
      {
        // All misses are fetched in one SingleItem call, batched 26 per request.
        var fetchResults = (await GetTreeNodesInternal(fetchItemSpecs, TreeScope.SingleItem, cancellationToken)
            .ConfigureAwait(false))
          .ToList();

        for (var i = 0; i < fetchTasks.Count; i++)
        {
          var    task        = fetchTasks[i];
          var    currentSpec = fetchItemSpecs[i];
          // Results come back as a flat list, so each spec is matched again: by id when the spec
          // has one, and otherwise (or when no id matches) by path. A spec with no match gets
          // null.
          var    result      = fetchResults.FirstOrDefault(r => (currentSpec.Id is { } id && r.Id == id) || r.Path.Equals(currentSpec.Path));

          // MetadataToTreeNode also turns metadata with a default id into null, so callers must
          // expect null entries.
          task.SetResult(result == null ? null : MetadataToTreeNode(result));
        }
      }

      return await Task.WhenAll(results).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the children of the parent specified as an ItemPath.
    /// </summary>
    /// <param name="parentPath">The parent path.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>
    /// Children, may be an empty enumerable
    /// </returns>
    public async Task<IEnumerable<IItemTreeNode>> GetChildren(
      ItemPath          parentPath,
      CancellationToken cancellationToken = default)
    {
      // The parent is resolved through GetTreeNodes, so it comes from the cache when present and
      // is fetched otherwise.
      var parent = (await GetTreeNodes(
        new[]
        {
          new ItemSpec(parentPath)
        },
        cancellationToken)).FirstOrDefault();

      if (parent == null)
      {
        return Enumerable.Empty<IItemTreeNode>();
      }

      // The cast holds because every node this class creates exposes ScItemMetadata as its Value.
      return await GetChildrenMetadataByPathOrId((ScItemMetadata)parent.Value, cancellationToken);
    }

    private async Task<IEnumerable<ScItemMetadata>> GetTreeNodesInternal(
      IEnumerable<ItemSpec> itemSpecs,
      TreeScope scope,
      CancellationToken cancellationToken)
    {
      // Materialized once for the empty check, the log scope and the fetch; an empty input makes
      // no request.
      var specs = itemSpecs.ToArray();
      if (specs.Length == 0)
      {
        return Enumerable.Empty<ScItemMetadata>();
      }

      using var logScope = _logger.BeginScope($"GraphQL> Get metadata ({_databaseName}; {specs.Length} specs, {scope})");

      // SingleItem fetches return one item per spec, so they are packed 26 to a request. Wider
      // scopes can return many items per spec, so each spec gets its own request.
      var results = scope == TreeScope.SingleItem
        ? await CreateParallelBatchQuery<IEnumerable<ScItemMetadata>>(
            _metadataFragment,
            scope,
            specs,
            cancellationToken)
          .ConfigureAwait(false)
        : await CreateParallelQuery<IEnumerable<ScItemMetadata>>(
            _metadataFragment,
            scope,
            specs,
            cancellationToken)
          .ConfigureAwait(false);

      // Each alias result is a list of metadata, such as a root and its descendants; they are
      // flattened into one sequence.
      return results
        .SelectMany(batch =>
        {
          return batch;
        });
    }

    private async Task<IEnumerable<T>> CreateParallelQuery<T>(
      string            parallelQueryFragment,
      TreeScope         scope,
      ItemSpec[]        specs,
      CancellationToken cancellationToken)
    {
      // Filled only by the ActionBlock, which runs one message at a time by default, so the List
      // needs no locking.
      var results = new List<T>(specs.Length);

      // Sends exactly one spec per request.
      async Task<IReadOnlyList<T>> listGeneratorTask(ItemSpec input)
      {
        IReadOnlyList<T> result;
        try
        {
          result = await ExecuteSingleBatchQuery<T>(
              parallelQueryFragment,
              scope,
              new[]
              {
                input
              },
              cancellationToken)
            .ConfigureAwait(false);
        }
        catch (OperationCanceledException cancellationException)
        {
          // Cancellation of a single request is turned into InvalidOperationException with the
          // original message. It faults the TransformBlock and reaches the caller through the
          // propagated completion.
          throw new InvalidOperationException($"The request failed. {cancellationException.Message}");
        }

        return result;
      }

      void batchProcessor(IReadOnlyList<T> result)
      {
        results.AddRange(result);
      }

      // The pipeline is BufferBlock to TransformBlock (parallel requests) to ActionBlock
      // (collect). Completion and faults flow down the links, so awaiting the last block waits for
      // every request.
      var fetchBlock = new BufferBlock<ItemSpec>(
        new ExecutionDataflowBlockOptions
        {
          CancellationToken = cancellationToken
        });

      var generatorBlock = new TransformBlock<ItemSpec, IReadOnlyList<T>>(
        listGeneratorTask,
        new ExecutionDataflowBlockOptions
        {
          MaxDegreeOfParallelism = _maxParallelFetches,
          CancellationToken      = cancellationToken
        });

      fetchBlock.LinkTo(generatorBlock, new DataflowLinkOptions
      {
        PropagateCompletion = true
      });

      var resultsBlock = new ActionBlock<IReadOnlyList<T>>(
        batchProcessor,
        new ExecutionDataflowBlockOptions
        {
          CancellationToken = cancellationToken
        });

      generatorBlock.LinkTo(resultsBlock, new DataflowLinkOptions
      {
        PropagateCompletion = true
      });

      foreach (var spec in specs)
      {
        fetchBlock.Post(spec);
      }

      // Without Complete the completion never reaches resultsBlock and the await below would never
      // finish.
      fetchBlock.Complete();

      await resultsBlock
        .Completion
        .ConfigureAwait(false);

      return results;
    }

    private async Task<IEnumerable<T>> CreateParallelBatchQuery<T>(
      string            batchQueryFragment,
      TreeScope         scope,
      ItemSpec[]        specs,
      CancellationToken cancellationToken)
    {
      // Below _batchSize the specs already fit in one query (at most 26), so they are sent
      // directly without a pipeline.
      if (specs.Length < _batchSize)
      {
        var result = await ExecuteSingleBatchQuery<T>(batchQueryFragment, scope, specs, cancellationToken)
          .ConfigureAwait(false);

        return result;
      }

      var results = new List<T>(specs.Length);

      // Sends one batch of up to 26 specs per request.
      async Task<IReadOnlyList<T>> listGeneratorTask(ItemSpec[] input)
      {
        IReadOnlyList<T> result;
        try
        {
          result = await ExecuteSingleBatchQuery<T>(
              batchQueryFragment,
              scope,
              input,
              cancellationToken)
            .ConfigureAwait(false);
        }
        catch (OperationCanceledException cancellationException)
        {
          throw new InvalidOperationException($"The request failed. {cancellationException.Message}");
        }

        return result;
      }

      void batchProcessor(IReadOnlyList<T> result)
      {
        results.AddRange(result);
      }

      // Groups specs into arrays of 26, matching the alias limit in ExecuteSingleBatchQuery. For
      // example, 60 specs become batches of 26, 26 and 8.
      var fetchBlock = new BatchBlock<ItemSpec>(26, new GroupingDataflowBlockOptions
      {
        CancellationToken = cancellationToken
      });

      var generatorBlock = new TransformBlock<ItemSpec[], IReadOnlyList<T>>(
        listGeneratorTask,
        new ExecutionDataflowBlockOptions
        {
          MaxDegreeOfParallelism = _maxParallelFetches,
          CancellationToken      = cancellationToken
        });

      fetchBlock.LinkTo(generatorBlock, new DataflowLinkOptions
      {
        PropagateCompletion = true
      });

      var resultsBlock = new ActionBlock<IReadOnlyList<T>>(
        batchProcessor,
        new ExecutionDataflowBlockOptions
        {
          CancellationToken = cancellationToken
        });

      generatorBlock.LinkTo(resultsBlock, new DataflowLinkOptions
      {
        PropagateCompletion = true
      });

      foreach (var spec in specs)
      {
        fetchBlock.Post(spec);
      }

      // Emits the final short batch (the 8 in the example above) so it is not left waiting for
      // more specs.
      fetchBlock.TriggerBatch();
      fetchBlock.Complete();

      await resultsBlock
        .Completion
        .ConfigureAwait(false);

      return results;
    }

    private async Task<IReadOnlyList<T>> ExecuteSingleBatchQuery<T>(
      string            batchQueryFragment,
      TreeScope         scope,
      ItemSpec[]        specs,
      CancellationToken cancellationToken)
    {
      // Aliases are single letters a to z, so one query can carry at most 26 specs.
      if (specs.Length > 26)
      {
        throw new ArgumentOutOfRangeException(nameof(specs), $"Batch size {specs.Length} too large, max size {26} (alphabetic indexing by 0)");
      }

      // An ExpandoObject cast to a dictionary lets variable names be built at run time and still
      // serialize as a plain JSON object.
      IDictionary<string, object> variables = new ExpandoObject();
      var resultKeys = new List<string>();

      // Built once per query and shared by every alias's exclusion variable.
      var excludes = JArray.FromObject(_fieldFilter.Excludes.Select(filter => filter.ToString()));
      var operationVariables = new List<string>();
      var queryProcedures = new List<string>();

      // A byte index is enough because the guard above limits specs to 26.
      for (byte index = 0; index < specs.Length; index++)
      {
        var spec = specs[index];

        // Index 0 gives "a", index 25 gives "z"; the letter is both the alias and the prefix of
        // that spec's variables.
        var letter = ((char)('a' + index)).ToString(CultureInfo.InvariantCulture);
        resultKeys.Add(letter);

        // Each spec gets four variables: P (path), D (database), E (excludes) and S (scope). For
        // the first spec these are aP, aD, aE and aS.
        variables.Add(letter + "P", ItemSpecToApiPath(spec)); // path variable
        operationVariables.Add($"${letter}P: String!");

        variables.Add(letter + "D", _databaseName); // database variable
        operationVariables.Add($"${letter}D: String!");

        variables.Add(letter + "E", excludes);
        operationVariables.Add($"${letter}E: [String]");

        // Each scope value is turned into the GraphQL enum name sent to the server; any other
        // value throws before a request is made.
        var scopeName = scope switch
        {
          TreeScope.SingleItem => "SINGLE_ITEM",
          TreeScope.ItemAndChildren => "ITEM_AND_CHILDREN",
          TreeScope.ItemAndDescendants => "ITEM_AND_DESCENDANTS",
          TreeScope.ChildrenOnly => "ITEM_AND_DESCENDANTS",
          _ => throw new InvalidOperationException("Unmapped enum value")
        };

        variables.Add(letter + "S", scopeName); // scope variable
        operationVariables.Add($"${letter}S: TreeScope!");

        // append fragment
        queryProcedures.Add($"{letter}: " + batchQueryFragment
          .Replace("$path", "$" + letter + "P")
          .Replace("$database", "$" + letter + "D")
          .Replace("$scope", "$" + letter + "S")
          .Replace("$excludedFieldIds", "$" + letter + "E"));
      }

      GraphQLRequest request;
      // The query text depends only on the fragment and the number of specs, since all values
      // travel as variables; repeated calls with equal batch sizes build identical text.
      string query = @"
query(" + string.Join(" ", operationVariables) + @") {
" + string.Join(@"
  ", queryProcedures) + @"
}
";

      // intern the query string
      request = new GraphQLRequest
      {
        Query = string.Intern(query),
        Variables = variables
      };

      // All queries go to the management API path.
      var rawResult = await _apiClient.RunQuery("/sitecore/api/management", request, true, cancellationToken).ConfigureAwait(false);

      // Results are read back alias by alias in the order the letters were assigned, so the
      // returned list lines up with specs.
      var jsonMask = new List<T>(variables.Count);
      foreach (var id in resultKeys)
      {
        jsonMask.Add(_apiClient.DeserializeJsonToObject<T>(((JObject)rawResult.Data).GetValue(id, StringComparison.Ordinal)));
      }

      return jsonMask;
    }

    private async Task<IEnumerable<IItemTreeNode>> GetChildrenMetadataByPathOrId(
      ScItemMetadata    parent,
      CancellationToken cancellationToken)
    {
      // Children already in the cache are returned without a request.
      if (_cache.TryGetChildren(parent.Id, out var cachedResults))
      {
        return cachedResults.Select(MetadataToTreeNode);
      }

      // A parent whose metadata reports no children returns empty without querying.
      if (!parent.HasChildren)
      {
        return Enumerable.Empty<IItemTreeNode>();
      }

      using var scope = _logger.BeginScope($"GraphQL> Fetch children {_databaseName}:{parent.Id}");

      // Fetches the parent with its children by id, then drops the first result, which the code
      // treats as the parent itself. These results are not added to the cache.
      var result = (await GetTreeNodesInternal(new[]
        {
          new ItemSpec(parent.Id)
        },
        TreeScope.ItemAndChildren,
        cancellationToken).ConfigureAwait(false))
        .Skip(1)
        .Select(MetadataToTreeNode)
        .ToList();

      return result;
    }

    /// <summary>
    /// Null metadata, or metadata with a default id, yields null instead of a node; callers of
    /// GetTreeNodes and GetChildren receive these nulls.
    /// </summary>
    private DatabaseItemTreeNode MetadataToTreeNode(ScItemMetadata metadata) =>
      metadata == null || metadata.Id == default
        ? null
        : new DatabaseItemTreeNode(metadata, this);

    /// <summary>
    /// An id is preferred over a path when the spec has one, so a spec that has both is looked up
    /// by id.
    /// </summary>
    private static string ItemSpecToApiPath(ItemSpec spec) =>
      spec.Id == null ? spec.Path.ToPathString() : spec.Id.Value.ToString();

    /// <summary>
    /// Pairs metadata with its owning store, so children are loaded on demand through the same
    /// cache and query logic.
    /// </summary>
    private class DatabaseItemTreeNode : IItemTreeNode
    {
      private readonly SitecoreTreeDataStore _dataStore;
      private readonly ScItemMetadata              _metadata;

      public DatabaseItemTreeNode(ScItemMetadata metadata, SitecoreTreeDataStore dataStore)
      {
        _metadata    = metadata;
        _dataStore = dataStore;
      }

      public IItemMetadata Value => _metadata;

      public Task<IEnumerable<IItemTreeNode>> GetChildren(CancellationToken cancellationToken = default) =>
        _dataStore.GetChildrenMetadataByPathOrId(_metadata, cancellationToken);
    }

    /// <summary>
    /// Matches the `data` field selected by the data fragment, so each serialize result can be
    /// deserialized into it.
    /// </summary>
    private class ItemDataAdapter
    {
      public ScItemData Data { get; set; }
    }

    /// <summary>
    /// Returns a <see cref="System.String" /> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String" /> that represents this instance.
    /// </returns>
    public override string ToString() => $"Sitecore endpoint {_apiClient.Endpoint?.Name} (Host: {_apiClient.Endpoint?.Host}, DB: {_databaseName})";
  }
}
