/*
 * Logs one discovered command as several lines, taken in order from the command's ToDetails
 * output.
 */
using GraphQL.Client;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json.Linq;

using Sitecore.ZalneVio.Client.Logging;
using Sitecore.ZalneVio.Serialization.Client.Execution.Commands;

namespace Sitecore.ZalneVio.Serialization.Client
{
  public class CommandPrinter
  {
    public static void PrintDiscoveredCommand(IItemCommand command, ILogger logger)
    {
      var firstLine = true;
      // The first detail goes to the console with the command's color hint, and its own log level
      // is ignored. Later details keep their levels, and a command with no details logs nothing.
      foreach ((LogLevel logLevel, string message) in command.ToDetails())
      {
        if (firstLine)
        {
          logger.LogConsoleInformation(message, command.DisplayColorHint);
        }
        else
        {
          logger.Log(logLevel, message);
        }
        firstLine = false;
      }
    }
  }
}
