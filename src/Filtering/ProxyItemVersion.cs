/*
 * Mutable version record. Copying wraps every source field in a new ProxyFieldValue, so edits to
 * these fields leave the source version's field objects unchanged.
 */
using Sitecore.ZalneVio.Serialization.Models;
using System.Collections.Generic;
using System.Linq;

namespace Sitecore.ZalneVio.Serialization.Client.Filtering
{
    public class ProxyItemVersion : IItemVersion
    {
        public ProxyItemVersion(IItemVersion versionToProxy)
        {
            VersionNumber = versionToProxy.VersionNumber;
            Language = versionToProxy.Language;
            Fields = versionToProxy.Fields.Select(field => new ProxyFieldValue(field)).ToArray();
        }

        /// <summary>
        /// Starts with an empty List, but Fields is exposed as IEnumerable.
        /// </summary>
        public ProxyItemVersion(string language, int versionNumber)
        {
            Language = language;
            VersionNumber = versionNumber;
            Fields = new List<ProxyFieldValue>();
        }

        public virtual IEnumerable<IItemFieldValue> Fields { get; set; }
        public virtual string Language { get; set; }
        public virtual int VersionNumber { get; set; }
    }
}
