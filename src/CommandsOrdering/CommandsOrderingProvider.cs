/*
 * Reorders a list of item commands by running it through each injected ordering manager in
 * enumeration order, so every manager receives the previous manager's output and the last
 * manager's output is returned.
 */
using System.Collections.Generic;
using System.Linq;
using Sitecore.ZalneVio.Serialization.Client.CommandsOrdering.Interfaces;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;

namespace Sitecore.ZalneVio.Serialization.Client.CommandsOrdering
{
  public class CommandsOrderingProvider : ICommandsOrderingProvider
  {
    private readonly IEnumerable<ICommandOrderingManager> _commandOrderingManager;

    public CommandsOrderingProvider(IEnumerable<ICommandOrderingManager> commandOrderingManager)
    {
      _commandOrderingManager = commandOrderingManager;
    }

    public List<IItemCommand> SetOrdering(List<IItemCommand> commands)
    {
      // With no managers, Aggregate returns the input list instance unchanged, so the order of the
      // injected managers fully decides the final ordering.
      return _commandOrderingManager.Aggregate(commands, (current, manager) => manager.SetOrdering(current));
    }
  }
}
