/*
 * Holds a module's include trees, excluded fields and path; both lists read as empty when set to
 * null, so callers can iterate them without null checks.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;

namespace Sitecore.ZalneVio.Serialization.Client.Configuration
{
  public class SerializationModuleConfigurationItems
  {
    private IList<FilesystemTreeSpec> _includes = new List<FilesystemTreeSpec>();
    private IList<FieldFilter> _excludedFields = new List<FieldFilter>();

    public string Path { get; set; }

    /// <summary>
    /// The annotations require at least one include for data-annotation validation, although the
    /// getter itself returns an empty list.
    /// </summary>
    [Required]
    [MinLength(1)]
    public IList<FilesystemTreeSpec> Includes
    {
      get => _includes ?? (_includes = new List<FilesystemTreeSpec>());
      set => _includes = value;
    }

    public IList<FieldFilter> ExcludedFields
    {
      get => _excludedFields ?? (_excludedFields = new List<FieldFilter>());
      set => _excludedFields = value;
    }
  }
}
