/*
 * End-to-end tests that run the serialization client against in-process CM servers built by
 * StandIn and check what ends up in their content stores or in the sample's files. The sync test
 * edits two servers differently and pulls one into the other, then syncs the master database into
 * web on the same server. The publish test walks publish targets, moved items and a publish cut
 * short by a restart. The watch tests start a watcher after an initial pull and drive it with
 * server commands and local file edits, bounded by a 60-second cancellation.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Sc;
using Sitecore.ZalneVio.Serialization.Client.Filtering;
using Sitecore.ZalneVio.Serialization.Client.Publishing;
using Sitecore.ZalneVio.Serialization.Client.Watch;
using Sitecore.ZalneVio.Serialization.Models;
using Xunit;

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    /// <summary>
    /// Each test starts its own servers and disposes them with await using, so no state is shared
    /// between tests.
    /// </summary>
    public class ServerTests
    {
        /// <summary>
        /// Orders the serialized subtree by Id and renders it as one JSON string, so two stores
        /// that hold the same items compare equal whatever order they list them in. A failing
        /// Assert.Equal then shows the differing text. When no filter is given, filter?.Excludes
        /// passes null.
        /// </summary>
        private static string Dump(StandIn server, string path, string database = "master", IEnumerableFieldFilter filter = null) =>
            new JArray(server.Store.Serialize(path, database, "ITEM_AND_DESCENDANTS", filter?.Excludes).OrderBy(item => item.Id).Select(item => CmServer.ItemView.ToJson(item))).ToString();

        [Fact]
        public async Task SyncBetweenServers_MakesTheDestinationMatchTheSource()
        {
            using var sample = new SampleConfiguration();
            await using var source = await StandIn.Start();
            await using var destination = await StandIn.Start();
            var modules = await sample.ReadModules();
            var root = (await sample.ReadRoot()).Serialization;
            // The two servers are made to differ before the sync: the source gets a field update,
            // a rename and a recycled item, while the destination loses item 3. The pull must both
            // overwrite changes and bring item 3 back.
            source.Change("update_item", 4, "[{\"command\":\"update_field\",\"data\":{\"fieldId\":\"00000000-0000-0000-0001-000000000001\",\"value\":\"New title\",\"language\":\"en\",\"version\":\"1\"}}]");
            source.Change("rename", 13, "\"Palette\"");
            source.Change("move_to_recycle_bin", 15, "{}");
            destination.Change("move_to_recycle_bin", 3, "{}");

            // The arguments after the operation are whatIf, validate and force, in that order, as
            // Sync passes them. All three are false here, so every operation writes to the
            // destination.
            foreach (var operation in source.Factory.CreateBetweenSitecoreInstances(source.Endpoint, destination.Endpoint, modules, root))
            {
                await source.Executor.ExecuteTreeSyncOperation(operation, false, false, false, SyncDirection.pull, CancellationToken.None);
            }

            Assert.Equal(Dump(source, "/sitecore/system/Settings/Feature"), Dump(destination, "/sitecore/system/Settings/Feature"));
            Assert.Contains("New title", Dump(destination, "/sitecore/content/Home/About"));
            // Ordinal ordering makes the comparison independent of the store's traversal order.
            // Exactly these four paths must exist, so the recycled items must be gone and item 3's
            // subtree must be back.
            Assert.Equal(new[] { "/sitecore/content/Home", "/sitecore/content/Home/About", "/sitecore/content/Home/Products", "/sitecore/content/Home/Products/Widget" },
                destination.Store.Serialize("/sitecore/content/Home", "master", "ITEM_AND_DESCENDANTS", null).Select(item => item.Path.ToPathString()).OrderBy(path => path, StringComparer.Ordinal));

            var spec = new TreeSpec { Path = ItemPath.FromPathString("/sitecore/content/Home") };
            var filter = new ConfigurationFieldFilter(modules, new SerializationRootConfiguration());
            // Source and destination are the same endpoint, so this operation copies the master
            // database into web under the Home spec. The filter built from the modules and a
            // default root configuration decides which fields take part.
            var databases = source.Factory.CreateBetweenSitecoreInstances(source.Endpoint, source.Endpoint, spec, "master", "web", filter);
            Assert.Equal("master-web", databases.Name);
            await source.Executor.ExecuteTreeSyncOperation(databases, false, false, false, SyncDirection.pull, CancellationToken.None);
            // Both dumps use the same filter. Fields the filter excludes therefore cannot make
            // master and web differ.
            Assert.Equal(Dump(source, "/sitecore/content/Home", filter: filter), Dump(source, "/sitecore/content/Home", "web", filter));
        }

        [Fact]
        public async Task Publish_CopiesToEachTargetAndAddsUpTheCounts()
        {
            await using var server = await StandIn.Start();
            var publisher = server.Services.GetRequiredService<IContentPublisher>();

            // The server reports exactly two targets, in this order.
            Assert.Equal(new[] { "Internet", "Preview" }, await publisher.GetListOfTargetsAsync(server.Endpoint));
            // With no target named, one publish of Home in en is expected to report 7.
            Assert.Equal(7, await publisher.PublishContent(server.Endpoint, new[] { "en" }, "/sitecore/content/Home"));
            var published = server.Store.Serialize("/sitecore/content/Home", "web", "SINGLE_ITEM", null).Single();
            Assert.Equal(new[] { "en", "en" }, published.Versions.Select(version => version.Language));
            // The data is a JSON string holding Id(4), so item 6 moves under item 4. The next
            // assertion expects it to land under About.
            server.Change("move_to_destination", 6, "\"" + StandIn.Id(4) + "\"");
            await publisher.PublishContent(server.Endpoint, new[] { "en" }, "/sitecore/content/Home");
            // Skip(1) drops About itself. After the republish, the moved Widget and its child Spec
            // must sit under About in web.
            Assert.Equal(new[] { "/sitecore/content/Home/About/Widget", "/sitecore/content/Home/About/Widget/Spec" }, server.Store.Serialize("/sitecore/content/Home/About", "web", "ITEM_AND_DESCENDANTS", null).Skip(1).Select(item => item.Path.ToPathString()));
            // With both targets named, the returned count is the targets' counts added together
            // (14 here). The empty language array leaves Home in preview with three versions, one
            // more than the two en versions published to web.
            Assert.Equal(14, await publisher.PublishContent(server.Endpoint, Array.Empty<string>(), "/sitecore/content/Home", new[] { "Internet", "Preview" }));
            Assert.Equal(3, server.Store.Serialize("/sitecore/content/Home", "preview", "SINGLE_ITEM", null).Single().Versions.Count());

            await Assert.ThrowsAsync<PublishFailedException>(() => publisher.PublishContent(server.Endpoint, new[] { "en" }, "/sitecore/content/Home", target: "Nowhere"));
            // The history count is taken before the publish starts. The loop below polls up to 50
            // times at 10 ms until a new entry appears, so the restart lands while the publish is
            // under way.
            var changes = server.Store.GetHistory(0).Entries.Count;
            var restartedDuringPublish = publisher.PublishContent(server.Endpoint, new[] { "en" }, "/sitecore/content/Home");
            for (var wait = 0; wait < 50 && server.Store.GetHistory(0).Entries.Count == changes; wait++)
            {
                await Task.Delay(10);
            }

            await server.Restart();
            // The fresh server from the seed has no record of the publish, so awaiting the
            // unfinished call must fail with this message.
            Assert.Contains("Publish identifier was not found", (await Assert.ThrowsAsync<PublishFailedException>(() => restartedDuringPublish)).Message);
        }

        /// <summary>
        /// Pulls the server into the sample files first, so the watched files start equal to the
        /// server. It then builds the single files operation the configuration yields; Single
        /// throws if there is not exactly one. The operation must be initialized before the watcher
        /// uses it. The 1000 ms poll interval is accepted, while 999 is rejected. The returned task
        /// is the running watch, which ends on cancellation or fault. The 500 ms delay gives it
        /// time to start before the test makes changes.
        /// </summary>
        private static async Task<Task> StartWatch(StandIn server, SampleConfiguration sample, bool allowFilesystemChanges, CancellationTokenSource cancellation)
        {
            var modules = await sample.ReadModules();
            var root = (await sample.ReadRoot()).Serialization;
            await server.Sync(modules, root, SyncDirection.pull);
            var operation = server.Factory.CreateBetweenSitecoreAndFiles(server.Endpoint, modules, root, SyncDirection.pull, false).Single();
            await operation.Initialize();
            // The container registers a factory for API clients. Each client it creates needs its
            // Endpoint set before use.
            var apiClient = server.Services.GetRequiredService<Func<ISitecoreApiClient>>()();
            apiClient.Endpoint = server.Endpoint;
            var loggerFactory = server.Services.GetRequiredService<ILoggerFactory>();
            var sitecoreWatcher = new SitecoreWatcher(1000, apiClient, loggerFactory.CreateLogger<SitecoreWatcher>(), cancellation);
            var watcher = new TreeSyncOperationWatcher("master", operation, sitecoreWatcher, loggerFactory, server.Services.GetRequiredService<ISerializationFormatter>());
            var watching = watcher.StartWatching(allowFilesystemChanges, cancellation);
            await Task.Delay(500);
            return watching;
        }

        /// <summary>
        /// Polls at most 100 times, 100 ms apart (about 10 seconds), and returns quietly on
        /// timeout. The assertions that follow then report what did not happen.
        /// </summary>
        private static async Task WaitFor(Func<bool> condition)
        {
            for (var wait = 0; wait < 100 && !condition(); wait++)
            {
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Sends the same update_field command on item 4 as the sync test, with the given text as
        /// the value.
        /// </summary>
        private static void ChangeTitle(StandIn server, string title) =>
            server.Change("update_item", 4, "[{\"command\":\"update_field\",\"data\":{\"fieldId\":\"00000000-0000-0000-0001-000000000001\",\"value\":\"" + title + "\",\"language\":\"en\",\"version\":\"1\"}}]");

        [Fact]
        public async Task Watch_PullsServerChangesUntilAWatchedFileIsEdited()
        {
            // Assert.Throws requires exactly this exception type. An interval of 999 must
            // therefore raise ArgumentOutOfRangeException even though every other argument is
            // null.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SitecoreWatcher(999, null, null, null));
            using var sample = new SampleConfiguration();
            await using var server = await StandIn.Start();
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var watching = await StartWatch(server, sample, false, cancellation);

            ChangeTitle(server, "Watched title");
            // Creates item 77 under item 3. The id in the data matches the itemID that Change
            // sends, Id(77).
            server.Change("add_from_template", 77, "{\"id\":\"" + StandIn.Id(77) + "\",\"templateId\":\"20000000-0000-0000-0000-000000000003\",\"name\":\"Added\"}", parent: 3);
            server.Change("rename", 6, "\"Gadget\"");
            var home = Path.Combine(sample.Folder, "modules/serialization/home/Home");
            // Waits until all three server changes have reached disk: the new item, the renamed
            // item and the changed field.
            await WaitFor(() => File.Exists(Path.Combine(home, "Added.yml")) && File.Exists(Path.Combine(home, "Products/Gadget.yml")) && File.ReadAllText(Path.Combine(home, "About.yml")).Contains("Watched title"));

            Assert.Contains("Watched title", File.ReadAllText(Path.Combine(home, "About.yml")));
            Assert.True(File.Exists(Path.Combine(home, "Added.yml")));
            // The rename must also remove the file under the old name, not just add a new one.
            Assert.False(File.Exists(Path.Combine(home, "Products/Widget.yml")));
            // Nothing local has changed yet, so the watch must still be running.
            Assert.False(watching.IsCompleted);

            // Moved out of the Products rule's reach, Gadget's child Spec is now included and comes too.
            server.Change("move_to_destination", 6, "\"" + StandIn.Id(4) + "\"");
            await WaitFor(() => File.Exists(Path.Combine(home, "About/Gadget/Spec.yml")));
            Assert.True(File.Exists(Path.Combine(home, "About/Gadget/Spec.yml")));
            Assert.False(File.Exists(Path.Combine(home, "Products/Gadget.yml")));

            // The watcher pauses file watching while it writes pulled items; a poll later it is idle.
            await Task.Delay(2000);
            // With local changes not allowed, appending a newline to a watched file makes the
            // watch task fault. The FileChangedException message names that file.
            File.AppendAllText(Path.Combine(home, "About.yml"), "\n");
            Assert.Contains("About.yml", (await Assert.ThrowsAsync<FileChangedException>(() => watching)).Message);
        }

        [Fact]
        public async Task Watch_WithLocalChangesAllowed_IgnoresALocalEditAndKeepsPulling()
        {
            using var sample = new SampleConfiguration();
            await using var server = await StandIn.Start();
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var watching = await StartWatch(server, sample, true, cancellation);
            var about = Path.Combine(sample.Folder, "modules/serialization/home/Home/About.yml");

            ChangeTitle(server, "First title");
            await WaitFor(() => File.ReadAllText(about).Contains("First title"));
            // This local edit to a watched file must be tolerated, because allowFilesystemChanges
            // is true.
            File.AppendAllText(about, "\n");
            var red = Path.Combine(sample.Folder, "serialization/Foundation.Settings/settings/colors/Red.yml");
            File.WriteAllText(red, File.ReadAllText(red).Replace("#ff0000", "#ee0000"));
            // The edit to Red.yml lies in another module. The assertion at the end expects it to
            // survive the later pulls.
            File.SetLastWriteTimeUtc(red, DateTime.UtcNow.AddMinutes(1));
            await Task.Delay(500);
            ChangeTitle(server, "Second title");
            await WaitFor(() => File.ReadAllText(about).Contains("Second title"));
            // A new item is pulled on its own: the local edit in the other subtree stays.
            server.Change("add_from_template", 77, "{\"id\":\"" + StandIn.Id(77) + "\",\"templateId\":\"20000000-0000-0000-0000-000000000003\",\"name\":\"Added\"}", parent: 3);
            await WaitFor(() => File.Exists(Path.Combine(Path.GetDirectoryName(about), "Added.yml")));

            Assert.Contains("Second title", File.ReadAllText(about));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(about), "Added.yml")));
            Assert.Contains("#ee0000", File.ReadAllText(red));
            Assert.False(watching.IsCompleted);
            cancellation.Cancel();
            // Cancelling ends the watch. Task.WhenAny waits for the task to finish without
            // rethrowing its cancellation or fault.
            await Task.WhenAny(watching);
        }
    }
}
