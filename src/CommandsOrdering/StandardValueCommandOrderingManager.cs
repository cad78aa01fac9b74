/*
 * Moves create commands whose source item path contains "__Standard Values" to the end of the
 * list, after all other commands, keeping relative order within both groups.
 */
using System.Collections.Generic;
using System.Linq;
using Sitecore.ZalneVio.Serialization.Client.CommandsOrdering.Interfaces;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;

namespace Sitecore.ZalneVio.Serialization.Client.CommandsOrdering
{
  public class StandardValueCommandOrderingManager : ICommandOrderingManager
  {
    private const string _standardValuesName = "__Standard Values";

    public List<IItemCommand> SetOrdering(List<IItemCommand> commands)
    {
      // This is a substring match on the whole path string, so a create command for any item under
      // a standard values item also matches and is moved.
      List<IItemCommand> standardValueItems = commands.Where(command => command is CreateCommand && command.SourceItem.Value.Path.ToPathString().Contains(_standardValuesName)).ToList();
      commands = commands.Except(standardValueItems).ToList();
      commands.AddRange(standardValueItems);

      return commands;
    }
  }
}
