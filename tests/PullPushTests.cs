/*
 * Runs pulls and pushes between the sample configuration's files and the server from StandIn
 * through server.Sync, and checks the command counts and the result on each side. Pull tests
 * change items on the server with server.Change and expect the files to follow; push tests change
 * the files, mostly through Edit, and expect the server to follow. A second run in the same
 * direction is expected to find no work, which is how the tests show that both sides now match.
 * Other cases cover what-if and forced runs, allowed push operations, invalid files, a read-only
 * endpoint and a command refused during execution.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Execution;
using Sitecore.ZalneVio.Serialization.Models;
using Xunit;

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    public class PullPushTests
    {
        /// <summary>
        /// Lists every YAML file under the sample folder as a relative path with forward slashes,
        /// in ordinal order; for example "settings/Feature/Sizes.yml" sorts before
        /// "settings/colors/Red.yml" because 'F' precedes 'c'.
        /// </summary>
        private static string[] Files(SampleConfiguration sample) => Directory.GetFiles(sample.Folder, "*.yml", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(sample.Folder, file).Replace('\\', '/')).OrderBy(file => file, StringComparer.Ordinal).ToArray();

        [Fact]
        public async Task Pull_WritesTheIncludedItems_AndAppliesServerChanges()
        {
            using var sample = new SampleConfiguration();
            await using var server = await StandIn.Start();
            var modules = await sample.ReadModules();
            var root = (await sample.ReadRoot()).Serialization;

            // Eight included items give eight commands on the first pull; Project.Site's items
            // land under modules/serialization and Foundation.Settings's under
            // serialization/Foundation.Settings.
            Assert.Equal(8, await server.Sync(modules, root, SyncDirection.pull));
            Assert.Equal(new[]
            {
                "modules/serialization/home/Home.yml",
                "modules/serialization/home/Home/About.yml",
                "modules/serialization/home/Home/Products.yml",
                "modules/serialization/home/Home/Products/Widget.yml",
                "serialization/Foundation.Settings/settings/Feature.yml",
                "serialization/Foundation.Settings/settings/Feature/Colors.yml",
                "serialization/Foundation.Settings/settings/Feature/Sizes.yml",
                "serialization/Foundation.Settings/settings/colors/Red.yml",
            }, Files(sample));
            var home = File.ReadAllText(Path.Combine(sample.Folder, "modules/serialization/home/Home.yml"));
            // The value with a newline and quotes is written as an escaped double-quoted YAML
            // string, while __Revision and __Updated are not written to the file at all.
            Assert.Contains("Value: \"Hello\\nworld: \\\"quoted\\\"\"", home);
            Assert.DoesNotContain("__Revision", home);
            Assert.DoesNotContain("__Updated", home);
            // Running the same pull again finds nothing to change.
            Assert.Equal(0, await server.Sync(modules, root, SyncDirection.pull));

            await Task.Delay(2100);
            // Both field updates name a language and version, so they reach different versions, as
            // the later checks show: the en text lands in About.yml and the da text in Home.yml.
            server.Change("update_item", 4, "[{\"command\":\"update_field\",\"data\":{\"fieldId\":\"00000000-0000-0000-0001-000000000001\",\"value\":\"About them\",\"language\":\"en\",\"version\":\"1\"}}]");
            server.Change("update_item", 3, "[{\"command\":\"update_field\",\"data\":{\"fieldId\":\"00000000-0000-0000-0001-000000000001\",\"value\":\"Velkommen v2\",\"language\":\"da\",\"version\":\"2\"}}]");
            // With the rename, the move and the removal below there are five server changes, and
            // each is expected to cost one command.
            server.Change("rename", 6, "\"Gadget\"");
            server.Change("move_to_destination", 15, "\"" + StandIn.Id(13) + "\"");
            server.Change("move_to_recycle_bin", 14, "{}");
            var before = Files(sample);
            // whatIf reports the same five commands but must leave every file exactly as it was.
            Assert.Equal(5, await server.Sync(modules, root, SyncDirection.pull, whatIf: true));
            Assert.Equal(before, Files(sample));

            // The real run applies them: Widget.yml becomes Gadget.yml, Sizes.yml moves from
            // Feature/ to colors/, and Red.yml is gone.
            Assert.Equal(5, await server.Sync(modules, root, SyncDirection.pull));
            Assert.Equal(0, await server.Sync(modules, root, SyncDirection.pull));
            Assert.Equal(new[]
            {
                "modules/serialization/home/Home.yml",
                "modules/serialization/home/Home/About.yml",
                "modules/serialization/home/Home/Products.yml",
                "modules/serialization/home/Home/Products/Gadget.yml",
                "serialization/Foundation.Settings/settings/Feature.yml",
                "serialization/Foundation.Settings/settings/Feature/Colors.yml",
                "serialization/Foundation.Settings/settings/colors/Sizes.yml",
            }, Files(sample));
            Assert.Contains("Value: About them", File.ReadAllText(Path.Combine(sample.Folder, "modules/serialization/home/Home/About.yml")));
            Assert.Contains("Velkommen v2", File.ReadAllText(Path.Combine(sample.Folder, "modules/serialization/home/Home.yml")));
        }
    
        [Fact]
        public async Task Pull_WithDebugSignatures_FindsNoChangesOnTheSecondRun()
        {
            using var sample = new SampleConfiguration();
            await using var server = await StandIn.Start();
            var modules = await sample.ReadModules();
            var root = (await sample.ReadRoot()).Serialization;

            Assert.Equal(8, await server.Sync(modules, root, SyncDirection.pull, debug: true));
            // With debug signatures on, the second run must still find nothing to do.
            Assert.Equal(0, await server.Sync(modules, root, SyncDirection.pull, debug: true));
        }

        [Fact]
        public async Task Pull_OfAMissingSourceRoot_FailsUnlessForced()
        {
            using var sample = new SampleConfiguration();
            // A module whose only include points at a path that the server does not have.
            File.WriteAllText(Path.Combine(sample.Folder, "modules", "Missing.module.json"), "{ \"namespace\": \"Missing\", \"items\": { \"includes\": [ { \"name\": \"nope\", \"path\": \"/sitecore/content/Nope\" } ] } }");
            await using var server = await StandIn.Start();
            var modules = await sample.ReadModules(new[] { "Missing" });
            var root = (await sample.ReadRoot()).Serialization;

            var error = await Assert.ThrowsAsync<SourceMissingException>(() => server.Sync(modules, root, SyncDirection.pull));
            // The missing path is reported through MissingItemPath; with force the same pull runs
            // and executes no commands.
            Assert.Equal("/sitecore/content/Nope", error.MissingItemPath);
            Assert.Equal(0, await server.Sync(modules, root, SyncDirection.pull, force: true));
        }

        /// <summary>
        /// Counts calls to Edit across all tests in the process; Interlocked keeps each increment
        /// atomic when test classes run in parallel.
        /// </summary>
        private static int _edits;

        /// <summary>
        /// Edits a serialized file, or a copy of it (moveTo, keep). The file's time is set later than
        /// any before, as an edit made by hand would be; the folder index trusts times within 2 s.
        /// </summary>
        private static string Edit(SampleConfiguration sample, string file, string from, string to, string moveTo = null, bool keep = false)
        {
            var path = Path.Combine(sample.Folder, file);
            var text = File.ReadAllText(path);
            // Fails the test if the text to replace is absent, since the replacement would
            // otherwise change nothing unnoticed.
            Assert.Contains(from, text);
            // Without keep, the original is deleted, so a moveTo acts as a move; with keep, the
            // original stays and the edit acts as a copy.
            if (!keep)
            {
                File.Delete(path);
            }

            path = moveTo == null ? path : Path.Combine(sample.Folder, moveTo);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.Replace(from, to));
            // The n-th edit in the process gets now plus n minutes; for example, the third gets
            // now + 3 min, so two quick edits never share a time.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(Interlocked.Increment(ref _edits)));
            return path;
        }

        [Fact]
        public async Task Push_MakesTheServerMatchTheFiles()
        {
            using var sample = new SampleConfiguration();
            await using var server = await StandIn.Start();
            var modules = await sample.ReadModules();
            var root = (await sample.ReadRoot()).Serialization;
            await server.Sync(modules, root, SyncDirection.pull);
            const string home = "modules/serialization/home/Home";

            // Gives About a title with a colon and a newline; the server must later hold the
            // unescaped text.
            Edit(sample, home + "/About.yml", "Value: About us", "Value: \"About: us\\nand you\"");
            // Renames About to Team by changing its path and moving its file.
            Edit(sample, home + "/About.yml", "Path: /sitecore/content/Home/About", "Path: /sitecore/content/Home/Team", home + "/Team.yml");
            var newItem = Guid.NewGuid();
            // Copies Products as a new item with a fresh ID, keeping the original file; the next
            // edit gives the copy its own path, News.
            Edit(sample, home + "/Products.yml", "ID: " + StandIn.Id(5), "ID: " + newItem, home + "/News.yml", keep: true);
            Edit(sample, home + "/News.yml", "Path: /sitecore/content/Home/Products", "Path: /sitecore/content/Home/News");
            // Reparents Sizes and moves its file into the colors folder; the next edit gives it
            // the matching path under Colors.
            Edit(sample, "serialization/Foundation.Settings/settings/Feature/Sizes.yml", "Parent: " + StandIn.Id(12), "Parent: " + StandIn.Id(13), "serialization/Foundation.Settings/settings/colors/Sizes.yml");
            Edit(sample, "serialization/Foundation.Settings/settings/colors/Sizes.yml", "Path: /sitecore/system/Settings/Feature/Sizes", "Path: /sitecore/system/Settings/Feature/Colors/Sizes");
            File.Delete(Path.Combine(sample.Folder, "serialization/Foundation.Settings/settings/colors/Red.yml"));

            // Five commands for the five changes: the title, the rename to Team, the new News
            // item, the move of Sizes and the removal of Red.
            Assert.Equal(5, await server.Sync(modules, root, SyncDirection.push));

            IEnumerable<string> Paths(string path) => server.Store.Serialize(path, "master", "ITEM_AND_DESCENDANTS", null).Select(item => item.Path.ToPathString());
            // Ignored, Ignored/Child and Widget/Spec have no files, yet they remain on the server
            // after the push; the expected order goes level by level.
            Assert.Equal(new[] { "/sitecore/content/Home", "/sitecore/content/Home/Team", "/sitecore/content/Home/Products", "/sitecore/content/Home/Ignored", "/sitecore/content/Home/News", "/sitecore/content/Home/Products/Widget", "/sitecore/content/Home/Ignored/Child", "/sitecore/content/Home/Products/Widget/Spec" }, Paths("/sitecore/content/Home"));
            Assert.Equal(new[] { "/sitecore/system/Settings/Feature", "/sitecore/system/Settings/Feature/Colors", "/sitecore/system/Settings/Feature/Colors/Sizes" }, Paths("/sitecore/system/Settings/Feature"));
            var team = server.Store.Serialize("/sitecore/content/Home/Team", "master", "SINGLE_ITEM", null).Single();
            Assert.Equal("About: us\nand you", team.Versions.Single().Fields.Single(field => field.NameHint == "Title").Value);
            // The revision is not taken from the files, which omit it, so the server's value
            // stays.
            Assert.Equal("rev-4", team.Versions.Single().Fields.Single(field => field.NameHint == "__Revision").Value);
            Assert.Equal(0, await server.Sync(modules, root, SyncDirection.push));

            // An item that now lies outside every synced subtree on the server is not moved into one.
            server.Change("move_to_destination", 15, "\"" + StandIn.Id(11) + "\"");
            Assert.Equal(0, await server.Sync(modules, root, SyncDirection.push));
            Assert.Single(server.Store.Serialize("/sitecore/system/Settings/Sizes", "master", "SINGLE_ITEM", null));
            // The push reports zero commands, so this log entry is the only sign that the moved
            // item was seen.
            Assert.Contains(server.Log.Entries, entry => entry.Message.Contains("was not a path included in any serialized subtree"));
        }

        [Fact]
        public async Task Push_HonoursAllowedPushOperations()
        {
            using var sample = new SampleConfiguration();
            var moduleFile = Path.Combine(sample.Folder, "modules", "Foundation.Settings.module.json");
            // Makes the settings include CreateOnly by inserting the option right after its name
            // in the module json.
            File.WriteAllText(moduleFile, File.ReadAllText(moduleFile).Replace("\"name\": \"settings\",", "\"name\": \"settings\", \"allowedPushOperations\": \"CreateOnly\","));
            await using var server = await StandIn.Start();
            var modules = await sample.ReadModules();
            var root = (await sample.ReadRoot()).Serialization;
            await server.Sync(modules, root, SyncDirection.pull);

            File.Delete(Path.Combine(sample.Folder, "modules/serialization/home/Home/Products/Widget.yml"));
            File.Delete(Path.Combine(sample.Folder, "modules/serialization/home/Home/About.yml"));
            File.Delete(Path.Combine(sample.Folder, "serialization/Foundation.Settings/settings/Feature/Sizes.yml"));
            // Blue is a copy of Red with a new ID, path and colour, so it counts as a create,
            // while Red itself only gets a colour change.
            Edit(sample, "serialization/Foundation.Settings/settings/colors/Red.yml", "ID: " + StandIn.Id(14), "ID: " + Guid.NewGuid(), "serialization/Foundation.Settings/settings/colors/Blue.yml", keep: true);
            Edit(sample, "serialization/Foundation.Settings/settings/colors/Blue.yml", "/Red", "/Blue");
            Edit(sample, "serialization/Foundation.Settings/settings/colors/Blue.yml", "#ff0000", "#ee0000");
            Edit(sample, "serialization/Foundation.Settings/settings/colors/Red.yml", "#ff0000", "#ee0000");

            // Two commands run; the checks below show Blue created, Red's colour and Sizes left
            // untouched, About removed and Widget still present.
            Assert.Equal(2, await server.Sync(modules, root, SyncDirection.push));

            string Value(string path) => server.Store.Serialize(path, "master", "SINGLE_ITEM", null).Single().SharedFields.Single().Value;
            Assert.Equal("#ee0000", Value("/sitecore/system/Settings/Feature/Colors/Blue"));
            Assert.Equal("#ff0000", Value("/sitecore/system/Settings/Feature/Colors/Red"));
            Assert.Single(server.Store.Serialize("/sitecore/system/Settings/Feature/Sizes", "master", "SINGLE_ITEM", null));
            Assert.Single(server.Store.Serialize("/sitecore/content/Home/Products/Widget", "master", "SINGLE_ITEM", null));
            Assert.Empty(server.Store.Serialize("/sitecore/content/Home/About", "master", "SINGLE_ITEM", null));
        }

        [Fact]
        public async Task Push_StopsOnInvalidFilesReadOnlyEndpointsAndRefusedCommands()
        {
            using var sample = new SampleConfiguration();
            await using var server = await StandIn.Start();
            var modules = await sample.ReadModules(new[] { "Project.Site" });
            var root = (await sample.ReadRoot()).Serialization;
            await server.Sync(modules, root, SyncDirection.pull);
            const string home = "modules/serialization/home/Home";
            // Gives About a parent ID that does not exist and moves it to Orphan.yml, which makes
            // the push throw ValidationFailedException.
            var orphan = Edit(sample, home + "/About.yml", "Parent: " + StandIn.Id(3), "Parent: " + Guid.NewGuid(), home + "/Orphan.yml");

            await Assert.ThrowsAsync<ValidationFailedException>(() => server.Sync(modules, root, SyncDirection.push));
            // Replaces the file with text that is not a valid item and sets its time ahead by
            // hand, since Edit is not used here.
            File.WriteAllText(orphan, "---\nID: broken");
            File.SetLastWriteTimeUtc(orphan, DateTime.UtcNow.AddMinutes(1));
            // A file that cannot be read as an item does not throw: the push runs no commands and
            // logs an error naming the file.
            Assert.Equal(0, await server.Sync(modules, root, SyncDirection.push));
            Assert.Contains(server.Log.Entries, entry => entry.Level == Microsoft.Extensions.Logging.LogLevel.Error && entry.Message.Contains("Orphan.yml is not a valid serialized item"));
            File.Delete(orphan);

            // Together with the next edit, this replaces the Template value: a line with the other
            // ID goes in, and the old value, pushed onto an "X:" line, is then removed.
            Edit(sample, home + "/Products.yml", "Template: ", "Template: 20000000-0000-0000-0000-000000000009\nX: ");
            Edit(sample, home + "/Products.yml", "X: 20000000-0000-0000-0000-000000000002\n", string.Empty);
            // With writes disallowed on the endpoint, the pending template change makes the push
            // throw ReadOnlyException.
            server.Endpoint.AllowWrite = false;
            await Assert.ThrowsAsync<ReadOnlyException>(() => server.Sync(modules, root, SyncDirection.push));

            server.Endpoint.AllowWrite = true;
            // Builds the same push by hand so that commands can be discovered first and executed
            // later.
            var operation = server.Factory.CreateBetweenSitecoreAndFiles(server.Endpoint, modules, root, SyncDirection.push, false).Single();
            await operation.Initialize();
            var commands = (await operation.DiscoverCommands(true, false)).SelectMany(result => result.Commands).ToList();
            // The item whose ID Products.yml carries is recycled after discovery, so the queued
            // commands refer to an item that no longer exists.
            server.Change("move_to_recycle_bin", 5, "{}");
            var refused = await Assert.ThrowsAsync<SitecoreCommandExecutionException>(() => operation.ExecuteCommands(new Queue<Execution.Commands.IItemCommand>(commands)));
            Assert.Contains("does not exist", refused.Message);
        }
    }
}
