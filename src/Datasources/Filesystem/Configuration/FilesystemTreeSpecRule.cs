/*
 * A tree rule that may carry a path alias. A rule without an alias is validated as an ordinary
 * rule. An aliased rule must have no scope, must target a single path rather than a match pattern,
 * may use only letters, digits, spaces, hyphens and underscores, and may not reuse the subtree
 * root item's name.
 */
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Serialization.Models;
using System;
using System.Text.RegularExpressions;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration
{
  public class FilesystemTreeSpecRule : TreeSpecRule
  {
    public string Alias { get; set; }

    public override void Validate(TreeSpec parent)
    {
      // A blank alias means this is a plain rule, so the base validation applies unchanged.
      if (string.IsNullOrWhiteSpace(this.Alias))
      {
        base.Validate(parent);
      }
      else
      {
        // The aliased branch runs the base overload with false and then adds the alias-specific
        // checks below.
        this.Validate(parent, false);
        // An alias covers the path and all of its serialized descendants, so any explicit scope is
        // rejected rather than ignored.
        if (this.Scope.HasValue)
          throw new InvalidConfigurationException(string.Format("Subtree path {0} contained rule for {1} has both a path alias as well as a scope defined. Path aliases always apply to the path and any serialized descendants; they do not have a scope.", parent.Path, this.Path));
        if (this.Path is ItemPathMatch)
          throw new InvalidConfigurationException(string.Format("Subtree path {0} contained match rule for {1} that was also a path alias. Path aliases can only be defined on rules that resolve to a single path.", parent.Path, this.Path));
        // The pattern matches the whole string. For example, "Shared Media_2" and "home-page"
        // pass, while "a/b" or "x.y" fail.
        if (!Regex.IsMatch(this.Alias, "^[A-Za-z0-9 \\-_]+$"))
          throw new InvalidConfigurationException(string.Format("Subtree path {0} defined rule for {1} that contained a path alias {2} with invalid characters. Aliases must contain only letters, numbers, spaces, hyphens, or underscores.", parent.Path, this.Path, this.Alias));
        // The comparison ignores case, so an alias "home" is rejected under a subtree whose root
        // item is named "Home".
        if (this.Alias.Equals(parent.Path.ItemName, StringComparison.OrdinalIgnoreCase))
          throw new InvalidConfigurationException(string.Format("Subtree path {0} defined rule for {1} that contained path alias {2} with the same name as the root subtree item, {3}. Please use a unique alias name.", parent.Path, this.Path, this.Alias, parent.Path.ItemName));
      }
    }
  }
}
