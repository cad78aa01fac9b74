using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.Query;

namespace Sitecore.ZalneVio.Serialization.Client.Execution.Commands
{
    public interface IDetailedInfoCommand
    {
        IEnumerable<(LogLevel, string)> ToDetails();
    }

    /// <summary>
    /// A change to one item (create, update, move, rename, recycle).
    /// </summary>
    public interface IItemCommand : IDetailedInfoCommand
    {
        IItemTreeNode SourceItem { get; }

        ConsoleColor DisplayColorHint { get; }
    }

    /// <summary>
    /// One part of an item update (a field, a version, the template).
    /// </summary>
    public interface IUpdateItemCommand : IDetailedInfoCommand
    {
    }
}
