/*
 * Settable holder pairing a language name with that language's field values. The client's JSON
 * settings create it for each IItemLanguage that is read.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Query
{
    [DebuggerDisplay("{Language}")]
    internal class ScItemLanguage : IItemLanguage
    {
        public IEnumerable<IItemFieldValue> Fields { get; set; }
        public string Language { get; set; }
    }
}
