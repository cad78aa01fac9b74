/*
 * Writes an in-memory item tree to YAML files in a temporary folder through a tree sync operation,
 * then changes the tree and checks that each later sync writes only the difference. CreateItem
 * builds the tree, SyncTreeToFiles runs one pull from it into the folder that CreateSpec
 * describes, and ReadTree reduces the folder to sorted "path Value" lines for comparison. Apart
 * from the tree itself, each sync builds everything anew, so what links two runs is only what lies
 * in the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Execution;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Query;
using Sitecore.ZalneVio.Serialization.Models;
using Sitecore.ZalneVio.Serialization.Models.Mutable;
using Xunit;

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    public class FilesTests : IDisposable
    {
        private static readonly Guid TitleField = Guid.Parse("00000000-0000-0000-0001-000000000001");
        /// <summary>
        /// Each test instance gets its own fresh folder, which Dispose removes with all its
        /// contents.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("scs-files-").FullName;

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// Files land under &lt;folder&gt;/home, so every expected path starts with "home/"; the
        /// root item Home maps to home/Home.yml and its children to home/Home/.
        /// </summary>
        private FilesystemTreeSpec CreateSpec(string path = "/sitecore/content/Home") =>
            new FilesystemTreeSpec { Name = "home", Path = ItemPath.FromPathString(path), PhysicalPath = Path.Combine(_folder, "home"), MaxRelativePathLength = 100 };

        private static MutableItemData CreateItem(MutableItemData parent, string name, string title)
        {
            // With no parent, the item sits directly under /sitecore/content and gets a fresh
            // parent ID; otherwise its path extends the parent's path and it takes the parent's
            // ID.
            var item = new MutableItemData(Guid.NewGuid(), (parent?.Path ?? ItemPath.FromPathString("/sitecore/content")).Concatenate(name), parent?.Id ?? Guid.NewGuid(), Guid.NewGuid());
            var version = new MutableItemVersion { Language = "en", VersionNumber = 1 };
            // One version with one field per item is what lets ReadTree expect exactly one
            // "Value:" line per file.
            version.Fields.Add(new MutableItemFieldValue { FieldId = TitleField, NameHint = "Title", Value = title });
            item.Versions.Add(version);
            parent?.AddChild(item);
            return item;
        }

        private async Task<long> SyncTreeToFiles(MutableItemData root, FilesystemTreeSpec spec)
        {
            // A new provider per call means the executor, stores and formatter are rebuilt for
            // every run.
            using var provider = new ServiceCollection().AddLogging().AddSerialization().BuildServiceProvider();
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var formatter = new YamlSerializationFormatter();
            var operation = provider.GetRequiredService<ITreeSyncOperationBuilder>()
                .SetName("memory")
                .SetSourceDataStore(root.ToTreeDataStore())
                .SetDestinationDataStore(new FilesystemTreeDataStore(new[] { spec }, formatter, NullLogger<FilesystemTreeDataStore>.Instance, false))
                .SetSubtrees(new[] { spec })
                .SetCommandExecutor(new FilesystemCommandExecutor(new FilesystemPathProvider(new[] { spec }, loggerFactory), formatter, NullLogger<FilesystemCommandExecutor>.Instance))
                .Build();
            var result = await new TreeSyncOperationExecutor(loggerFactory).ExecuteTreeSyncOperation(operation, false, true, false, SyncDirection.pull, CancellationToken.None);
            return result.CommandsExecuted;
        }

        /// <summary>
        /// Single throws if a file has no "Value:" line or more than one. Backslashes become
        /// slashes so the expected paths hold on Windows too, and ordinal ordering keeps the list
        /// independent of culture.
        /// </summary>
        private string[] ReadTree() => Directory.GetFiles(_folder, "*.yml", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(_folder, file).Replace('\\', '/') + " " + File.ReadAllLines(file).Single(line => line.Contains("Value:")).Trim())
            .OrderBy(line => line, StringComparer.Ordinal).ToArray();

        [Fact]
        public async Task MutableTree_IsWrittenToFiles_AndItsChangesFollow()
        {
            var spec = CreateSpec();
            var home = CreateItem(null, "Home", "Welcome");
            var about = CreateItem(home, "About", "About us");
            var products = CreateItem(home, "Products", "Products");
            var widget = CreateItem(products, "Widget", "Widget");
            var old = CreateItem(home, "Old", "Old");

            // Five items give five commands on the first run, one file each.
            Assert.Equal(5, await SyncTreeToFiles(home, spec));
            Assert.Equal(new[]
            {
                "home/Home.yml Value: Welcome",
                "home/Home/About.yml Value: About us",
                "home/Home/Old.yml Value: Old",
                "home/Home/Products.yml Value: Products",
                "home/Home/Products/Widget.yml Value: Widget",
            }, ReadTree());
            Assert.Equal(0, await SyncTreeToFiles(home, spec));

            // The folder index trusts a file whose time differs from its entry by 2 s or less.
            await Task.Delay(2100);
            ((MutableItemFieldValue)((MutableItemVersion)about.Versions[0]).Fields[0]).Value = "About: us\n #1";
            products.Name = "Catalog";
            home.RemoveChild(old);
            // Three commands for the three changes above: the field update, the rename of Products
            // to Catalog and the removal of Old.
            Assert.Equal(3, await SyncTreeToFiles(home, spec));
            await Task.Delay(2100);
            // One more command: Widget's file leaves the renamed Catalog branch and ends up as
            // home/Home/About/Widget.yml.
            about.AddChild(widget);
            Assert.Equal(1, await SyncTreeToFiles(home, spec));

            Assert.Equal(new[]
            {
                "home/Home.yml Value: Welcome",
                "home/Home/About.yml Value: \"About: us\\n #1\"",
                "home/Home/About/Widget.yml Value: Widget",
                "home/Home/Catalog.yml Value: Products",
            }, ReadTree());
            // After the rename and both moves, a further run again finds no differences.
            Assert.Equal(0, await SyncTreeToFiles(home, spec));
        }
    }
}
