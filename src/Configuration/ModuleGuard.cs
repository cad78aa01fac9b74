using Sitecore.ZalneVio.Configuration.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Configuration
{
    public class ModuleGuardResult
    {
        public ModuleGuardResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; }

        public string Message { get; }
    }

    /// <summary>
    /// Decides whether a module takes part in a sync in the given direction (null when the sync
    /// is not between a server and files).
    /// </summary>
    public interface IModuleGuard
    {
        ModuleGuardResult IsAllowed(SerializationModuleConfiguration module, SyncDirection? direction);
    }

    /// <summary>
    /// A module without item includes has nothing to sync in any direction, so it is skipped.
    /// </summary>
    public class ModuleGuard : IModuleGuard
    {
        public ModuleGuardResult IsAllowed(SerializationModuleConfiguration module, SyncDirection? direction)
        {
            if (module.Items == null || module.Items.Includes.Count == 0)
            {
                return new ModuleGuardResult(false, $"Module {module.Namespace} has no item includes and was skipped.");
            }

            return new ModuleGuardResult(true, null);
        }
    }
}
