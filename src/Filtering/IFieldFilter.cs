using System;
using System.Collections.Generic;

namespace Sitecore.ZalneVio.Serialization.Client.Filtering
{
    public interface IFieldFilter
    {
        bool Includes(Guid fieldId);
    }

    /// <summary>
    /// A field filter that can list the fields it excludes.
    /// </summary>
    public interface IEnumerableFieldFilter
    {
        IEnumerable<Guid> Excludes { get; }
    }
}
