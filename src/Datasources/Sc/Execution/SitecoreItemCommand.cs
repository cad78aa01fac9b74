/*
 * One update step inside an UpdateItem command: the step kind plus its data, either a string
 * dictionary or a template ID.
 */
using Sitecore.ZalneVio.Serialization.Execution;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Execution
{
    internal class SitecoreItemCommand
    {
        public SitecoreItemCommand(ItemUpdateCommands command, object data)
        {
            Command = command;
            Data = data;
        }
        public ItemUpdateCommands Command { get; }
        public object Data { get; }
    }
}
