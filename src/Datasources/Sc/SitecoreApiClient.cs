/*
 * Sends GraphQL queries to the configured Sitecore endpoint and turns the JSON replies into model
 * objects. Callers must set Endpoint first. RunQuery then creates a named HttpClient, hands it to
 * the endpoint's authenticated request helper, and sends the query through a GraphQL client built
 * on it. The typed overload runs the untyped one with error checking on, then picks one token from
 * the response data and converts it. One static settings object drives the GraphQL client, the
 * internal serializer and the logged JSON, so all three use the same naming and converters.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Http;
using GraphQL.Common.Exceptions;
using GraphQL.Common.Request;
using GraphQL.Common.Response;
using GraphQL.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Logging;
using Sitecore.ZalneVio.Serialization.Models;
using Sitecore.ZalneVio.Serialization.Models.Roles;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc
{
    public class SitecoreApiClient : ISitecoreApiClient
    {
        /// <summary>
        /// Built once from the shared settings, so every token conversion uses the same converters
        /// as the GraphQL client.
        /// </summary>
        private readonly JsonSerializer _internalSerializer;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;
        /// <summary>
        /// Static, so request numbers rise across all client instances. It only advances when trace
        /// logging is on, and it goes through Interlocked so parallel queries get distinct numbers.
        /// </summary>
        private static long _requestCount = 0;
        /// <summary>
        /// Property names are camel-cased and no type names are written or read. The interface
        /// converters let JSON be read into the concrete Sc classes and SerializedRoleData behind
        /// the model interfaces. Enums are written as snake-case strings, and integer values are
        /// still accepted when reading.
        /// </summary>
        private static readonly JsonSerializerSettings _serializerSettings =
            new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                TypeNameHandling = TypeNameHandling.None,
                Converters =
                {
                    new JsonInterfaceConverter<IItemVersion, Datasources.Sc.Query.ScItemVersion>(),
                    new JsonInterfaceConverter<IItemLanguage, Datasources.Sc.Query.ScItemLanguage>(),
                    new JsonInterfaceConverter<IItemFieldValue, Datasources.Sc.Query.ScItemFieldValue>(),
                    new JsonInterfaceConverter<IRoleData, SerializedRoleData>(),
                    new StringEnumConverter(new SnakeCaseNamingStrategy (), true),
                    new JsonItemPathConverter (),
                }
            };

        public SitecoreApiClient(IHttpClientFactory httpClientFactory, ILogger<SitecoreApiClient> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            _internalSerializer = JsonSerializer.Create(_serializerSettings);
        }

        /// <summary>
        /// Must be set before any query, because RunQuery throws InvalidOperationException while it
        /// is null.
        /// </summary>
        public EnvironmentConfiguration Endpoint { get; set; }

        public T DeserializeJsonToObject<T>(JToken json)
        {
            // A null token gives default(T): null for reference types, and zero or the empty value
            // for value types.
            if (json == null) return default(T);
            return json.ToObject<T>(_internalSerializer);
        }

        public string SerializeJson(object obj)
        {
            // Compact output with no indentation, using the shared settings.
            return SerializeJsonInternal(obj, Formatting.None);
        }

        public async Task<T> RunQuery<T>(string servicePath, GraphQLRequest request, string responseDataTokenToSelect, CancellationToken cancellationToken = default(CancellationToken))
            where T : class
        {
            // Errors reported by the server are thrown here, before any conversion happens.
            var response = await RunQuery (servicePath,request,true, cancellationToken).ConfigureAwait(false);

            try
            {
                // SelectToken takes a path into the data object; for example, "a.b" picks property
                // b of object a. If the data is not a JToken or the path matches nothing, the
                // result is null rather than an error.
                T result = (response.Data as JToken)?.SelectToken(responseDataTokenToSelect)?.ToObject<T>(_internalSerializer);
                return result;
            }
            catch (Exception ex)
            {
                // Diagnostics are written only at trace level, and the original exception is
                // rethrown unchanged either way.
                if (_logger.IsEnabled(LogLevel.Trace))
                {
                    _logger.LogTrace(SerializationEventIds.SitecoreApiQuery, $"Error occurred parsing GraphQL response to {typeof(T)}: {ex.Message} (will be rethrown)");
                    _logger.LogTrace(SerializationEventIds.SitecoreApiQuery, "Query: " + request.Query);
                    _logger.LogTrace(SerializationEventIds.SitecoreApiQuery, $"Query variables: {SerializeJsonInternal(request.Variables, Formatting.Indented)}");
                    _logger.LogTrace(SerializationEventIds.SitecoreApiQuery, "Query response: " + SerializeJsonInternal(response, Formatting.Indented));
                }

                throw;
            }
        }
       


        /// <summary>
        /// Returns the raw response. With assertNoErrors false, GraphQL errors are left in it for
        /// the caller to inspect.
        /// </summary>
        public async Task<GraphQLResponse> RunQuery(string servicePath, GraphQLRequest request, bool assertNoErrors = true, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (Endpoint == null)
                throw new InvalidOperationException("GraphQL endpoint was not set.");
            
            Stopwatch sw = null;
            long requestId = 0L;
            // Timing and request numbering are only set up when trace is on. Otherwise requestId
            // stays 0 and sw stays null, and the later elapsed-time log sits under the same check.
            if (_logger.IsEnabled(LogLevel.Trace))
            {
                sw = Stopwatch.StartNew();
                requestId = Interlocked.Increment(ref _requestCount);
                _logger.LogTrace(SerializationEventIds.SitecoreApiQuery, $"Sending GraphQL request {requestId}");
            }

            // Filled in by the callback below, because the callback's own return value goes back
            // to MakeAuthenticatedRequest.
            GraphQLResponse response = null;
            await Endpoint.MakeAuthenticatedRequest(_httpClientFactory.CreateClient("Sitecore.Serialization"), async httpClient =>
            {
                // The query URL is servicePath resolved against the endpoint host by Uri's
                // relative rules; a leading slash replaces any path already on the host.
                GraphQLHttpClient graphQLClient = httpClient.AsGraphQLClient(new GraphQLHttpClientOptions()
                {
                    EndPoint = new Uri(Endpoint.Host, servicePath),
                    JsonSerializerSettings = _serializerSettings
                });
                 
                 try
                 {
                     response = await graphQLClient
                         .SendQueryAsync(request, cancellationToken)
                         .ConfigureAwait(false);
                 }
                 catch (GraphQLHttpException glhex)
                 {
                     // A 403 is not raised here: its response message is handed back to
                     // MakeAuthenticatedRequest, and response is left null.
                     if(glhex.HttpResponseMessage.StatusCode == HttpStatusCode.Forbidden)
                     {
                        return glhex.HttpResponseMessage;
                     }
                     // Other HTTP errors are logged with the query and its variables before being
                     // wrapped or rethrown.
                     _logger.LogTrace($"HTTP Error invoking GraphQL endpoint {Endpoint.Host}{servicePath}");
                     _logger.LogTrace(SerializationEventIds.SitecoreApiQuery, $"Query {requestId}: {request.Query}");
                     _logger.LogTrace(SerializationEventIds.SitecoreApiQuery, $"Query {requestId} variables: {SerializeJsonInternal(request.Variables, Formatting.Indented)}");

                     // A 302 redirect or a 404 is reported as the GraphQL service being
                     // unavailable, with the original exception kept as the inner one.
                     if(glhex.HttpResponseMessage.StatusCode == HttpStatusCode.Found || glhex.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                     {
                         throw new CheckGraphQLAvailabilityException("Make sure the GraphQL service is installed and available.", glhex);
                     }
                     throw;
                 }
                 catch (HttpRequestException hrex) when (hrex.InnerException is SocketException soex)
                 {
                     throw new HttpRequestException($"CM host is incorrect: {graphQLClient.EndPoint}.{Environment.NewLine}Please login with the right cm hostname or manually fix the user.json file", soex);
                 }
                 // A successful send returns null to MakeAuthenticatedRequest, and the result
                 // travels through response instead.
                 return null;

            }).ConfigureAwait(false);

            if (_logger.IsEnabled(LogLevel.Trace))
                _logger.LogTrace(SerializationEventIds.SitecoreApiQuery, $"Request {requestId} returned in {sw.ElapsedMilliseconds}ms");

            // Only checked when assertNoErrors is true; a response with a null or empty error list
            // passes straight through.
            if (assertNoErrors && response.Errors != null && response.Errors.Length > 0)
            {
                if (_logger.IsEnabled(LogLevel.Trace))
                {
                    _logger.LogTrace(SerializationEventIds.SitecoreApiQuery, $"GraphQL error occurred while executing query {requestId}: {response.Errors.Length} errors ({response.Errors[0].Message}, ...)");
                    _logger.LogTrace(SerializationEventIds.SitecoreApiQuery, $"Query {requestId}: {request.Query}");
                    _logger.LogTrace(SerializationEventIds.SitecoreApiQuery, $"Query {requestId} variables: {SerializeJsonInternal(request.Variables, Formatting.Indented)}");
                    _logger.LogTrace(SerializationEventIds.SitecoreApiQuery, $"Query {requestId} response: {SerializeJsonInternal(response, Formatting.Indented)}");
                }

                // A single error is thrown on its own. Two or more are wrapped together in an
                // AggregateException, one GraphQLException per error.
                if (response.Errors.Length == 1)
                    throw new GraphQLException(response.Errors[0]);

                throw new AggregateException(response.Errors.Select(error => new GraphQLException(error)));
            }

            return response;
        }

        /// <summary>
        /// The formatting is given to this call alone; the shared settings are not changed.
        /// </summary>
        private static string SerializeJsonInternal(object obj, Formatting formatting)
        {
            // Serves both the compact public output and the indented dumps written to the trace
            // log.
            return JsonConvert.SerializeObject(obj, formatting, _serializerSettings);
        }
    }
}
