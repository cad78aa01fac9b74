/*
 * Reads and writes a role file: a '---' marker, a Role key with the role name, a MemberOf key,
 * then one '- Role: name' entry per parent role. Reading pulls keys in that order through
 * YamlReader; writing mirrors it through YamlWriter.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Serialization.Models.Roles;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml
{
    /// <summary>
    /// A role as YAML: its name and the roles it is a member of.
    /// </summary>
    public class YamlRoleSerializationFormatter : IRoleSerializationFormatter
    {
        public async Task<IRoleData> ReadSerializedRole(Stream dataStream, string serializedRoleId)
        {
            try
            {
                using var reader = new YamlReader(dataStream, 4096);
                if (!await reader.AdvanceToNextYamlDocumentAsync().ConfigureAwait(false))
                {
                    throw new InvalidOperationException("The file holds no YAML document ('---').");
                }

                var role = new SerializedRoleData { RoleName = await reader.ReadExpectedMapAsync("Role").ConfigureAwait(false) };
                // MemberOf is optional; the loop takes Role entries until the next line has
                // another key, is a '---' or the file ends.
                if ((await reader.ReadOptionalMapAsync("MemberOf").ConfigureAwait(false)).Success)
                {
                    (bool Success, string Value) member;
                    while ((member = await reader.ReadOptionalMapAsync("Role").ConfigureAwait(false)).Success)
                    {
                        role.MemberOfRoles.Add(member.Value);
                    }
                }

                return role;
            }
            catch (InvalidOperationException ex)
            {
                // Parse failures from the reader are InvalidOperationException, so this wraps them
                // with the role ID for the message.
                throw new YamlFormatException($"{serializedRoleId} is not a valid serialized role: {ex.Message}", ex);
            }
        }

        public async Task WriteSerializedRole(IRoleData roleData, Stream outputStream)
        {
            using var writer = new YamlWriter(outputStream, 4096);
            await writer.WriteBeginNewDocumentAsync().ConfigureAwait(false);
            await writer.WriteMapAsync("Role", roleData.ThrowIfNull(nameof(roleData)).RoleName).ConfigureAwait(false);
            await writer.WriteMapAsync("MemberOf").ConfigureAwait(false);
            // At the top level the content column is 0, so entries are written flush left:
            // 'MemberOf:' then '- Role: a'.
            writer.IncreaseIndent();
            foreach (var member in roleData.MemberOfRoles)
            {
                await writer.WriteBeginListItemAsync("Role", member).ConfigureAwait(false);
            }

            writer.DecreaseIndent();
        }
    }
}
