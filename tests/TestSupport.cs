/*
 * Test helpers shared by the test classes. ListLogger collects formatted log lines so assertions
 * can search them. SampleConfiguration copies the example JSON configuration into a temporary
 * folder and reads it back through the library's own managers. StandIn starts a CM server
 * in-process and, alongside it, builds a separate client service container whose logging goes to a
 * ListLogger. Its helpers send single commands to the server's store, run file syncs, and restart
 * the server on the same address.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    /// <summary>
    /// Records what is logged, so a test can look for the explanation it expects.
    /// </summary>
    internal sealed class ListLogger : ILogger, ILoggerProvider
    {
        /// <summary>
        /// Every category gets this same instance, so all log output lands in one Entries list.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;

        /// <summary>
        /// Nothing is released, so Entries stays readable after the service provider that owns the
        /// logger is disposed.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Each entry holds the level and the message text as formatted at log time.
        /// </summary>
        public List<(LogLevel Level, string Message)> Entries { get; } = new List<(LogLevel, string)>();

        /// <summary>
        /// Scopes are not recorded. Callers get null back, which a using statement tolerates.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => null;

        /// <summary>
        /// All levels are accepted here. Any minimum level comes from the logging builder; StandIn,
        /// for example, sets Information.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// The formatter runs at once, so later changes to the state cannot alter the stored text.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Executors and watchers may log from several tasks at the same time. The lock keeps
            // concurrent Add calls from corrupting the list.
            lock (Entries)
            {
                Entries.Add((logLevel, formatter(state, exception)));
            }
        }
    }
}

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    using System.IO;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging.Abstractions;
    using Sitecore.ZalneVio.Configuration;
    using Sitecore.ZalneVio.Configuration.Models;
    using Sitecore.ZalneVio.Serialization.Client.Configuration;
    using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
    using Sitecore.ZalneVio.Serialization.Client.Services;

    /// <summary>
    /// A copy of the sample configuration in example/ in a temporary folder, read as the library
    /// reads it.
    /// </summary>
    internal sealed class SampleConfiguration : IDisposable
    {
        /// <summary>
        /// Each instance gets its own temporary folder prefixed "scs-", so tests do not see each
        /// other's files.
        /// </summary>
        public SampleConfiguration()
        {
            Folder = Directory.CreateTempSubdirectory("scs-").FullName;
            var source = AppContext.BaseDirectory;
            // Walks up from the test output folder until a directory contains
            // example/sitecore.json. If none is found, GetDirectoryName eventually returns null
            // and Path.Combine throws ArgumentNullException.
            while (!File.Exists(Path.Combine(source, "example", "sitecore.json")))
            {
                source = Path.GetDirectoryName(source);
            }

            source = Path.Combine(source, "example");
            // Only *.json files are copied, keeping their relative layout. Serialized item files
            // appear only once a test pulls or writes them.
            foreach (var file in Directory.GetFiles(source, "*.json", SearchOption.AllDirectories))
            {
                var target = Path.Combine(Folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public string Folder { get; }

        public string RootFile => Path.Combine(Folder, "sitecore.json");

        /// <summary>
        /// Builds a fresh manager per call, with logging discarded.
        /// </summary>
        public static FilesystemSerializationModuleConfigurationManager CreateManager() =>
            new FilesystemSerializationModuleConfigurationManager(NullLoggerFactory.Instance, new ModuleConfigurationHandler(new ConfigurationResolverFactory()));

        /// <summary>
        /// Reads sitecore.json from disk on every call, so edits made to the copy since the last
        /// call are picked up.
        /// </summary>
        public async Task<RootConfiguration> ReadRoot()
        {
            using var stream = File.OpenRead(RootFile);
            return await new RootConfigurationManager().ReadRootConfiguration(stream, RootFile, null);
        }

        /// <summary>
        /// Include and exclude go to the manager unchanged. ValidationTests narrows the set to one
        /// module this way.
        /// </summary>
        public async Task<SerializationModuleConfigurationCollection> ReadModules(string[] include = null, string[] exclude = null)
        {
            return await CreateManager().ReadSerializationConfiguration(await ReadRoot(), new FilesystemModuleGlobResolver(), include, exclude);
        }

        public void Dispose()
        {
            // Removes the whole copy, including any files that syncs and watchers wrote.
            Directory.Delete(Folder, true);
        }
    }
}

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using CmServer;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Sitecore.ZalneVio.Configuration.Models;
    using Sitecore.ZalneVio.Serialization.Client.Configuration;
    using Xunit;

    /// <summary>
    /// The CM server stand-in, started in this process on 127.0.0.1 with the shipped seed, and a
    /// client wired as AddSerialization wires it.
    /// </summary>
    internal sealed class StandIn : IAsyncDisposable
    {
        /// <summary>
        /// Set only by Start and Restart. Store and Restart need it, so an instance must come from
        /// Start.
        /// </summary>
        private WebApplication _app;

        public StandIn()
        {
            // Log is initialized before this body runs, so the provider added here is not null.
            // This container holds the client only; the server has its own services inside _app.
            Services = new ServiceCollection().AddLogging(builder => builder.AddProvider(Log).SetMinimumLevel(LogLevel.Information)).AddSerialization().BuildServiceProvider();
        }

        public ListLogger Log { get; } = new ListLogger();

        public ServiceProvider Services { get; }

        /// <summary>
        /// Resolved on each access, so after Restart it returns the new server's store.
        /// </summary>
        public ContentStore Store => _app.Services.GetRequiredService<ContentStore>();

        public EnvironmentConfiguration Endpoint { get; private set; }

        public ITreeSyncOperationFactory Factory => Services.GetRequiredService<ITreeSyncOperationFactory>();

        /// <summary>
        /// A new executor on each access, sharing the client's logger factory.
        /// </summary>
        public TreeSyncOperationExecutor Executor => new TreeSyncOperationExecutor(Services.GetRequiredService<ILoggerFactory>());

        public static async Task<StandIn> Start()
        {
            // The seed file is read from the test output folder, and the address the host reports
            // becomes the endpoint's Host.
            var (app, address) = await CmServerHost.StartAsync(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            return new StandIn { _app = app, Endpoint = new EnvironmentConfiguration { Name = "standin", Host = address } };
        }

        /// <summary>
        /// Stops the server and starts a fresh one, from the seed, on the same address.
        /// </summary>
        public async Task Restart()
        {
            // The old server is disposed first so its address can be reused. Endpoint stays
            // unchanged, so clients holding it keep pointing at the new server.
            await _app.DisposeAsync();
            (_app, _) = await CmServerHost.StartAsync(Path.Combine(AppContext.BaseDirectory, "seed.json"), Endpoint.Host.ToString());
        }

        /// <summary>
        /// Runs one command on the server as the client would send it, and expects it to succeed.
        /// </summary>
        public void Change(string command, int item, string data, int parent = 0, string database = "master")
        {
            // Sends a batch of one command using the keys the server reads. With the default
            // parent 0, parentID is Id(0), i.e. 10000000-0000-0000-0000-000000000000. Single
            // throws unless exactly one result comes back.
            var result = Store.Execute(new[]
            {
                new Dictionary<string, object> { ["command"] = command, ["itemID"] = Id(item).ToString(), ["parentID"] = Id(parent).ToString(), ["database"] = database, ["data"] = data },
            }).Single();
            Assert.True(result.Success, result.Messages.First().Message);
        }

        /// <summary>
        /// Pads the number to 12 digits for the last group: Id(77) gives
        /// 10000000-0000-0000-0000-000000000077. A negative number adds a minus sign, which
        /// Guid.Parse rejects.
        /// </summary>
        public static Guid Id(int item) => Guid.Parse($"10000000-0000-0000-0000-{item:D12}");

        /// <summary>
        /// Runs every files operation the factory returns for the modules and adds up
        /// CommandsExecuted. The arguments after the operation are whatIf, validate and force, in
        /// that order.
        /// </summary>
        public async Task<long> Sync(SerializationModuleConfigurationCollection modules, SerializationRootConfiguration root, SyncDirection direction, bool whatIf = false, bool force = false, bool validate = true, bool debug = false)
        {
            long commands = 0;
            foreach (var operation in Factory.CreateBetweenSitecoreAndFiles(Endpoint, modules, root, direction, debug))
            {
                commands += (await Executor.ExecuteTreeSyncOperation(operation, whatIf, validate, force, direction, CancellationToken.None)).CommandsExecuted;
            }

            return commands;
        }

        public async ValueTask DisposeAsync()
        {
            // The client container is disposed before the server.
            await Services.DisposeAsync();
            await _app.DisposeAsync();
        }
    }
}
