/*
 * Mutable language record. The copying constructor snapshots the source fields into an array but
 * keeps the same field objects.
 */
using Sitecore.ZalneVio.Serialization.Models;
using System.Collections.Generic;
using System.Linq;

namespace Sitecore.ZalneVio.Serialization.Client.Filtering
{
    public class ProxyItemLanguage : IItemLanguage
    {
        public ProxyItemLanguage(IItemLanguage baseLanguage)
        {
            Fields = baseLanguage.Fields.ToArray();
            Language = baseLanguage.Language;
        }

        /// <summary>
        /// Starts with an empty field sequence rather than null.
        /// </summary>
        public ProxyItemLanguage(string language)
        {
            Language = language;
            Fields = Enumerable.Empty<IItemFieldValue>();
        }

        public virtual IEnumerable<IItemFieldValue> Fields { get; set; }
        public virtual string Language { get; set; }
    }
}
