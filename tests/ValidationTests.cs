/*
 * Plants one of each kind of problem in the single include folder of the Project.Site module and
 * checks the validator's reports and fixes. The problems are a reused id, a reused path, an
 * orphan, an unexpected item, a misnamed file, an unreadable file, a stray non-YAML file and an
 * empty folder. A report-only run must fail and log each problem. Fixing stops at the reused path
 * until the test deletes the duplicate and the files the fix leaves alone. A second fix then
 * succeeds and leaves a tree that validates without warnings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml;
using Sitecore.ZalneVio.Serialization.Models;
using Sitecore.ZalneVio.Serialization.Models.Mutable;
using Xunit;

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// Writes a bare item, with no fields, through the real YAML formatter, so the validator
        /// reads files shaped exactly as the client writes them. Missing folders are created first.
        /// </summary>
        private static async Task WriteItem(string file, Guid id, Guid parentId, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using var stream = File.Create(file);
            await new YamlSerializationFormatter().WriteSerializedItem(new MutableItemData(id, ItemPath.FromPathString(path), parentId, Guid.Empty), stream);
        }

        [Fact]
        public async Task Validation_ReportsEachProblem_AndFixLeavesACleanTree()
        {
            using var sample = new SampleConfiguration();
            var logger = new ListLogger();
            using var provider = new ServiceCollection().AddLogging(builder => builder.AddProvider(logger)).AddSerialization().BuildServiceProvider();
            var modules = await sample.ReadModules(new[] { "Project.Site" });
            var root = await sample.ReadRoot();
            // The include must resolve to exactly one module with one include, or Single throws.
            var folder = modules.Single().Items.Includes.Single().PhysicalPath;
            Guid home = Guid.NewGuid(), about = Guid.NewGuid(), products = Guid.NewGuid();
            await WriteItem(Path.Combine(folder, "Home.yml"), home, Guid.NewGuid(), "/sitecore/content/Home");
            await WriteItem(Path.Combine(folder, "Home", "About.yml"), about, home, "/sitecore/content/Home/About");
            await WriteItem(Path.Combine(folder, "Home", "Products.yml"), products, home, "/sitecore/content/Home/Products");
            // The file name carries the escaped form of the path's "What?".
            await WriteItem(Path.Combine(folder, "Home", "What%3F.yml"), Guid.NewGuid(), home, "/sitecore/content/Home/What?");
            // About2 reuses About's id. It is dated a day earlier, and the final listing expects
            // About2 to be the one removed.
            await WriteItem(Path.Combine(folder, "Home", "About2.yml"), about, home, "/sitecore/content/Home/About2");
            File.SetLastWriteTimeUtc(Path.Combine(folder, "Home", "About2.yml"), DateTime.UtcNow.AddDays(-1));
            // Products2 claims the same item path as Products. This is the non-unique path case,
            // which fixing does not resolve on its own.
            await WriteItem(Path.Combine(folder, "Home", "Products2.yml"), Guid.NewGuid(), home, "/sitecore/content/Home/Products");
            // The parent id matches no file, so this item is an orphan.
            await WriteItem(Path.Combine(folder, "Home", "Lost", "Child.yml"), Guid.NewGuid(), Guid.NewGuid(), "/sitecore/content/Home/Lost/Child");
            await WriteItem(Path.Combine(folder, "Home", "Ignored.yml"), Guid.NewGuid(), home, "/sitecore/content/Home/Ignored");
            // The item path says Contact but the file is Wrong.yml. The final listing expects the
            // fix to rename it to Contact.yml, and team.yml likewise to Team.yml.
            await WriteItem(Path.Combine(folder, "Home", "Wrong.yml"), Guid.NewGuid(), home, "/sitecore/content/Home/Contact");
            await WriteItem(Path.Combine(folder, "Home", "team.yml"), Guid.NewGuid(), home, "/sitecore/content/Home/Team");
            File.WriteAllText(Path.Combine(folder, "Home", "Broken.yml"), "---\nID: not-an-id\n");
            File.WriteAllText(Path.Combine(folder, "Home", "readme.txt"), "notes");
            Directory.CreateDirectory(Path.Combine(folder, "Home", "Empty"));
            var operation = provider.GetRequiredService<ITreeSyncOperationFactory>().CreateWithFilesOnly(modules, root.Serialization).Single();
            var executor = new TreeSyncOperationExecutor(provider.GetRequiredService<ILoggerFactory>());

            // With the second argument false, the run only reports and returns false.
            Assert.False(await executor.ExecuteTreeSyncOperationValidation(operation, false, false));
            foreach (var problem in new[] { "DUPLICATE ID", "NON-UNIQUE ITEM PATH", "ORPHAN ITEM", "EXTRA ITEM", "INCORRECT FILE PATH", "CORRUPT FILE", "Broken.yml is not a valid serialized item", "EXTRA FILE", "EMPTY FOLDER" })
            {
                Assert.Contains(logger.Entries, entry => entry.Message.Contains(problem));
            }

            // Asking for a fix while two files share a path throws instead of choosing between
            // them. The corrupt file and the non-YAML file are also deleted by hand before
            // retrying.
            await Assert.ThrowsAsync<NonUniquePathException>(() => executor.ExecuteTreeSyncOperationValidation(operation, true, false));
            File.Delete(Path.Combine(folder, "Home", "Products2.yml"));
            File.Delete(Path.Combine(folder, "Home", "Broken.yml"));
            File.Delete(Path.Combine(folder, "Home", "readme.txt"));
            Assert.True(await executor.ExecuteTreeSyncOperationValidation(operation, true, false));
            logger.Entries.Clear();

            // A report-only run after the fix must pass and log nothing at Warning or above.
            Assert.True(await executor.ExecuteTreeSyncOperationValidation(operation, false, false));
            Assert.DoesNotContain(logger.Entries, entry => entry.Level >= LogLevel.Warning);
            // Names starting with a dot are left out of the listing. The duplicate, the orphan,
            // the unexpected item and the empty folder are gone, and the two misnamed files now
            // carry their items' names.
            Assert.Equal(new[] { "Home.yml", "Home/About.yml", "Home/Contact.yml", "Home/Products.yml", "Home/Team.yml", "Home/What%3F.yml" },
                Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(folder, file).Replace('\\', '/')).Where(file => !file.StartsWith('.')).OrderBy(file => file, StringComparer.Ordinal));

            // An operation with files only (no destination) initializes, so its index can be trusted.
            await operation.Initialize();
            Assert.True(await executor.ExecuteTreeSyncOperationValidation(operation, false, true));
        }
    }
}
