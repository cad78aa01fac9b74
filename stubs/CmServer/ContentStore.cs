// Plain stand-in for the CM server's content databases: items in memory, loaded from a seed file,
// changed by the client's serialization commands, with a change history and publishing. It keeps
// no users, roles, templates' standard values or workflows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Sitecore.ZalneVio.Serialization.Models;
using Sitecore.ZalneVio.Serialization.Models.Mutable;

namespace CmServer
{
    public class ContentStore
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, Dictionary<Guid, MutableItemData>> _databases = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _targets = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<(long Timestamp, HistoryEntry Entry)> _history = new();
        private readonly Dictionary<string, PublishJob> _publishes = new();
        private long _timestamp = DateTime.UtcNow.Ticks;

        public static ContentStore Load(string seedFile)
        {
            var seed = JObject.Parse(File.ReadAllText(seedFile));
            var store = new ContentStore();
            foreach (var target in (JObject)seed["publishingTargets"] ?? new JObject())
            {
                store._targets[target.Key] = (string)target.Value;
            }

            foreach (var database in (JObject)seed["databases"])
            {
                var items = store._databases[database.Key] = new Dictionary<Guid, MutableItemData>();
                foreach (JObject json in (JArray)database.Value)
                {
                    items.TryGetValue((Guid?)json["parentId"] ?? Guid.Empty, out var parent);
                    var item = ParseItem(json, parent);
                    items.Add(item.Id, item);
                }
            }

            return store;
        }

        public IReadOnlyList<string> Targets
        {
            get { lock (_lock) return _targets.Keys.ToList(); }
        }

        /// <summary>
        /// The item (by path or ID) first, then its children or all its descendants, with the
        /// excluded fields left out. Unknown items give an empty list.
        /// </summary>
        public IReadOnlyList<ItemView> Serialize(string pathOrId, string database, string scope, IEnumerable<Guid> excludedFieldIds)
        {
            lock (_lock)
            {
                var excluded = new HashSet<Guid>(excludedFieldIds ?? Enumerable.Empty<Guid>());
                var root = Find(database, pathOrId);
                if (root == null)
                {
                    return Array.Empty<ItemView>();
                }

                var results = new List<MutableItemData> { root };
                if (scope == "ITEM_AND_CHILDREN")
                {
                    results.AddRange(root.Children);
                }
                else if (scope == "ITEM_AND_DESCENDANTS")
                {
                    results = SelfAndDescendants(root);
                }

                return results.Select(item => new ItemView(item, excluded)).ToList();
            }
        }

        public (long Current, IReadOnlyList<HistoryEntry> Entries) GetHistory(long after)
        {
            lock (_lock)
            {
                return (_timestamp, _history.Where(entry => entry.Timestamp > after).Select(entry => entry.Entry).ToList());
            }
        }

        /// <summary>
        /// Applies each command in order and answers one result per command.
        /// </summary>
        public IReadOnlyList<CommandResult> Execute(IEnumerable<IDictionary<string, object>> commands)
        {
            lock (_lock)
            {
                return commands.Select(ExecuteCommand).ToList();
            }
        }

        /// <summary>
        /// Copies the item at the path and its descendants (or only the given items) from master into
        /// the target's database, in the given languages or all of them. A publish to an unknown
        /// target fails.
        /// </summary>
        public PublishJob Publish(string path, IReadOnlyCollection<string> languages, IReadOnlyCollection<string> itemIds, string target)
        {
            lock (_lock)
            {
                target ??= _targets.Keys.First();
                if (!_targets.TryGetValue(target, out var targetDatabase))
                {
                    return new PublishJob { Id = Guid.NewGuid().ToString("N"), StateCode = PublishJob.Failed };
                }

                var items = itemIds != null && itemIds.Count > 0
                    ? itemIds.Select(id => Find("master", id)).Where(item => item != null).ToList()
                    : Find("master", path) is { } root ? SelfAndDescendants(root) : new List<MutableItemData>();

                var copied = items.Count(item => CopyTo(item, targetDatabase, languages));
                var job = new PublishJob { Id = Guid.NewGuid().ToString("N"), ProcessedCount = copied };
                _publishes[job.Id] = job;
                return job;
            }
        }

        /// <summary>
        /// A publish is reported running when started and completed when its status is asked;
        /// an unknown ID is in state unknown.
        /// </summary>
        public PublishJob GetPublishStatus(string id)
        {
            lock (_lock)
            {
                if (id == null || !_publishes.TryGetValue(id, out var job))
                {
                    return new PublishJob { Id = id, StateCode = PublishJob.Unknown };
                }

                job.StateCode = job.StateCode == PublishJob.Failed ? PublishJob.Failed : PublishJob.Completed;
                return job;
            }
        }

        private CommandResult ExecuteCommand(IDictionary<string, object> command)
        {
            var name = $"{command["command"]} {command["itemID"]}";
            try
            {
                var database = (string)command["database"];
                var itemId = Guid.Parse(command["itemID"].ToString());
                var data = JToken.Parse((string)command["data"]);
                var items = GetDatabase(database);
                items.TryGetValue(itemId, out var item);
                if (!"add_from_template".Equals(command["command"]) && item == null)
                {
                    return CommandResult.Failed(name, $"Item {itemId} does not exist in {database}.");
                }

                switch ((string)command["command"])
                {
                    case "add_from_template":
                        if (item != null)
                        {
                            return CommandResult.Failed(name, $"Item {itemId} already exists in {database}.");
                        }

                        if (!items.TryGetValue(Guid.Parse(command["parentID"].ToString()), out var parent))
                        {
                            return CommandResult.Failed(name, $"Parent {command["parentID"]} of {itemId} does not exist in {database}.");
                        }

                        item = ParseItem((JObject)data, parent);
                        items.Add(item.Id, item);
                        Record(database, item, HistoryActions.Add, null);
                        return CommandResult.Succeeded(name, $"Created {item.Path}.");
                    case "update_item":
                        foreach (JObject update in (JArray)data)
                        {
                            ApplyUpdate(item, (string)update["command"], update["data"]);
                        }

                        Record(database, item, HistoryActions.Update, null);
                        return CommandResult.Succeeded(name, $"Updated {item.Path}.");
                    // The item and all its descendants are removed from the store for good here,
                    // so they cannot be restored, unlike Sitecore, which moves recycled items into
                    // its Recycle Bin archive, from which they can be restored.
                    case "move_to_recycle_bin":
                        var removed = SelfAndDescendants(item);

                        var path = item.Path;
                        item.Parent?.RemoveChild(item);
                        removed.ForEach(gone => items.Remove(gone.Id));
                        _history.Add((++_timestamp, new HistoryEntry { Id = itemId, Path = path.ToPathString(), Database = database, ChangeType = HistoryActions.Delete }));
                        return CommandResult.Succeeded(name, $"Recycled {path} and {removed.Count - 1} descendants.");
                    case "rename":
                        var oldPath = item.Path;
                        item.Name = (string)data;
                        Record(database, item, HistoryActions.Rename, oldPath);
                        return CommandResult.Succeeded(name, $"Renamed {oldPath} to {item.Name}.");
                    case "move_to_destination":
                        if (!items.TryGetValue((Guid)data, out var destination))
                        {
                            return CommandResult.Failed(name, $"Destination {data} does not exist in {database}.");
                        }

                        var movedFrom = item.Path;
                        destination.AddChild(item);
                        Record(database, item, HistoryActions.Move, movedFrom);
                        return CommandResult.Succeeded(name, $"Moved {movedFrom} to {item.Path}.");
                    default:
                        return CommandResult.Failed(name, $"Unknown command {command["command"]}.");
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is InvalidCastException || ex is KeyNotFoundException || ex is Newtonsoft.Json.JsonException || ex is ArgumentException)
            {
                return CommandResult.Failed(name, ex.Message);
            }
        }

        /// <summary>
        /// The item, then everything below it, breadth first.
        /// </summary>
        private static List<MutableItemData> SelfAndDescendants(MutableItemData item)
        {
            var results = new List<MutableItemData> { item };
            for (var i = 0; i < results.Count; i++)
            {
                results.AddRange(results[i].Children);
            }

            return results;
        }

        private static void ApplyUpdate(MutableItemData item, string command, JToken data)
        {
            switch (command)
            {
                case "change_template":
                    item.TemplateId = (Guid)data;
                    return;
                case "remove_version":
                    item.Versions.RemoveAll(version => version.Language == (string)data["language"] && version.VersionNumber == (int)data["version"]);
                    return;
                case "reset_field":
                case "update_field":
                    var fields = GetFieldList(item, (string)data["language"], (int?)data["version"]);
                    var fieldId = (Guid)data["fieldId"];
                    var nameHint = fields.FirstOrDefault(field => field.FieldId == fieldId)?.NameHint;
                    fields.RemoveAll(field => field.FieldId == fieldId);
                    if (command == "update_field")
                    {
                        fields.Add(new MutableItemFieldValue { FieldId = fieldId, NameHint = nameHint, Value = (string)data["value"], BlobId = (Guid?)data["blobId"] });
                    }

                    return;
                default:
                    throw new InvalidOperationException($"Unknown update command {command}.");
            }
        }

        /// <summary>
        /// Shared fields without a language, unversioned ones with a language, versioned ones with
        /// both; a version the item lacks is added.
        /// </summary>
        private static List<IItemFieldValue> GetFieldList(MutableItemData item, string language, int? version)
        {
            if (language == null)
            {
                return item.SharedFields;
            }

            IList<IItemLanguage> list = version == null ? item.UnversionedFields : item.Versions.Cast<IItemLanguage>().ToList();
            var entry = list.Cast<MutableItemVersion>().FirstOrDefault(candidate => candidate.Language == language && candidate.VersionNumber == (version ?? 0));
            if (entry == null)
            {
                entry = new MutableItemVersion { Language = language, VersionNumber = version ?? 0 };
                if (version == null)
                {
                    item.UnversionedFields.Add(entry);
                }
                else
                {
                    item.Versions.Add(entry);
                }
            }

            return entry.Fields;
        }

        private bool CopyTo(MutableItemData source, string database, IReadOnlyCollection<string> languages)
        {
            bool Unpublished(IItemLanguage language) => languages != null && languages.Count > 0 && !languages.Contains(language.Language, StringComparer.OrdinalIgnoreCase);
            var items = GetDatabase(database);
            var fresh = ParseItem(ItemView.ToJson(new ItemView(source, new HashSet<Guid>())), null);
            fresh.UnversionedFields.RemoveAll(Unpublished);
            fresh.Versions.RemoveAll(Unpublished);
            if (!items.TryGetValue(source.Id, out var copy))
            {
                if (!items.TryGetValue(source.ParentId, out var parent))
                {
                    return false;
                }

                parent.AddChild(fresh);
                items.Add(fresh.Id, fresh);
                Record(database, fresh, HistoryActions.Add, null);
                return true;
            }

            if (copy.ParentId != source.ParentId && items.TryGetValue(source.ParentId, out var newParent))
            {
                newParent.AddChild(copy);
            }

            copy.Name = fresh.Name;
            copy.TemplateId = fresh.TemplateId;
            copy.SharedFields.Clear();
            copy.SharedFields.AddRange(fresh.SharedFields);
            copy.UnversionedFields.RemoveAll(language => !Unpublished(language));
            copy.UnversionedFields.AddRange(fresh.UnversionedFields);
            copy.Versions.RemoveAll(version => !Unpublished(version));
            copy.Versions.AddRange(fresh.Versions);
            Record(database, copy, HistoryActions.Update, null);
            return true;
        }

        private void Record(string database, MutableItemData item, HistoryActions action, ItemPath oldPath)
        {
            _history.Add((++_timestamp, new HistoryEntry { Id = item.Id, Path = item.Path.ToPathString(), OldPath = oldPath?.ToPathString(), Database = database, ChangeType = action }));
        }

        private Dictionary<Guid, MutableItemData> GetDatabase(string database)
        {
            return _databases.TryGetValue(database ?? string.Empty, out var items) ? items : throw new InvalidOperationException($"Unknown database {database}.");
        }

        private MutableItemData Find(string database, string pathOrId)
        {
            var items = GetDatabase(database);
            if (Guid.TryParse(pathOrId, out var id))
            {
                return items.TryGetValue(id, out var byId) ? byId : null;
            }

            var path = ItemPath.FromPathString(pathOrId);
            return items.Values.FirstOrDefault(item => item.Path.Equals(path));
        }

        /// <summary>
        /// Reads an item in the shape the client sends and the seed file holds.
        /// </summary>
        private static MutableItemData ParseItem(JObject json, MutableItemData parent)
        {
            var name = (string)json["name"] ?? ItemPath.FromPathString((string)json["path"]).ItemName;
            var item = new MutableItemData((Guid)json["id"], (parent?.Path ?? ItemPath.Root).Concatenate(name), Guid.Empty, (Guid)json["templateId"])
            {
                BranchId = (Guid?)json["branchId"] ?? Guid.Empty,
            };
            parent?.AddChild(item);
            item.SharedFields.AddRange(ParseFields(json["sharedFields"]));
            foreach (var language in (JArray)json["unversionedFields"] ?? new JArray())
            {
                var entry = new MutableItemVersion { Language = (string)language["language"] };
                entry.Fields.AddRange(ParseFields(language["fields"]));
                item.UnversionedFields.Add(entry);
            }

            foreach (var version in (JArray)json["versions"] ?? new JArray())
            {
                var entry = new MutableItemVersion { Language = (string)version["language"], VersionNumber = (int)version["versionNumber"] };
                entry.Fields.AddRange(ParseFields(version["fields"]));
                item.Versions.Add(entry);
            }

            return item;
        }

        private static IEnumerable<IItemFieldValue> ParseFields(JToken fields)
        {
            return ((JArray)fields ?? new JArray()).Select(field => new MutableItemFieldValue
            {
                FieldId = (Guid)(field["fieldId"] ?? field["id"]),
                NameHint = (string)field["nameHint"],
                Value = (string)field["value"] ?? string.Empty,
                BlobId = (Guid?)field["blobId"],
            }).ToList<IItemFieldValue>();
        }
    }

    /// <summary>
    /// An item as the management API answers it: the excluded fields left out.
    /// </summary>
    public class ItemView : ItemDecorator
    {
        private readonly ISet<Guid> _excluded;

        public ItemView(IItemData item, ISet<Guid> excluded) : base(item)
        {
            _excluded = excluded;
        }

        public bool HasChildren => ((MutableItemData)InnerItem).Children.Count > 0;

        public override IEnumerable<IItemFieldValue> SharedFields => Filter(base.SharedFields);

        public override IEnumerable<IItemLanguage> UnversionedFields => base.UnversionedFields.Select(language => Copy(language, 0));

        public override IEnumerable<IItemVersion> Versions => base.Versions.Select(version => Copy(version, version.VersionNumber));

        public string GetSignature(bool debug)
        {
            var signatureBase = ItemSignatureGenerator.CreateDataSignatureBase(this, false);
            return debug ? signatureBase : ItemSignatureGenerator.CreateSignature(signatureBase);
        }

        public static JObject ToJson(IItemData item)
        {
            JArray Fields(IEnumerable<IItemFieldValue> fields) => new JArray(fields.Select(field => new JObject
            {
                ["fieldId"] = field.FieldId,
                ["nameHint"] = field.NameHint,
                ["value"] = field.Value,
                ["blobId"] = field.BlobId,
            }));

            return new JObject
            {
                ["id"] = item.Id,
                ["parentId"] = item.ParentId,
                ["templateId"] = item.TemplateId,
                ["path"] = item.Path.ToPathString(),
                ["name"] = item.Name,
                ["branchId"] = item.BranchId,
                ["sharedFields"] = Fields(item.SharedFields),
                ["unversionedFields"] = new JArray(item.UnversionedFields.Select(language => new JObject { ["language"] = language.Language, ["fields"] = Fields(language.Fields) })),
                ["versions"] = new JArray(item.Versions.Select(version => new JObject { ["language"] = version.Language, ["versionNumber"] = version.VersionNumber, ["fields"] = Fields(version.Fields) })),
            };
        }

        private IEnumerable<IItemFieldValue> Filter(IEnumerable<IItemFieldValue> fields) => fields.Where(field => !_excluded.Contains(field.FieldId)).ToList();

        private MutableItemVersion Copy(IItemLanguage language, int versionNumber)
        {
            var copy = new MutableItemVersion { Language = language.Language, VersionNumber = versionNumber };
            copy.Fields.AddRange(Filter(language.Fields));
            return copy;
        }
    }

    public class CommandResult
    {
        public string Name { get; set; }

        public bool Success { get; set; }

        public List<(string LogLevel, string Message)> Messages { get; } = new();

        public static CommandResult Succeeded(string name, string message) => new CommandResult { Name = name, Success = true, Messages = { ("information", message) } };

        public static CommandResult Failed(string name, string message) => new CommandResult { Name = name, Success = false, Messages = { ("error", message) } };
    }

    public class PublishJob
    {
        public const int Unknown = 0, Running = 2, Completed = 3, Failed = 4;

        public string Id { get; set; }

        public long ProcessedCount { get; set; }

        public int StateCode { get; set; } = Running;
    }
}
