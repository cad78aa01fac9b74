/*
 * A filesystem-backed subtree definition. It adds a database, a name and a maximum relative path
 * length to TreeSpec, plus a physical folder that is computed when the configuration is read
 * rather than taken from JSON. Its validation requires all three strings to be non-blank and
 * rejects duplicate rule aliases.
 */
using Newtonsoft.Json;
using Sitecore.ZalneVio.Configuration;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration
{
  public class FilesystemTreeSpec : TreeSpec
  {
    /// <summary>
    /// Defaults to "master" when the JSON omits it; an explicit blank value still fails Validate.
    /// </summary>
    public string Database { get; set; } = "master";

    public int? MaxRelativePathLength { get; set; }

    [Required]
    public string Name { get; set; }

    /// <summary>
    /// Excluded from JSON both ways: it is derived from the configuration file locations when the
    /// configuration is read, not stored in the file.
    /// </summary>
    [JsonIgnore]
    public string PhysicalPath { get; set; }

    public override void Validate()
    {
      base.Validate();
      if (string.IsNullOrWhiteSpace(this.Name))
        throw new InvalidConfigurationException(string.Format("Subtree {0} (Path: {1}) was null or empty.", "Name", this.Path));
      if (string.IsNullOrWhiteSpace(this.Database))
        throw new InvalidConfigurationException(string.Format("Subtree {0} (Path: {1}): {2} was null or empty.", this.Name, this.Path, "Database"));
      if (string.IsNullOrWhiteSpace(this.PhysicalPath))
        throw new InvalidConfigurationException(string.Format("Subtree {0} (Path: {1}) {2} was null or empty.", this.Name, this.Path, "PhysicalPath"));
      if (this.Rules == null)
        return;
      // Aliases are compared ignoring case, so "Media" and "media" in two rules count as
      // duplicates. Rules without an alias are skipped and never conflict.
      HashSet<string> aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (FilesystemTreeSpecRule rule in this.Rules)
      {
        if (!string.IsNullOrWhiteSpace(rule.Alias))
        {
          if (aliases.Contains(rule.Alias))
            throw new InvalidConfigurationException(string.Format("Subtree {0} (Path: {1}) found duplicate path alias '{2}' which was already defined in another rule, in rule {3}.", this.Name, this.Path, rule.Alias, rule.Path));
          aliases.Add(rule.Alias);
        }
      }
    }
  }
}
