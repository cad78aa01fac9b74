/*
 * Describes one serialization module's items, field excludes, roles and tags, and checks them for
 * consistency. Validate requires a namespace, then checks each include tree and rejects repeated
 * names or physical paths, and then checks field excludes, roles and tags in turn. Each failure is
 * raised as an InvalidConfigurationException that names the module and its source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Configuration.Models;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Models.Roles;

namespace Sitecore.ZalneVio.Serialization.Client.Configuration
{
  public class SerializationModuleConfiguration : ModuleConfiguration, IModuleFileJsonSchemaPart
  {
    private IList<string> _tags;

    public SerializationModuleConfigurationItems Items { get; set; } = new SerializationModuleConfigurationItems();
    private IList<RolePredicateItem> _roles = new List<RolePredicateItem>();

    private const string _allowedTagSymbols = @"^[a-zA-Z0-9-_.]+$";

    /// <summary>
    /// Assigning null is allowed; the getter then substitutes an empty list, so RolesValidation
    /// never iterates a null.
    /// </summary>
    public IList<RolePredicateItem> Roles
    {
      get => _roles ?? (_roles = new List<RolePredicateItem>());
      set => _roles = value;
    }

    /// <summary>
    /// Hides the base Tags with a list that reads as an empty array when unset; that array is
    /// fixed-size, so adding to it fails until a list is assigned.
    /// </summary>
    public new IList<string> Tags
    {
      get => _tags ?? (_tags = Array.Empty<string>());
      set => _tags = value;
    }

    public void Validate()
    {
      if (string.IsNullOrWhiteSpace(Namespace))
      {
        throw new InvalidConfigurationException($"Namespace was null or empty {Environment.NewLine}  in {SourceIdentifier}");
      }

      // A null Items block is replaced with an empty one and validation stops here, so field
      // excludes, roles and tags are not checked in that case.
      if (Items == null)
      {
        Items = new SerializationModuleConfigurationItems();
        return;
      }

      var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var tree in Items.Includes)
      {
        try
        {
          tree.Validate();
        }
        catch (InvalidConfigurationException ex)
        {
          // The inner message is kept and the module namespace and source are added, so the user
          // can find the failing tree.
          throw new InvalidConfigurationException($"Error validating rules for module {Namespace}: {Environment.NewLine}{ex.Message} {Environment.NewLine}  in {SourceIdentifier}", ex);
        }

        // We only allow uniqueness on a module level, since we enforce names on user level.
        if (names.Contains(tree.Name))
        {
          throw new InvalidConfigurationException($"SerializationModuleConfiguration: Module {Namespace} includes two subtrees named {tree.Name}. Names must be unique within a module. " +
                                                  $"{Environment.NewLine}  in {SourceIdentifier}");
        }

        names.Add(tree.Name);

        // Physical paths are compared ignoring case, so two trees that differ only in letter case
        // also conflict.
        if (paths.Contains(tree.PhysicalPath))
        {
          throw new InvalidConfigurationException($"SerializationModuleConfiguration: Module {Namespace} includes two subtrees with physical path {tree.PhysicalPath}. Physical paths must be unique. " +
                                                  $"{Environment.NewLine}  in {SourceIdentifier}");
        }

        paths.Add(tree.PhysicalPath);
      }

      FieldsExcludesValidation(Items.ExcludedFields);
      RolesValidation();
      ValidateTags();
    }

    /// <summary>
    /// Each FieldId must parse as a Guid, and duplicates are found by the parsed value, so the same
    /// Guid written in two formats, such as with and without braces, still counts as repeated.
    /// </summary>
    private void FieldsExcludesValidation(IEnumerable<FieldFilter> fieldsFilter)
    {
      var fieldIds = new HashSet<Guid>();
      foreach (var field in fieldsFilter)
      {
        if (!Guid.TryParse(field.FieldId, out var filterFieldId))
        {
          throw new InvalidConfigurationException($"SerializationModuleConfiguration: Module {Namespace} FieldsFilter excludes contains invalid Guid {field.FieldId}. " +
                                                  $"{Environment.NewLine} in {SourceIdentifier}");
        }

        if (fieldIds.Contains(filterFieldId))
        {
          throw new InvalidConfigurationException($"SerializationModuleConfiguration: Module {Namespace} FieldsFilter excludes contains duplicated field ids {field.FieldId}. Id must be unique within a module. " +
                                                  $"{Environment.NewLine}  in {SourceIdentifier}");
        }

        fieldIds.Add(filterFieldId);
      }
    }

    private void RolesValidation()
    {
      var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var role in Roles)
      {
        try
        {
          role.Validate();
        }
        catch (InvalidConfigurationException ex)
        {
          throw new InvalidConfigurationException($"Error validating rules for role {Namespace}: {Environment.NewLine}{ex.Message} {Environment.NewLine}  in {SourceIdentifier}", ex);
        }

        // We only allow uniqueness on a module level, since we enforce names on user level.
        if (names.Contains(role.ToString()))
        {
          throw new InvalidConfigurationException($"{nameof(SerializationModuleConfiguration)}: Module {Namespace} includes two roles named {role}. Names must be unique within a module. " +
                                                  $"{Environment.NewLine}  in {SourceIdentifier}");
        }

        names.Add(role.ToString());
      }
    }

    private void ValidateTags()
    {
      // Each tag must match the pattern as a whole; an empty tag fails because the pattern needs
      // at least one character, while an empty tag list passes.
      if (!Tags.All(t => Regex.IsMatch(t, _allowedTagSymbols)))
      {
        throw new InvalidConfigurationException($"Error validating rules for tags from module {Namespace}: {Environment.NewLine} tag name should contain the following symbols: letters, numbers, '-'  {Environment.NewLine}");
      }
    }
  }
}
