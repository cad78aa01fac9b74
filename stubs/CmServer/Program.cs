// Plain stand-in for the CM server's management API: POST /sitecore/api/management answers the
// client's GraphQL from an in-memory ContentStore loaded from a seed file. No sign-in: every request
// is accepted. Start: dotnet run --project stubs/CmServer -- seed.json --urls http://127.0.0.1:5080
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GraphQL;
using GraphQL.NewtonsoftJson;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CmServer
{
    public static class CmServerHost
    {
        public static async Task Main(string[] args)
        {
            var seed = args.FirstOrDefault(arg => arg.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
            await Build(seed ?? Path.Combine(AppContext.BaseDirectory, "seed.json"), args.Where(arg => arg != seed).ToArray()).RunAsync();
        }

        /// <summary>
        /// Starts a server in this process on the URL given (port 0 picks a free one) and answers
        /// the server with the address it listens on.
        /// </summary>
        public static async Task<(WebApplication App, Uri Address)> StartAsync(string seedFile, string url = "http://127.0.0.1:0")
        {
            var app = Build(seedFile, new[] { "--urls", url });
            await app.StartAsync();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return (app, new Uri(address));
        }

        public static WebApplication Build(string seedFile, string[] args)
        {
            var store = ContentStore.Load(seedFile);
            var builder = WebApplication.CreateSlimBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            var schema = new ManagementSchema(store);
            var serializer = new GraphQLSerializer();
            var executer = new DocumentExecuter();

            app.MapPost("/sitecore/api/management", async context =>
            {
                using var reader = new StreamReader(context.Request.Body);
                var request = serializer.Deserialize<GraphQL.Transport.GraphQLRequest>(await reader.ReadToEndAsync());
                var result = await executer.ExecuteAsync(options =>
                {
                    options.Schema = schema;
                    options.Query = request.Query;
                    options.Variables = request.Variables;
                    options.OperationName = request.OperationName;
                    options.ThrowOnUnhandledException = false;
                });
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(serializer.Serialize(result));
            });
            return app;
        }
    }
}
