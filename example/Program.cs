// The library's example: pulls the sample configuration's items from a CM server into files, or
// pushes the files to it.  Usage: dotnet run --project example -- pull|push http://127.0.0.1:5080
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client;
using Sitecore.ZalneVio.Serialization.Client.Configuration;

// With no arguments the example pulls from the local server, using sitecore.json in the working
// folder.
var direction = Enum.Parse<SyncDirection>(args.Length > 0 ? args[0] : "pull");
var endpoint = new EnvironmentConfiguration { Name = "example", Host = new Uri(args.Length > 1 ? args[1] : "http://127.0.0.1:5080") };
// A full path, so the root's PhysicalPath and any error message name the real file.
var rootFile = Path.GetFullPath(args.Length > 2 ? args[2] : "sitecore.json");

using var services = new ServiceCollection()
    .AddLogging(builder => builder.AddSimpleConsole(options => options.SingleLine = true).AddFilter("System.Net.Http", LogLevel.Warning))
    .AddSerialization()
    .BuildServiceProvider();

RootConfiguration root;
using (var stream = File.OpenRead(rootFile))
{
    // Null settings make the manager deserialize with default JSON settings.
    root = await new RootConfigurationManager().ReadRootConfiguration(stream, rootFile, null);
}

var modules = await services.GetRequiredService<ISerializationModuleConfigurationManager>()
    .ReadSerializationConfiguration(root, new FilesystemModuleGlobResolver());
var executor = new TreeSyncOperationExecutor(services.GetRequiredService<ILoggerFactory>());
foreach (var operation in services.GetRequiredService<ITreeSyncOperationFactory>().CreateBetweenSitecoreAndFiles(endpoint, modules, root.Serialization, direction, false))
{
    // Operations run one after another; each prints its own counts, and the third result is
    // ignored.
    var (nodes, commands, _) = await executor.ExecuteTreeSyncOperation(operation, false, true, false, direction, CancellationToken.None);
    Console.WriteLine($"{direction} {operation.Name}: {commands} changes in {nodes} items.");
}
