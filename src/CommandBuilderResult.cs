/*
 * Result of building item commands for one subtree: the commands found, the subtree they cover and
 * how many nodes were visited. Commands and subtree are required, while any node count is
 * accepted.
 */
using System;
using System.Collections.Generic;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;

namespace Sitecore.ZalneVio.Serialization.Client
{
  public class CommandBuilderResult
  {
    /// <summary>
    /// Null commands or a null subtree throws ArgumentNullException, so both properties are never
    /// null after construction.
    /// </summary>
    internal CommandBuilderResult(TreeSpec subtree, IList<IItemCommand> commands, long nodesProcessed)
    {
      Commands = commands ?? throw new ArgumentNullException(nameof(commands));
      Subtree = subtree ?? throw new ArgumentNullException(nameof(subtree));
      NodesProcessed = nodesProcessed;
    }

    public IList<IItemCommand> Commands { get; }
    public long NodesProcessed { get; }
    public TreeSpec Subtree { get; }
  }
}
