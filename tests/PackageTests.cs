/*
 * Builds item packages from a pulled sample configuration and installs them back onto the server
 * that StandIn provides. Open wires an ItemPackage to the services StandIn exposes. CreatePackage
 * fills a package in Create mode. The tests then read the resulting zip directly, reopen it in
 * Install mode to push its items to the server, or check that each mode refuses the other mode's
 * calls. A package is written and later read through the same file path, so the creating instance
 * is closed before the file is opened again.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Package;
using Sitecore.ZalneVio.Serialization.Models;
using Sitecore.ZalneVio.Serialization.Models.Roles;
using Xunit;

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// Every package shares the server's formatters, module configuration manager and logger
        /// factory but gets its own RootConfigurationManager; the mode decides whether the instance
        /// accepts writes (Create) or reads (Install), as the last test checks.
        /// </summary>
        private static ItemPackage Open(StandIn server, string file, PackageMode mode) => new ItemPackage(
            new FileInfo(file),
            mode,
            new RootConfigurationManager(),
            server.Services.GetRequiredService<ISerializationModuleConfigurationManager>(),
            server.Services.GetRequiredService<ISerializationFormatter>(),
            server.Services.GetRequiredService<IRoleSerializationFormatter>(),
            server.Services.GetRequiredService<ILoggerFactory>());

        /// <summary>
        /// Pulls the sample configuration from the stand-in and packs the files, with two roles.
        /// </summary>
        private static async Task<string> CreatePackage(SampleConfiguration sample, StandIn server, string[] include = null)
        {
            var modules = await sample.ReadModules(include);
            var root = (await sample.ReadRoot()).Serialization;
            // The pull writes the item files that the package operations below read, so it has to
            // run before them.
            await server.Sync(modules, root, SyncDirection.pull);
            // The path is fixed, so a second call in the same test replaces the first package in
            // place.
            var file = Path.Combine(sample.Folder, "out", "site.itempackage");
            // The package is disposed as the method returns, so the file is closed before the
            // caller opens it as a zip.
            using var package = Open(server, file, PackageMode.Create);
            // Writes the module json files the package carries, for example
            // Project.Site/Project.Site.module.json.
            await package.WriteModuleConfigurations(modules);
            // Each operation copies part of the pulled files into the package and runs to
            // completion before the next one starts.
            foreach (var operation in server.Factory.CreateBetweenFilesAndPackage(package, modules, root))
            {
                await server.Executor.ExecuteTreeSyncOperation(operation, false, false, false, SyncDirection.pull, CancellationToken.None);
            }

            // Role entries are named by their path inside the package; the second role has no
            // memberships, which shows as an empty list when read back.
            await package.WriteRoleData("roles/sitecore/Site Editors.yml", new SerializedRoleData { RoleName = "sitecore\\Site Editors", MemberOfRoles = { "sitecore\\Author" } });
            await package.WriteRoleData("roles/sitecore/Site Admins.yml", new SerializedRoleData { RoleName = "sitecore\\Site Admins" });
            // Called last, after all item and role data are in the package.
            await package.FinishWritingItemData();
            return file;
        }

        [Fact]
        public async Task CreatePackage_HoldsConfigurationItemsRolesAndIndex()
        {
            using var sample = new SampleConfiguration();
            await using var server = await StandIn.Start();

            var file = await CreatePackage(sample, server);

            using (var zip = ZipFile.OpenRead(file))
            {
                // Fourteen entries: .pkgindex, two module json files, eight item files, two roles
                // and sitecore.json. Items sit under <namespace>/serialization/<include name>, not
                // in the folder layout the pull wrote. Ordinal sorting puts ".pkgindex" first
                // because '.' precedes letters, and "settings/Feature..." before
                // "settings/colors..." because uppercase precedes lowercase.
                Assert.Equal(new[]
                {
                    ".pkgindex",
                    "Foundation.Settings/Foundation.Settings.module.json",
                    "Foundation.Settings/serialization/settings/Feature.yml",
                    "Foundation.Settings/serialization/settings/Feature/Colors.yml",
                    "Foundation.Settings/serialization/settings/Feature/Sizes.yml",
                    "Foundation.Settings/serialization/settings/colors/Red.yml",
                    "Project.Site/Project.Site.module.json",
                    "Project.Site/serialization/home/Home.yml",
                    "Project.Site/serialization/home/Home/About.yml",
                    "Project.Site/serialization/home/Home/Products.yml",
                    "Project.Site/serialization/home/Home/Products/Widget.yml",
                    "roles/sitecore/Site Admins.yml",
                    "roles/sitecore/Site Editors.yml",
                    "sitecore.json",
                }, zip.Entries.Select(entry => entry.FullName.Replace('\\', '/')).OrderBy(name => name, StringComparer.Ordinal));
            }

            // A smaller package created at the same path holds only its own entries.
            await CreatePackage(sample, server, new[] { "Foundation.Settings" });
            using var smaller = ZipFile.OpenRead(file);
            // Nine entries: .pkgindex, sitecore.json, the Foundation.Settings module json, its
            // four item files and the two roles.
            Assert.Equal(9, smaller.Entries.Count);
            Assert.DoesNotContain(smaller.Entries, entry => entry.FullName.StartsWith("Project.Site", StringComparison.Ordinal));
        }

        [Fact]
        public async Task InstallPackage_BringsTheServerToThePackagedItems_AndReadsThemBack()
        {
            using var sample = new SampleConfiguration();
            await using var server = await StandIn.Start();
            var file = await CreatePackage(sample, server);
            // Three changes are made on the server after packing, so the package still holds the
            // state from before them.
            server.Change("move_to_recycle_bin", 12, "{}");
            server.Change("rename", 4, "\"Renamed\"");
            server.Change("update_item", 3, "[{\"command\":\"update_field\",\"data\":{\"fieldId\":\"00000000-0000-0000-0001-000000000003\",\"value\":\"999\"}}]");

            using var package = Open(server, file, PackageMode.Install);
            // The module list now comes from the package itself, while the root configuration
            // passed below still comes from the sample folder.
            var modules = await package.ReadModuleConfigurations();
            long changes = 0;
            foreach (var operation in server.Factory.CreateBetweenPackageAndSitecore(server.Endpoint, package, modules, (await sample.ReadRoot()).Serialization))
            {
                // The counts of all operations are summed so they can be checked as one total.
                changes += (await server.Executor.ExecuteTreeSyncOperation(operation, false, false, false, SyncDirection.push, CancellationToken.None)).CommandsExecuted;
            }

            // Six commands in all bring the server back to the packaged items, undoing the three
            // changes above.
            Assert.Equal(6, changes);
            // The Feature subtree has all four of its items again after the install.
            Assert.Equal(new[] { "/sitecore/system/Settings/Feature", "/sitecore/system/Settings/Feature/Colors", "/sitecore/system/Settings/Feature/Colors/Red", "/sitecore/system/Settings/Feature/Sizes" },
                server.Store.Serialize("/sitecore/system/Settings/Feature", "master", "ITEM_AND_DESCENDANTS", null).Select(item => item.Path.ToPathString()).OrderBy(path => path, StringComparer.Ordinal));
            var home = server.Store.Serialize("/sitecore/content/Home", "master", "ITEM_AND_CHILDREN", null);
            // home[0] is Home itself; its shared field holds the packaged 100 again instead of the
            // 999 set above.
            Assert.Equal("100", home[0].SharedFields.Single().Value);
            // home[1] is its first child, named About again despite the rename above.
            Assert.Equal("About", home[1].Name);

            // Eight item files were packed for the master database, so eight metadata entries come
            // back.
            Assert.Equal(8, (await package.ReadItemMetadatas("master")).Count());
            var red = await package.ReadItemData("master", ItemPath.FromPathString("/sitecore/system/Settings/Feature/Colors/Red"));
            Assert.Equal("#ff0000", red.SharedFields.Single().Value);
            // Roles are read back by the path prefix they were written under; Site Admins has no
            // memberships, so its line ends right after the colon.
            var roles = await package.ReadRolesData("roles/");
            Assert.Equal(new[] { "sitecore\\Site Admins:", "sitecore\\Site Editors:sitecore\\Author" }, roles.Select(role => role.RoleName + ":" + string.Join(",", role.MemberOfRoles)).OrderBy(role => role, StringComparer.Ordinal));
        }

        [Fact]
        public async Task Package_RefusesTheWrongModeAndAMissingRootConfiguration()
        {
            using var sample = new SampleConfiguration();
            await using var server = await StandIn.Start();
            var file = Path.Combine(sample.Folder, "empty.itempackage");

            using (var creating = Open(server, file, PackageMode.Create))
            {
                // A package opened in Create mode refuses reads of any kind.
                await Assert.ThrowsAsync<ItemPackageException>(() => creating.ReadModuleConfigurations());
                await Assert.ThrowsAsync<ItemPackageException>(() => creating.ReadItemData("master", ItemPath.FromPathString("/sitecore")));
                // Finishing still leaves a package at the path, with no module configurations and
                // no sitecore.json, for the Install-mode checks below.
                await creating.FinishWritingItemData();
            }

            using var installing = Open(server, file, PackageMode.Install);
            var modules = await sample.ReadModules();
            await Assert.ThrowsAsync<ItemPackageException>(() => installing.WriteModuleConfigurations(modules));
            await Assert.ThrowsAsync<ItemPackageException>(() => installing.WriteRoleData("roles/x.yml", new SerializedRoleData()));
            // Reading fails here because the empty package never received sitecore.json, and the
            // message names that file.
            Assert.Contains("sitecore.json", (await Assert.ThrowsAsync<ItemPackageException>(() => installing.ReadModuleConfigurations())).Message);
        }
    }
}
