/*
 * Unit tests of the client's core services: service registration and the named HTTP client, and
 * how the API client reacts to a refused request. They also cover which item paths a tree spec
 * includes under its scope and rules, allowed push operations, rule validation, ItemPath parsing
 * and comparison, and ItemComparer's change detection. CreateSpec builds one spec with four rules
 * that several tests share, and CreateItem builds items whose fields and versions differ only
 * where a test says so.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Common.Request;
using Sitecore.ZalneVio.Configuration.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Serialization.Client.CommandsOrdering;
using Sitecore.ZalneVio.Serialization.Client.CommandsOrdering.Interfaces;
using Sitecore.ZalneVio.Serialization.Client.Comparison;
using Sitecore.ZalneVio.Serialization.Client.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Sc;
using Sitecore.ZalneVio.Serialization.Client.Publishing;
using Sitecore.ZalneVio.Serialization.Models;
using Sitecore.ZalneVio.Serialization.Models.Mutable;
using Xunit;

namespace Sitecore.ZalneVio.Serialization.Client.Tests
{
    public class CoreTests
    {
        [Fact]
        public void AddSerialization_ResolvesEveryRegisteredService()
        {
            // The provider is disposed at the end of the test, together with every singleton it
            // created.
            using var provider = new ServiceCollection().AddLogging().AddSerialization().BuildServiceProvider();

            Assert.IsType<TreeSyncOperationFactory>(provider.GetRequiredService<ITreeSyncOperationFactory>());
            Assert.IsType<TreeSyncOperationBuilder>(provider.GetRequiredService<ITreeSyncOperationBuilder>());
            Assert.NotNull(provider.GetRequiredService<ISerializationModuleConfigurationManager>());
            Assert.Equal(".yml", provider.GetRequiredService<ISerializationFormatter>().Extension);
            Assert.NotNull(provider.GetRequiredService<IRoleSerializationFormatter>());
            Assert.NotNull(provider.GetRequiredService<IContentPublisher>());
            // The registration is a factory delegate, and calling it is expected to yield a
            // SitecoreApiClient.
            Assert.IsType<SitecoreApiClient>(provider.GetRequiredService<Func<ISitecoreApiClient>>()());
            Assert.NotNull(provider.GetRequiredService<IModuleGuard>());
            Assert.NotNull(provider.GetRequiredService<ICommandsOrderingProvider>());
            var managers = provider.GetServices<ICommandOrderingManager>().Select(manager => manager.GetType()).ToList();
            // GetServices returns implementations in registration order, so this also pins the
            // order in which the two ordering managers are registered.
            Assert.Equal(new[] { typeof(CreateCommandOrderingManager), typeof(StandardValueCommandOrderingManager) }, managers);
            Assert.Equal(typeof(SerializationModuleConfiguration), provider.GetRequiredService<ModuleFileJsonSchemaPart>().PartType);

            var client = provider.GetRequiredService<IHttpClientFactory>().CreateClient("Sitecore.Serialization");
            Assert.Equal(TimeSpan.FromMinutes(5), client.Timeout);
            // The User-Agent product name is expected to be the name of the assembly holding
            // ContainerExtensions.
            Assert.Contains(client.DefaultRequestHeaders.UserAgent, agent => agent.Product.Name == typeof(ContainerExtensions).Assembly.GetName().Name);
            HttpMessageHandler handler = provider.GetRequiredService<IHttpMessageHandlerFactory>().CreateHandler("Sitecore.Serialization");
            // Steps through the chain of delegating handlers down to the innermost handler, whose
            // InnerHandler is not itself a DelegatingHandler.
            while (handler is DelegatingHandler delegating)
            {
                handler = delegating.InnerHandler;
            }

            var primary = Assert.IsType<CompressionAwareHttpClientHandler>(handler);
            // All three flags must be set: a server reply compressed with gzip, deflate or Brotli
            // is then decoded before the client reads it.
            Assert.Equal(DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli, primary.AutomaticDecompression);
        }

        /// <summary>
        /// Answers every request with 403 without touching the network, and records how many
        /// requests arrived and the last Authorization header.
        /// </summary>
        private sealed class RefusingHandler : DelegatingHandler
        {
            public int Requests { get; private set; }

            public string Authorization { get; private set; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Requests++;
                Authorization = request.Headers.Authorization?.ToString();
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden) { RequestMessage = request });
            }
        }

        [Fact]
        public async Task ApiClient_SendsTheAccessToken_AndReportsARefusalWithoutRetrying()
        {
            var refusing = new RefusingHandler();
            var services = new ServiceCollection().AddLogging().AddSerialization();
            // The lambda hands back one shared instance, so the test can read its counters after
            // the call.
            services.AddHttpClient("Sitecore.Serialization").AddHttpMessageHandler(() => refusing);
            using var provider = services.BuildServiceProvider();
            var client = provider.GetRequiredService<ISitecoreApiClient>();
            // Port 9 is never contacted, because the refusing handler answers before any request
            // leaves the process.
            client.Endpoint = new EnvironmentConfiguration { Name = "cm", Host = new Uri("http://127.0.0.1:9"), AccessToken = "secret" };

            // HttpRequestException exposes the status code, which is how the 403 is checked below.
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.RunQuery("/sitecore/api/management", new GraphQLRequest { Query = "{ listOfTargets }" }));

            Assert.Equal(HttpStatusCode.Forbidden, error.StatusCode);
            // The access token is expected to travel as a Bearer credential.
            Assert.Equal("Bearer secret", refusing.Authorization);
            // A count of one shows the client does not retry after a refusal.
            Assert.Equal(1, refusing.Requests);
        }

        /// <summary>
        /// Rule paths are relative to the /sitecore/content root. The rules cover an ignored
        /// branch, a single item, an ignored wildcard branch and a branch limited to CreateOnly
        /// pushes.
        /// </summary>
        private static FilesystemTreeSpec CreateSpec(TreeScope scope = TreeScope.ItemAndDescendants)
        {
            var spec = new FilesystemTreeSpec { Name = "content", Path = ItemPath.FromPathString("/sitecore/content"), Scope = scope, PhysicalPath = "/tmp/x" };
            spec.Rules.Add(new FilesystemTreeSpecRule { Path = ItemPath.FromPathString("/ignored"), Scope = TreeRuleScope.Ignored });
            spec.Rules.Add(new FilesystemTreeSpecRule { Path = ItemPath.FromPathString("/single"), Scope = TreeRuleScope.SingleItem });
            spec.Rules.Add(new FilesystemTreeSpecRule { Path = new ItemPathMatch("/wild*"), Scope = TreeRuleScope.Ignored });
            spec.Rules.Add(new FilesystemTreeSpecRule { Path = ItemPath.FromPathString("/pushed"), Scope = TreeRuleScope.ItemAndDescendants, AllowedPushOperations = AllowedPushOperations.CreateOnly });
            return spec;
        }

        /// <summary>
        /// Traces: /sitecore/content/wildcard/x is relative /wildcard/x, which matches /wild*, so
        /// it is Ignored. /sitecore/content/Ignored/child matches the rule /ignored despite the
        /// case. The rule /single includes the item itself but not its child. /sitecore/system is
        /// not under the root at all.
        /// </summary>
        [Theory]
        [InlineData("/sitecore/content", true, "subtree scope")]
        [InlineData("/sitecore/content/home/deep", true, "subtree scope")]
        [InlineData("/sitecore/system", false, "not relative")]
        [InlineData("/sitecore/content/Ignored/child", false, "scope Ignored excluded")]
        [InlineData("/sitecore/content/single", true, "")]
        [InlineData("/sitecore/content/single/child", false, "item is a descendant")]
        [InlineData("/sitecore/content/wildcard/x", false, "scope Ignored excluded")]
        [InlineData("/sitecore/content/pushed/x", true, "ItemAndDescendants included")]
        public void IncludesPath_FollowsScopeAndFirstMatchingRule_AndExplains(string path, bool expected, string reason)
        {
            var logger = new ListLogger();

            Assert.Equal(expected, CreateSpec().IncludesPath(ItemPath.FromPathString(path), logger));
            // An empty reason skips the log check; otherwise some log entry must contain the
            // reason text.
            Assert.True(reason.Length == 0 || logger.Entries.Any(entry => entry.Message.Contains(reason)));
        }

        /// <summary>
        /// With the root /sitecore/content: SingleItem drops the child a. ItemAndChildren keeps a
        /// but drops the grandchild a/b. ChildrenOnly drops the root itself but keeps a/b.
        /// </summary>
        [Theory]
        [InlineData(TreeScope.SingleItem, "/sitecore/content/a", false)]
        [InlineData(TreeScope.ItemAndChildren, "/sitecore/content/a/b", false)]
        [InlineData(TreeScope.ItemAndChildren, "/sitecore/content/a", true)]
        [InlineData(TreeScope.ChildrenOnly, "/sitecore/content", false)]
        [InlineData(TreeScope.ChildrenOnly, "/sitecore/content/a/b", true)]
        public void IncludesPath_HonoursTheSubtreeScope(TreeScope scope, string path, bool expected)
        {
            var spec = new TreeSpec { Path = ItemPath.FromPathString("/sitecore/content"), Scope = scope };

            // The overload without a logger is used here, on a plain TreeSpec with no rules.
            Assert.Equal(expected, spec.IncludesPath(ItemPath.FromPathString(path)));
        }

        [Fact]
        public void GetAllowedPushOperationsForItem_TakesTheRuleValueElseTheSubtreeValue()
        {
            var spec = CreateSpec();
            spec.AllowedPushOperations = AllowedPushOperations.CreateAndUpdate;
            var logger = new ListLogger();

            // The /pushed rule's CreateOnly wins over the subtree's CreateAndUpdate, and the log
            // names the rule that decided it.
            Assert.Equal(AllowedPushOperations.CreateOnly, spec.GetAllowedPushOperationsForItem(ItemPath.FromPathString("/sitecore/content/pushed/a"), logger));
            Assert.Contains(logger.Entries, entry => entry.Message.Contains("Rule /pushed set allowed push operations CreateOnly"));
            Assert.Equal(AllowedPushOperations.CreateAndUpdate, spec.GetAllowedPushOperationsForItem(ItemPath.FromPathString("/sitecore/content/other")));
            // Outside the subtree the expected answer is CreateOnly, not the subtree's own value.
            Assert.Equal(AllowedPushOperations.CreateOnly, spec.GetAllowedPushOperationsForItem(ItemPath.FromPathString("/sitecore/system")));
        }

        [Fact]
        public void Validate_RejectsInvalidRules()
        {
            // The shared spec passes, so each failure below comes from the single rule that
            // AssertInvalid adds.
            CreateSpec().Validate();

            void AssertInvalid(TreeScope scope, FilesystemTreeSpecRule rule, string message)
            {
                var spec = new FilesystemTreeSpec { Name = "n", Path = ItemPath.FromPathString("/sitecore/content"), Scope = scope, PhysicalPath = "/tmp/x" };
                spec.Rules.Add(rule);
                Assert.Contains(message, Assert.Throws<InvalidConfigurationException>(spec.Validate).Message);
            }

            // A rule path that repeats the root, /sitecore/content/a, counts as absolute; rule
            // paths must be relative to the root.
            AssertInvalid(TreeScope.ItemAndDescendants, new FilesystemTreeSpecRule { Path = ItemPath.FromPathString("/sitecore/content/a"), Scope = TreeRuleScope.Ignored }, "absolute path");
            AssertInvalid(TreeScope.ItemAndDescendants, new FilesystemTreeSpecRule { Path = new ItemPathMatch("/a*"), Scope = TreeRuleScope.SingleItem }, "cannot use wildcards");
            AssertInvalid(TreeScope.SingleItem, new FilesystemTreeSpecRule { Path = ItemPath.FromPathString("/a"), Scope = TreeRuleScope.Ignored }, "Rules cannot be applied to a single item");
            // The spec is named n, yet the alias content clashes, so the check compares against
            // the root item name taken from the path.
            AssertInvalid(TreeScope.ItemAndDescendants, new FilesystemTreeSpecRule { Path = ItemPath.FromPathString("/a"), Alias = "content" }, "same name as the root");
        }

        [Fact]
        public void ItemPath_ParsesRelatesAndComparesIgnoringCase()
        {
            var path = ItemPath.FromPathString("/sitecore/Content/home/");
            var root = ItemPath.FromPathString("/sitecore/content");

            // The trailing slash is dropped while the original casing is kept in the text.
            Assert.Equal("/sitecore/Content/home", path.ToPathString());
            Assert.Equal(3, path.Count);
            Assert.Equal("home", path.ItemName);
            Assert.Equal(new[] { "sitecore", "Content", "home" }, path.ToArray());
            Assert.Equal(root, path.CreateParentPath());
            Assert.Equal("/", ItemPath.FromPathString("/").ToPathString());
            Assert.Equal("/home", path.CreateRelativePathFrom(root).ToPathString());
            // A path relative to itself is empty (Count 0). A path outside the root gives null
            // instead.
            Assert.Equal(0, root.CreateRelativePathFrom(path.CreateParentPath()).Count);
            Assert.Null(root.CreateRelativePathFrom(path));
            // contents is not under content, so paths are compared segment by segment, not as
            // string prefixes.
            Assert.Null(ItemPath.FromPathString("/sitecore/contents").CreateRelativePathFrom(root));
            Assert.Equal(path, root.Concatenate(ItemPath.FromPathString("/HOME")));
            // Equality and hash codes ignore case, so paths differing only in case can share a
            // dictionary key.
            Assert.Equal(path.GetHashCode(), ItemPath.FromPathString("/SITECORE/content/HOME").GetHashCode());
            Assert.True(path.IsDescendantOrSelfOf(root));
            Assert.False(root.IsDescendantOrSelfOf(path));
            Assert.True(ItemPath.FromPathString("/wildcard/x").IsDescendantOrSelfOf(new ItemPathMatch("/WILD*")));
            // /WILD* matches the segment wildcard by prefix and ignoring case, but /wil is shorter
            // than the pattern and does not match.
            Assert.False(ItemPath.FromPathString("/wil").IsDescendantOrSelfOf(new ItemPathMatch("/wild*")));
        }

        /// <summary>
        /// New values are drawn on each run, so the tests depend only on the two ids differing, not
        /// on their values.
        /// </summary>
        private static readonly Guid Field1 = Guid.NewGuid(), Field2 = Guid.NewGuid();

        /// <summary>
        /// Each item has the title as a shared Field1 value and the text as an unversioned en
        /// Field2 value. Each listed number adds an en version whose Field1 holds "v{number}
        /// {title}".
        /// </summary>
        private static MutableItemData CreateItem(Guid id, string title, string text, params int[] versions)
        {
            var item = new MutableItemData(id, ItemPath.FromPathString("/sitecore/content/home"), Guid.Empty, Field1);
            item.SharedFields.Add(new MutableItemFieldValue { FieldId = Field1, Value = title });
            var unversioned = new MutableItemVersion { Language = "en" };
            unversioned.Fields.Add(new MutableItemFieldValue { FieldId = Field2, Value = text });
            item.UnversionedFields.Add(unversioned);
            foreach (var number in versions)
            {
                var version = new MutableItemVersion { Language = "en", VersionNumber = number };
                version.Fields.Add(new MutableItemFieldValue { FieldId = Field1, Value = $"v{number} {title}" });
                item.Versions.Add(version);
            }

            return item;
        }

        [Fact]
        public void ItemComparer_FindsFieldVersionAndTemplateChanges()
        {
            var id = Guid.NewGuid();
            var comparer = new ItemComparer();

            // The texts differ only in CRLF versus LF line endings, and the comparer is expected
            // to report no change.
            var same = comparer.Compare(CreateItem(id, "a", "x\r\ny", 1), CreateItem(id, "a", "x\ny", 1));
            Assert.Empty(same.ChangedSharedFields);
            Assert.Empty(same.ChangedUnversionedFields);
            Assert.Empty(same.ChangedVersions);
            Assert.False(same.IsTemplateChanged);

            var right = CreateItem(id, "b", "z", 2, 3);
            right.TemplateId = Field2;
            // Left has versions 1 and 2, right has versions 2 and 3: 1 is removed, 3 is added, and
            // 2 changed because its values are "v2 a" and "v2 b".
            var changed = comparer.Compare(CreateItem(id, "a", "x", 1, 2), right);
            Assert.True(changed.IsTemplateChanged);
            Assert.Equal("b", Assert.Single(changed.ChangedSharedFields).RightField.Value);
            Assert.Equal("z", Assert.Single(Assert.Single(changed.ChangedUnversionedFields).ChangedFields).RightField.Value);
            // The versions are sorted before comparing, so the order in which ChangedVersions
            // lists them is not part of the expectation.
            Assert.Equal(new[] { "1 removed", "2 changed", "3 added" }, changed.ChangedVersions
                .OrderBy(version => version.VersionNumber)
                .Select(version => $"{version.VersionNumber} {(version.LeftVersion == null ? "added" : version.RightVersion == null ? "removed" : "changed")}"));
            var both = changed.ChangedVersions.Single(version => version.LeftVersion != null && version.RightVersion != null);
            Assert.Equal(("v2 a", "v2 b"), (both.LeftVersion.Fields.Single().Value, both.RightVersion.Fields.Single().Value));
        }
    }
}
