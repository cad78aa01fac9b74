/*
 * Moves every CreateCommand to the front of the command list, keeping their relative order and the
 * relative order of the remaining commands.
 */
using System.Collections.Generic;
using System.Linq;
using Sitecore.ZalneVio.Serialization.Client.CommandsOrdering.Interfaces;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;

namespace Sitecore.ZalneVio.Serialization.Client.CommandsOrdering
{
  public class CreateCommandOrderingManager : ICommandOrderingManager
  {
    public List<IItemCommand> SetOrdering(List<IItemCommand> commands)
    {
      List<IItemCommand> createCommands = commands.Where(command => command is CreateCommand).ToList();

      // Except yields distinct elements, so a non-create command listed twice appears only once
      // afterwards, while duplicate create commands are kept.
      commands = commands.Except(createCommands).ToList();

      createCommands.AddRange(commands);

      return createCommands.ToList();
    }
  }
}
