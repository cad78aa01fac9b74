/*
 * Holds the set of module configurations that take part in an operation and can narrow it to a
 * subset by include and exclude expressions. Validate checks each module and rejects repeated
 * namespaces and modules in one folder that share an include name. It then replaces its own list
 * with the dependency-ordered one, so enumeration after Validate follows dependency order.
 * CreateSubset always validates the new collection before returning it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Services;

namespace Sitecore.ZalneVio.Serialization.Client.Configuration
{
  public class SerializationModuleConfigurationCollection : IReadOnlyList<SerializationModuleConfiguration>
  {
    private readonly ILoggerFactory _loggerFactory;
    private IList<SerializationModuleConfiguration> _moduleConfigurations;
    private readonly IModuleConfigurationHandler _moduleConfigurationHandler;

    public SerializationModuleConfigurationCollection(IEnumerable<SerializationModuleConfiguration> moduleConfigurations, ILoggerFactory loggerFactory, IModuleConfigurationHandler moduleConfigurationHandler)
    {
      _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
      // The input is copied into a new list, so later changes to the source sequence do not affect
      // the collection.
      _moduleConfigurations = (moduleConfigurations ?? throw new ArgumentNullException(nameof(moduleConfigurations))).ToList();
      _moduleConfigurationHandler = moduleConfigurationHandler;
    }

    public IEnumerator<SerializationModuleConfiguration> GetEnumerator()
    {
      return _moduleConfigurations.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public int Count => _moduleConfigurations.Count;

    public SerializationModuleConfiguration this[int index]
    {
      get => _moduleConfigurations[index];
      set => _moduleConfigurations[index] = value;
    }

    public SerializationModuleConfigurationCollection CreateSubset(IEnumerable<string> include = null, IEnumerable<string> exclude = null)
    {
      var includeList = (include?.ToList()) ?? new List<string>();
      var excludeList = (exclude?.ToList()) ?? new List<string>();

      // With no include expressions every module is kept; otherwise only the modules the handler
      // resolves from the expressions are kept.
      var includedModules = includeList.Any() ? _moduleConfigurationHandler.Resolve(includeList, this).ToList() : new List<SerializationModuleConfiguration>(this);
      var excludedModules = _moduleConfigurationHandler.Resolve(excludeList, this).ToList();

      // All modules, except the ones that are excluded
      includedModules.RemoveAll(excludedModules.Contains);

      // The subset shares the logger factory and handler, and its Validate call also sorts it by
      // dependencies.
      var subset = new SerializationModuleConfigurationCollection(includedModules, _loggerFactory, _moduleConfigurationHandler);
      subset.Validate();
      return subset;
    }

    public void Validate()
    {
      var nameMap = new Dictionary<string, SerializationModuleConfiguration>(StringComparer.OrdinalIgnoreCase);
      var dirMap = new Dictionary<string, List<SerializationModuleConfiguration>>(StringComparer.OrdinalIgnoreCase);

      foreach (var module in _moduleConfigurations)
      {
        module.Validate();

        // Namespaces are compared ignoring case, so 'Foo' and 'foo' count as the same module.
        if (nameMap.ContainsKey(module.Namespace))
        {
          throw new InvalidConfigurationException($"The '{module.Namespace}' module configuration is defined twice. Found in {module.SourceIdentifier} and {nameMap[module.Namespace].SourceIdentifier}.");
        }

        nameMap.Add(module.Namespace, module);

        var dir = Path.GetDirectoryName(module.SourceIdentifier);
        // Modules whose source has no directory part skip the folder check.
        if (string.IsNullOrWhiteSpace(dir))
        {
          continue;
        }

        if (!dirMap.TryGetValue(dir, out var list))
        {
          list = new List<SerializationModuleConfiguration> { module };
          dirMap.Add(dir, list);
        }
        else
        {
          // Check that no tree has the same name
          var sameTree = list.FirstOrDefault(mod => mod.Items.Includes.Any(treeSpec => module.Items.Includes.Any(x => x.Name == treeSpec.Name)));
          // Example: two modules loaded from one folder, each with an include named 'content',
          // fail here; include names are compared with ==, so letter case matters.
          if (sameTree != null)
          {
            var conflictingTree = sameTree.Items.Includes.First(treeSpec => module.Items.Includes.Any(x => x.Name == treeSpec.Name));
            throw new InvalidConfigurationException($"There are several modules ({module.Namespace} and {sameTree.Namespace}) located along the path \"{dir}\" with the same include name (\"{conflictingTree.Name}\"). To fix that you should split those modules into folders.");
          }

          list.Add(module);
        }
      }

      // Sorting runs last, after every module has passed its own checks, and it rewrites each
      // module's References to concrete namespaces.
      ModuleDependencyResolver resolver = new ModuleDependencyResolver(_loggerFactory.CreateLogger<ModuleDependencyResolver>());
      _moduleConfigurations = resolver.OrderByDependenciesAndResolveWildcards(this).ToList();
    }
  }
}
