// Stand-in for the old GraphQL client package that the client code was written against and that no
// registry here serves. Only the members the client calls exist; requests and replies are real
// HTTP and real JSON (Newtonsoft.Json).
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Http;
using GraphQL.Common.Request;
using GraphQL.Common.Response;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GraphQL.Common.Request
{
    public class GraphQLRequest
    {
        public string Query { get; set; }

        public object Variables { get; set; }
    }
}

namespace GraphQL.Common.Response
{
    public class GraphQLError
    {
        public string Message { get; set; }
    }

    public class GraphQLResponse
    {
        public object Data { get; set; }

        public GraphQLError[] Errors { get; set; }
    }
}

namespace GraphQL.Common.Exceptions
{
    public class GraphQLException : Exception
    {
        public GraphQLException(GraphQLError error) : base(error?.Message)
        {
            Error = error;
        }

        public GraphQLError Error { get; }
    }
}

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClientOptions
    {
        public Uri EndPoint { get; set; }

        public JsonSerializerSettings JsonSerializerSettings { get; set; } = new JsonSerializerSettings();
    }

    public class GraphQLHttpException : Exception
    {
        public GraphQLHttpException(HttpResponseMessage httpResponseMessage)
            : base($"Unexpected HTTP status {(int)httpResponseMessage.StatusCode} {httpResponseMessage.ReasonPhrase}")
        {
            HttpResponseMessage = httpResponseMessage;
        }

        public HttpResponseMessage HttpResponseMessage { get; }
    }

    public class GraphQLHttpClient
    {
        private readonly HttpClient _httpClient;
        private readonly GraphQLHttpClientOptions _options;

        public GraphQLHttpClient(HttpClient httpClient, GraphQLHttpClientOptions options)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public Uri EndPoint => _options.EndPoint;

        /// <summary>
        /// POSTs {query, variables} as JSON and reads "data" and "errors" from the reply; a
        /// non-success status throws GraphQLHttpException carrying the response.
        /// </summary>
        public async Task<GraphQLResponse> SendQueryAsync(GraphQLRequest request, CancellationToken cancellationToken = default)
        {
            var serializer = JsonSerializer.Create(_options.JsonSerializerSettings);
            var body = new JObject
            {
                ["query"] = request.Query,
                ["variables"] = request.Variables == null ? JValue.CreateNull() : JToken.FromObject(request.Variables, serializer),
            };

            using var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(EndPoint, content, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new GraphQLHttpException(response);
            }

            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var reply = JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            return new GraphQLResponse
            {
                Data = reply["data"] is JObject data ? data : null,
                Errors = (reply["errors"] as JArray)?.ToObject<GraphQLError[]>(),
            };
        }
    }
}

namespace GraphQL.Client
{
    public static class HttpClientExtensions
    {
        public static GraphQLHttpClient AsGraphQLClient(this HttpClient httpClient, GraphQLHttpClientOptions options)
        {
            return new GraphQLHttpClient(httpClient, options);
        }
    }
}

