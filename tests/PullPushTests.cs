using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Configuration.Models;
using Xunit;

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    public class PullPushTests
    {
        private static string[] Files(SampleConfiguration sample) => Directory.GetFiles(sample.Folder, "*.yml", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(sample.Folder, file).Replace('\\', '/')).OrderBy(file => file, StringComparer.Ordinal).ToArray();

        [Fact]
        public async Task Pull_WritesTheIncludedItems_AndAppliesServerChanges()
        {
            using var sample = new SampleConfiguration();
            await using var server = await StandIn.Start();
            var modules = await sample.ReadModules();
            var root = (await sample.ReadRoot()).Serialization;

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
            Assert.Contains("Value: \"Hello\\nworld: \\\"quoted\\\"\"", home);
            Assert.DoesNotContain("__Revision", home);
            Assert.DoesNotContain("__Updated", home);
            Assert.Equal(0, await server.Sync(modules, root, SyncDirection.pull));

            await Task.Delay(2100);
            server.Change("update_item", 4, "[{\"command\":\"update_field\",\"data\":{\"fieldId\":\"00000000-0000-0000-0001-000000000001\",\"value\":\"About them\",\"language\":\"en\",\"version\":\"1\"}}]");
            server.Change("update_item", 3, "[{\"command\":\"update_field\",\"data\":{\"fieldId\":\"00000000-0000-0000-0001-000000000001\",\"value\":\"Velkommen v2\",\"language\":\"da\",\"version\":\"2\"}}]");
            server.Change("rename", 6, "\"Gadget\"");
            server.Change("move_to_destination", 15, "\"" + StandIn.Id(13) + "\"");
            server.Change("move_to_recycle_bin", 14, "{}");
            var before = Files(sample);
            Assert.Equal(5, await server.Sync(modules, root, SyncDirection.pull, whatIf: true));
            Assert.Equal(before, Files(sample));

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
    }
}
