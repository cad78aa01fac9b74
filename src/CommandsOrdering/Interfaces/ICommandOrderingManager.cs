/*
 * Two contracts that take a list of item commands and hand back a list in run order;
 * implementations choose the rule.
 */
using System.Collections.Generic;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;

namespace Sitecore.ZalneVio.Serialization.Client.CommandsOrdering.Interfaces
{
    public interface ICommandOrderingManager
    {
        List<IItemCommand> SetOrdering(List<IItemCommand> commands);
    }

    public interface ICommandsOrderingProvider
    {
        List<IItemCommand> SetOrdering(List<IItemCommand> commands);
    }
}
