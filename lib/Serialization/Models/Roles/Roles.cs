using System.Collections.Generic;
using Sitecore.ZalneVio.Configuration;

namespace Sitecore.ZalneVio.Serialization.Models.Roles
{
    /// <summary>
    /// A security role: its name and the roles it is a member of.
    /// </summary>
    public interface IRoleData
    {
        string RoleName { get; }

        IEnumerable<string> MemberOfRoles { get; }
    }

    public class SerializedRoleData : IRoleData
    {
        public string RoleName { get; set; }

        public List<string> MemberOfRoles { get; set; } = new List<string>();

        IEnumerable<string> IRoleData.MemberOfRoles => MemberOfRoles;
    }

    /// <summary>
    /// Selects roles of a module: a domain and a role name pattern (wildcards allowed).
    /// </summary>
    public class RolePredicateItem
    {
        public string Domain { get; set; }

        public string Pattern { get; set; }

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Domain))
            {
                throw new InvalidConfigurationException($"Role predicate {this} has no domain.");
            }

            if (string.IsNullOrWhiteSpace(Pattern))
            {
                throw new InvalidConfigurationException($"Role predicate {this} has no pattern.");
            }
        }

        public override string ToString() => $"{Domain}\\{Pattern}";
    }
}
