using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Serialization.Models;
using Sitecore.ZalneVio.Serialization.Models.Roles;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting
{
    public interface ISerializationFormatter
    {
        /// <summary>
        /// The file extension, with the dot.
        /// </summary>
        string Extension { get; }

        /// <param name="position">the file's last write time in UTC ticks, kept as LastModified</param>
        Task<IFilesystemItemData> ReadSerializedItem(Stream dataStream, string serializedItemId, long position, CancellationToken cancellationToken = default);

        Task WriteSerializedItem(IItemData itemData, Stream outputStream, CancellationToken cancellationToken = default);
    }

    public interface IRoleSerializationFormatter
    {
        Task<IRoleData> ReadSerializedRole(Stream dataStream, string serializedRoleId);

        Task WriteSerializedRole(IRoleData roleData, Stream outputStream);
    }
}
