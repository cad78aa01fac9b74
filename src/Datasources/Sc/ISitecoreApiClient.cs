/*
 * Declares a GraphQL client with a settable endpoint and Json.NET helpers; one RunQuery maps a
 * selected token of the response data to a class, the other returns the raw response and takes a
 * flag, on by default, named for asserting no errors.
 */
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Common.Request;
using GraphQL.Common.Response;
using Newtonsoft.Json.Linq;
using Sitecore.ZalneVio.Configuration.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc
{
    public interface ISitecoreApiClient
    {
        EnvironmentConfiguration Endpoint { get; set; }

        T DeserializeJsonToObject<T>(JToken json);

        string SerializeJson(object obj);

        Task<T> RunQuery<T>(string servicePath, GraphQLRequest request, string responseDataTokenToSelect, CancellationToken cancellationToken = default)
            where T : class;

        Task<GraphQLResponse> RunQuery(string servicePath, GraphQLRequest request, bool assertNoErrors = true, CancellationToken cancellationToken = default);
    }
}
