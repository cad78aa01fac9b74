/*
 * Settable holder for one item version: its language, version number and field values. The
 * client's JSON settings create it for each IItemVersion that is read.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc.Query
{
    [DebuggerDisplay("{Language}#{VersionNumber}")]
    internal class ScItemVersion : IItemVersion
    {
        public IEnumerable<IItemFieldValue> Fields { get; set; }
        public string Language { get; set; }
        public int VersionNumber { get; set; }
    }
}
