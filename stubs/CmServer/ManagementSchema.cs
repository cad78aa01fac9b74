// Plain stand-in for the CM server's management API schema: the fields the client's queries use,
// answered from the ContentStore.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GraphQL;
using GraphQL.Types;
using GraphQLParser.AST;
using Newtonsoft.Json.Linq;
using Sitecore.ZalneVio.Serialization.Models;

namespace CmServer
{
    public class ManagementSchema : Schema
    {
        public ManagementSchema(ContentStore store)
        {
            Query = new ManagementQuery(store);
            Mutation = new ManagementMutation(store);
        }
    }

    /// <summary>
    /// Any JSON value, passed through as it is.
    /// </summary>
    public class JsonGraphType : ScalarGraphType
    {
        public JsonGraphType()
        {
            Name = "JSON";
        }

        public override object ParseValue(object value) => value;

        public override object Serialize(object value) => value;

        public override object ParseLiteral(GraphQLValue value) => value is GraphQLStringValue text ? (string)text.Value : null;
    }

    public class ManagementQuery : ObjectGraphType
    {
        public ManagementQuery(ContentStore store)
        {
            Name = "Query";
            var scope = new EnumerationGraphType { Name = "TreeScope" };
            foreach (var name in new[] { "SINGLE_ITEM", "ITEM_AND_CHILDREN", "ITEM_AND_DESCENDANTS" })
            {
                scope.Add(name, name);
            }

            Field<NonNullGraphType<ListGraphType<ItemGraphType>>>("serialize")
                .Argument<NonNullGraphType<StringGraphType>>("path")
                .Argument<NonNullGraphType<StringGraphType>>("database")
                .Argument(new NonNullGraphType(scope), "scope")
                .Argument<ListGraphType<StringGraphType>>("excludedFieldIds")
                .Resolve(context => store.Serialize(
                    context.GetArgument<string>("path"),
                    context.GetArgument<string>("database"),
                    context.GetArgument<string>("scope"),
                    context.GetArgument<List<string>>("excludedFieldIds")?.Select(Guid.Parse)));

            Field<HistoryGraphType>("history").Resolve(context => store);

            Field<ListGraphType<StringGraphType>>("listOfTargets").Resolve(context => store.Targets);

            Field<PublishingStatusGraphType>("publishingStatus")
                .Argument<StringGraphType>("id")
                .Resolve(context => store.GetPublishStatus(context.GetArgument<string>("id")));
        }
    }

    public class ManagementMutation : ObjectGraphType
    {
        public ManagementMutation(ContentStore store)
        {
            Name = "Mutation";
            var command = new EnumerationGraphType { Name = "ItemCommandType" };
            foreach (var name in new[] { "add_from_template", "update_item", "move_to_recycle_bin", "rename", "move_to_destination" })
            {
                command.Add(name, name);
            }

            var logLevel = new EnumerationGraphType { Name = "SerializationResultLogLevel" };
            foreach (var name in new[] { "trace", "debug", "information", "warning", "error", "critical", "none" })
            {
                logLevel.Add(name, name);
            }

            var input = new InputObjectGraphType { Name = "ItemCommand" };
            input.Field<NonNullGraphType<IdGraphType>>("itemID");
            input.Field<IdGraphType>("parentID");
            input.Field("command", new NonNullGraphType(command));
            input.Field<NonNullGraphType<StringGraphType>>("database");
            input.Field<NonNullGraphType<StringGraphType>>("data");

            Field<ListGraphType<CommandResultGraphType>>("executeSerializationCommands")
                .Argument(new NonNullGraphType(new ListGraphType(new NonNullGraphType(input))), "commands")
                .Argument(logLevel, "minimumLogLevel")
                .Resolve(context => store.Execute(context.GetArgument<List<object>>("commands").Cast<IDictionary<string, object>>()));

            Field<PublishingStatusGraphType>("publish")
                .Argument<StringGraphType>("path")
                .Argument<ListGraphType<StringGraphType>>("languages")
                .Argument<ListGraphType<StringGraphType>>("itemIds")
                .Argument<BooleanGraphType>("republish")
                .Argument<StringGraphType>("target")
                .Resolve(context => store.Publish(
                    context.GetArgument<string>("path"),
                    context.GetArgument<List<string>>("languages"),
                    context.GetArgument<List<string>>("itemIds"),
                    context.GetArgument<string>("target")));
        }
    }

    public class ItemGraphType : ObjectGraphType<ItemView>
    {
        public ItemGraphType()
        {
            Name = "SerializedItem";
            Field<IdGraphType>("id").Resolve(context => context.Source.Id);
            Field<IdGraphType>("parentId").Resolve(context => context.Source.ParentId);
            Field<IdGraphType>("templateId").Resolve(context => context.Source.TemplateId);
            Field<StringGraphType>("path").Resolve(context => context.Source.Path.ToPathString());
            Field<BooleanGraphType>("hasChildren").Resolve(context => context.Source.HasChildren);
            Field<StringGraphType>("dataSignature")
                .Argument<BooleanGraphType>("debug")
                .Resolve(context => context.Source.GetSignature(context.GetArgument<bool>("debug")));
            Field<JsonGraphType>("data").Resolve(context => ItemView.ToJson(context.Source));
        }
    }

    public class HistoryGraphType : ObjectGraphType<ContentStore>
    {
        public HistoryGraphType()
        {
            Name = "History";
            Field<LongGraphType>("currentTimestamp").Resolve(context => context.Source.GetHistory(long.MaxValue).Current);
            Field<ListGraphType<HistoryEntryGraphType>>("entries")
                .Argument<NonNullGraphType<StringGraphType>>("timestamp")
                .Resolve(context => context.Source.GetHistory(long.Parse(context.GetArgument<string>("timestamp"), CultureInfo.InvariantCulture)).Entries);
        }
    }

    public class HistoryEntryGraphType : ObjectGraphType<HistoryEntry>
    {
        public HistoryEntryGraphType()
        {
            Name = "HistoryEntry";
            Field<IdGraphType>("id").Resolve(context => context.Source.Id);
            Field<StringGraphType>("path").Resolve(context => context.Source.Path);
            Field<StringGraphType>("database").Resolve(context => context.Source.Database);
            Field<StringGraphType>("oldPath").Resolve(context => context.Source.OldPath);
            Field<StringGraphType>("changeType").Resolve(context => context.Source.ChangeType.ToString());
        }
    }

    public class CommandResultGraphType : ObjectGraphType<CommandResult>
    {
        public CommandResultGraphType()
        {
            Name = "SerializationCommandResult";
            var eventId = new ObjectGraphType { Name = "EventId" };
            eventId.Field<IntGraphType>("id").Resolve(context => 0);
            eventId.Field<StringGraphType>("name").Resolve(context => "CmServer");
            var message = new ObjectGraphType<(string LogLevel, string Message)> { Name = "SerializationMessage" };
            message.Field<StringGraphType>("logLevel").Resolve(context => context.Source.LogLevel);
            message.Field<StringGraphType>("message").Resolve(context => context.Source.Message);
            message.Field("eventID", eventId).Resolve(context => context.Source);

            Field<StringGraphType>("name").Resolve(context => context.Source.Name);
            Field<BooleanGraphType>("success").Resolve(context => context.Source.Success);
            Field("messages", new ListGraphType(message)).Resolve(context => context.Source.Messages);
        }
    }

    public class PublishingStatusGraphType : ObjectGraphType<PublishJob>
    {
        public PublishingStatusGraphType()
        {
            Name = "PublishingStatus";
            Field<StringGraphType>("id").Resolve(context => context.Source.Id);
            Field<LongGraphType>("processedCount").Resolve(context => context.Source.ProcessedCount);
            Field<IntGraphType>("stateCode").Resolve(context => context.Source.StateCode);
            Field<StringGraphType>("stateName").Resolve(context => context.Source.StateCode switch { PublishJob.Completed => "Completed", PublishJob.Running => "Running", PublishJob.Failed => "Failed", _ => "Unknown" });
        }
    }
}
