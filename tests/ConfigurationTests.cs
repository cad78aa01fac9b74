/*
 * Tests that read serialization module configuration from a sample folder, and write it back. They
 * check the dependency order of modules, resolved include paths, rules and roles, and the include,
 * tag and exclude filters. They also check a write-then-read round trip and the messages given for
 * invalid module files. Each test builds its own SampleConfiguration and disposes it when it ends;
 * several tests add or edit module files in that folder before reading.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Configuration;
using Sitecore.ZalneVio.Serialization.Models;
using Xunit;

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public async Task ReadSerializationConfiguration_ResolvesModulesInDependencyOrder()
        {
            using var sample = new SampleConfiguration();

            // With no filter every module in the sample folder is read, so the two-module
            // expectation below depends on the sample holding exactly these two.
            var modules = await sample.ReadModules();

            // Foundation.Settings must come first because Project.Site references it, so the order
            // is expected to be dependencies before the modules that name them.
            Assert.Equal(new[] { "Foundation.Settings", "Project.Site" }, modules.Select(module => module.Namespace));
            var settings = modules[0].Items.Includes.Single();
            Assert.Equal(Path.Combine(sample.Folder, "serialization", "Foundation.Settings", "settings"), settings.PhysicalPath);
            Assert.Equal(100, settings.MaxRelativePathLength);
            Assert.Equal("colors", settings.Rules.Single().Alias);
            var site = modules[1];
            Assert.Equal(Path.Combine(sample.Folder, "modules", "serialization", "home"), site.Items.Includes.Single().PhysicalPath);
            Assert.Equal(new[] { "Foundation.Settings" }, site.References);
            Assert.Equal(Path.Combine(sample.Folder, "modules", "Project.Site.module.json"), site.SourceIdentifier);
            // The C# literal holds one backslash, so the role is expected to print as the domain,
            // a backslash, then the name pattern Site*.
            Assert.Equal("sitecore\\Site*", site.Roles.Single().ToString());
            // The second rule of the first include is checked, so rule order from the module file
            // is expected to be kept.
            Assert.Equal(AllowedPushOperations.CreateAndUpdate, site.Items.Includes[0].Rules[1].AllowedPushOperations);

            // A namespace wildcard keeps only matching modules: Project.* selects Project.Site and
            // drops Foundation.Settings.
            Assert.Equal("Project.Site", (await sample.ReadModules(new[] { "Project.*" })).Single().Namespace);
            // The tags: prefix filters on tags instead of namespaces, and the pattern found* is
            // expected to match only a Foundation.Settings tag.
            Assert.Equal("Foundation.Settings", (await sample.ReadModules(new[] { "tags:[found*]" })).Single().Namespace);
            Assert.Equal("Foundation.Settings", (await sample.ReadModules(exclude: new[] { "Project.Site" })).Single().Namespace);
            // A filter that matches no module is expected to throw, not to give an empty list.
            await Assert.ThrowsAsync<InvalidConfigurationException>(() => sample.ReadModules(new[] { "Nothing.Here" }));

            // A wildcard reference that also matches the module itself names only the others.
            File.WriteAllText(Path.Combine(sample.Folder, "modules", "Extra.module.json"), "{ \"namespace\": \"Foundation.Extra\", \"references\": [ \"Foundation.*\" ] }");
            // The extra module file is written after the sample was created, so this read sees
            // three modules.
            Assert.Equal(new[] { "Foundation.Settings" }, (await sample.ReadModules()).Single(module => module.Namespace == "Foundation.Extra").References);
        }

        [Fact]
        public async Task WriteSerializationConfiguration_WritesAModuleThatReadsBackTheSame()
        {
            using var sample = new SampleConfiguration();
            // Project.Site is read first so the write starts from a fully resolved module, to
            // which an Ignored rule with a wildcard path is appended.
            var original = (await sample.ReadModules()).Single(module => module.Namespace == "Project.Site");
            original.Items.Includes[0].Rules.Add(new Datasources.Filesystem.Configuration.FilesystemTreeSpecRule { Path = new ItemPathMatch("/Temp*"), Scope = TreeRuleScope.Ignored });
            SampleConfiguration.CreateManager().WriteSerializationConfiguration(original);

            var copy = (await sample.ReadModules(new[] { "Project.Site" })).Single();

            var include = copy.Items.Includes.Single();
            Assert.Equal("/sitecore/content/Home", include.Path.ToPathString());
            // The two existing rules keep their places and the new /Temp* rule comes back last,
            // with its scope written out as the enum name.
            Assert.Equal(new[] { "/Ignored Ignored", "/Products ItemAndChildren", "/Temp* Ignored" }, include.Rules.Select(rule => $"{rule.Path.ToPathString()} {rule.Scope}"));
            // The wildcard must come back as an ItemPathMatch, not as a plain ItemPath, or it
            // would no longer match by pattern.
            Assert.IsType<ItemPathMatch>(include.Rules[2].Path);
            Assert.Equal(original.Items.ExcludedFields.Single().FieldId, copy.Items.ExcludedFields.Single().FieldId);
            Assert.Equal(new[] { "site" }, copy.Tags);
            Assert.Equal("sitecore\\Site*", copy.Roles.Single().ToString());
        }

        /// <summary>
        /// Every case adds Extra.module.json and makes Foundation.Settings reference
        /// Foundation.Loop. Only the last case defines Foundation.Loop, which references
        /// Project.Site, and Project.Site references Foundation.Settings: Settings → Loop → Site →
        /// Settings, a dependency loop. The defined twice case reuses the existing namespace
        /// Project.Site.
        /// </summary>
        [Theory]
        [InlineData("{ \"items\": { \"includes\": [ { \"name\": \"a\", \"path\": \"/sitecore/a\" } ] } }", "Namespace was null or empty")]
        [InlineData("{ \"namespace\": \"Bad\", \"items\": { \"includes\": [ { \"name\": \"a\", \"path\": \"/sitecore/a\" }, { \"name\": \"a\", \"path\": \"/sitecore/b\" } ] } }", "two subtrees named a")]
        [InlineData("{ \"namespace\": \"Bad\", \"items\": { \"excludedFields\": [ { \"fieldId\": \"nope\" } ] } }", "invalid Guid nope")]
        [InlineData("{ \"namespace\": \"Bad\", \"tags\": [ \"no spaces\" ] }", "tag name should contain")]
        [InlineData("{ \"namespace\": \"Project.Site\" }", "defined twice")]
        [InlineData("{ \"namespace\": \"Foundation.Loop\", \"references\": [ \"Project.Site\" ] }", "dependency loop")]
        public async Task ReadSerializationConfiguration_RejectsInvalidModules(string moduleJson, string message)
        {
            using var sample = new SampleConfiguration();
            File.WriteAllText(Path.Combine(sample.Folder, "modules", "Extra.module.json"), moduleJson);
            var settingsFile = Path.Combine(sample.Folder, "modules", "Foundation.Settings.module.json");
            // The reference is spliced in just before the "tags" key, so this only changes the
            // file if the settings module contains that key.
            File.WriteAllText(settingsFile, File.ReadAllText(settingsFile).Replace("\"tags\"", "\"references\": [ \"Foundation.Loop\" ], \"tags\""));

            // ThrowsAnyAsync also accepts derived exception types. Only the IMessageOnlyException
            // marker and the message text are checked.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => sample.ReadModules());

            Assert.IsAssignableFrom<IMessageOnlyException>(error);
            Assert.Contains(message, error.Message);
        }
    }
}
