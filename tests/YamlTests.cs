/*
 * Tests of the file side of the client. A YAML round trip must reproduce awkward values, paths,
 * blob ids, versions, DB and the item signature. Malformed input must raise a YamlFormatException
 * that names the file. SubtreeFilesystemPathProvider must turn item paths into file paths,
 * covering escaped characters, an alias rule, an ignored rule, items outside the tree, and paths
 * shortened when they exceed MaxRelativePathLength.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml;
using Sitecore.ZalneVio.Serialization.Models;
using Sitecore.ZalneVio.Serialization.Models.Mutable;
using Xunit;

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    public class YamlTests
    {
        /// <summary>
        /// Values that need quoting or escaping in YAML: the empty string, line breaks of both
        /// kinds, edge whitespace, quotes, colon-space, hash, leading dash, backslash, tab,
        /// non-ASCII text, the word null and a control character.
        /// </summary>
        private static readonly string[] HardValues =
        {
            "", "plain", "line 1\nline 2\n", "crlf\r\nline", "  leading", "trailing  ", "say \"hi\" and 'bye'", "key: value", "a #comment",
            "- list", "# start", "back\\slash", "tab\there", "ünïcödé ✓ 😀", "ends with:", "null", "\u0001control",
        };

        [Fact]
        public async Task HardValues_ReadBackExactly_WithTheSameSignature()
        {
            // The path itself holds a colon and quotes. BranchId is set so that the signature
            // comparison covers it too.
            var item = new MutableItemData(Guid.NewGuid(), ItemPath.FromPathString("/sitecore/content/Home: \"x\""), Guid.NewGuid(), Guid.NewGuid()) { BranchId = Guid.NewGuid() };
            var unversioned = new MutableItemVersion { Language = "da-DK" };
            var version = new MutableItemVersion { Language = "en", VersionNumber = 3 };
            for (var i = 0; i < HardValues.Length; i++)
            {
                // Only the second shared field gets a BlobId, so both a present and an absent blob
                // must round-trip. The colon in the unversioned fields' NameHint must not break
                // the output either.
                item.SharedFields.Add(new MutableItemFieldValue { FieldId = Guid.NewGuid(), NameHint = "Shared " + i, Value = HardValues[i], BlobId = i == 1 ? Guid.NewGuid() : null });
                unversioned.Fields.Add(new MutableItemFieldValue { FieldId = Guid.NewGuid(), NameHint = "x: y", Value = HardValues[i] });
                version.Fields.Add(new MutableItemFieldValue { FieldId = Guid.NewGuid(), Value = HardValues[i] });
            }

            item.UnversionedFields.Add(unversioned);
            item.Versions.Add(version);
            // A version with no fields must still be written. The versions must read back in
            // number order, 3 then 4.
            item.Versions.Add(new MutableItemVersion { Language = "en", VersionNumber = 4 });
            var formatter = new YamlSerializationFormatter();
            using var stream = new MemoryStream();
            await formatter.WriteSerializedItem(item, stream);
            stream.Position = 0;

            // The path and timestamp passed in become the read item's PhysicalPath and
            // LastModified; they are not taken from the text.
            var read = await formatter.ReadSerializedItem(stream, "/x/Home.yml", 42);

            Assert.Equal(item.Path, read.Path);
            Assert.Equal(42, read.LastModified);
            Assert.Equal("/x/Home.yml", read.PhysicalPath);
            // The source fields are sorted by FieldId before comparing. Read-back fields are
            // therefore expected in field-id order, not insertion order.
            Assert.Equal(item.SharedFields.OrderBy(f => f.FieldId).Select(f => (f.Value, f.BlobId)), read.SharedFields.Select(f => (f.Value, f.BlobId)));
            Assert.Equal(unversioned.Fields.OrderBy(f => f.FieldId).Select(f => f.Value), read.UnversionedFields.Single().Fields.Select(f => f.Value));
            Assert.Equal(new[] { 3, 4 }, read.Versions.Select(v => v.VersionNumber));
            Assert.Equal(version.Fields.OrderBy(f => f.FieldId).Select(f => f.Value), read.Versions.First().Fields.Select(f => f.Value));
            // The data signature of the read item must match the original's, so nothing that feeds
            // the signature is lost or changed.
            Assert.Equal(ItemSignatureGenerator.CreateDataSignatureBase(item, false), ItemSignatureGenerator.CreateDataSignatureBase(read, false));

            // A file's DB, read after Path, is written back where it is read again.
            var text = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            // The index of "\nPath: " finds the newline before the Path line, and the next newline
            // after it ends that line. One past that newline is where "DB: master" is inserted, as
            // its own line after Path.
            using var withDb = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text.Insert(text.IndexOf('\n', text.IndexOf("\nPath: ") + 1) + 1, "DB: master\n")));
            using var rewritten = new MemoryStream();
            await formatter.WriteSerializedItem(await formatter.ReadSerializedItem(withDb, "/x/Home.yml", 42), rewritten);
            rewritten.Position = 0;
            Assert.Equal("master", (await formatter.ReadSerializedItem(rewritten, "/x/Home.yml", 42)).Db);
        }

        [Theory]
        [InlineData("no document marker")]
        [InlineData("---\nID: 6f9619ff-8b86-d011-b42d-00cf4fc964ff\nTemplate: 6f9619ff-8b86-d011-b42d-00cf4fc964ff\n")]
        [InlineData("---\nID: 6f9619ff-8b86-d011-b42d-00cf4fc964ff\nParent: 6f9619ff-8b86-d011-b42d-00cf4fc964ff\nTemplate: 6f9619ff-8b86-d011-b42d-00cf4fc964ff\nPath: /a\nSharedFields:\n- ID: 6f9619ff-8b86-d011-b42d-00cf4fc964ff\n  Value: \"unterminated\n")]
        public async Task MalformedFile_GivesAYamlFormatExceptionNamingTheFile(string content)
        {
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));

            // The three inputs are: a missing document marker, a header without Parent or Path,
            // and an unterminated quoted value.
            var error = await Assert.ThrowsAsync<YamlFormatException>(() => new YamlSerializationFormatter().ReadSerializedItem(stream, "/x/Broken.yml", 0));

            Assert.Contains("/x/Broken.yml", error.Message);
        }

        [Fact]
        public void PathProvider_MapsEscapesAliasesAndShortensLongPaths()
        {
            // The 40-character limit is small enough that the deep path further down has to be
            // shortened.
            var spec = new FilesystemTreeSpec { Name = "home", Path = ItemPath.FromPathString("/sitecore/content/Home"), PhysicalPath = Path.Combine("/p", "home"), MaxRelativePathLength = 40 };
            spec.Rules.Add(new FilesystemTreeSpecRule { Path = ItemPath.FromPathString("/Products"), Alias = "prod" });
            spec.Rules.Add(new FilesystemTreeSpecRule { Path = ItemPath.FromPathString("/Ignored"), Scope = Models.TreeRuleScope.Ignored });
            var provider = new SubtreeFilesystemPathProvider(spec);
            // Null passes through for paths that get no file. Backslashes are turned into slashes
            // so the expected strings hold on Windows too.
            string Map(string path) => provider.GetPhysicalPathForItemPath(ItemPath.FromPathString(path), ".yml")?.Replace('\\', '/');

            Assert.Equal("/p/home/Home.yml", Map("/sitecore/content/Home"));
            Assert.Equal("/p/home/Home/About/Team.yml", Map("/sitecore/content/Home/About/Team"));
            // Characters that cannot stand in a file name are written as percent escapes in
            // uppercase hex, and so is "%" itself (%25), so the escapes read back without
            // ambiguity.
            Assert.Equal("/p/home/Home/What%3F a%3Ab%2A%25.yml", Map("/sitecore/content/Home/What? a:b*%"));
            // Escaped names must read back unchanged through Uri.LocalPath, as the validator reads
            // them, also beside a non-ASCII letter; a trailing dot or space can't end a name.
            Assert.Equal("/p/home/Home/dot%C0%AE.yml", Map("/sitecore/content/Home/dot."));
            foreach (var name in new[] { "Q&A: \"FAQ\"?./x ", "Über <uns> | \"wir\". /Café.", "50% off/a\tb" })
            {
                var file = Map("/sitecore/content/Home/" + name);
                // Uri.LocalPath unescapes percent sequences. An unchanged result shows that every
                // escape the provider writes reads back as itself.
                Assert.Equal(file, new Uri(file).LocalPath);
            }

            Assert.Equal("/p/home/Home/Products.yml", Map("/sitecore/content/Home/Products"));
            // The rule's item maps to Home/Products.yml, but its descendants go under the alias
            // folder prod, relative to the tree's physical path.
            Assert.Equal("/p/home/prod/Widget/Spec.yml", Map("/sitecore/content/Home/Products/Widget/Spec"));
            Assert.Null(Map("/sitecore/content/Other"));
            // Items outside the tree, and items under an Ignored rule, get no file.
            Assert.Null(Map("/sitecore/content/Home/Ignored/x"));

            var deep = "/sitecore/content/Home/About/a-rather-long-name/and-another-one";
            var shortened = Map(deep);
            // The test expects the long path to become "~", 16 uppercase hex digits, and then only
            // the leaf name. The relative path Home/About/a-rather-long-name/and-another-one.yml
            // is 49 characters, which is over the 40 allowed.
            Assert.Matches("^/p/home/~/[0-9A-F]{16}/and-another-one.yml$", shortened);
            // An upper-case copy of the path maps to the same hex folder. The hex part does not
            // depend on case, while the leaf keeps its own spelling.
            Assert.Equal(shortened, Map(deep.ToUpperInvariant()).Replace("AND-ANOTHER-ONE", "and-another-one"));
            var parentFolders = provider.GetChildrenPathsForItemPath(ItemPath.FromPathString(deep).CreateParentPath()).Select(f => f.Replace('\\', '/')).ToList();
            // For a parent whose children may have been shortened, both folders are returned: the
            // normal one first, then the shortened one.
            Assert.Equal(new[] { "/p/home/Home/About/a-rather-long-name", Path.GetDirectoryName(shortened).Replace('\\', '/') }, parentFolders);
            Assert.Equal("/p/home/prod", provider.GetChildrenPathsForItemPath(ItemPath.FromPathString("/sitecore/content/Home/Products"))[0].Replace('\\', '/'));
            Assert.Equal("/p/home/Home", provider.GetChildrenPathsForItemPath(spec.Path)[0].Replace('\\', '/'));
            // A path above the tree's root has no children folder.
            Assert.Null(provider.GetChildrenPathsForItemPath(ItemPath.FromPathString("/sitecore")));
        }
    }
}
