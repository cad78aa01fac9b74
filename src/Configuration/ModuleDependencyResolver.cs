/*
 * Orders serialization modules so that each one comes after every module it references, first
 * expanding wildcard references into concrete module namespaces. Each module is paired with its
 * resolved dependency list, and then a queue is cycled: a module whose dependencies are all placed
 * is appended, and any other module goes to the back. A fixed iteration cap turns endless
 * requeuing into an exception that lists the modules still queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio;

namespace Sitecore.ZalneVio.Serialization.Client.Configuration
{
  public class ModuleDependencyResolver
  {
    /// <summary>
    /// Upper bound on queue passes; without it a cycle would requeue the same modules forever.
    /// </summary>
    private const int _maxIterations = 20000;
    private readonly ILogger<ModuleDependencyResolver> _logger;

    public ModuleDependencyResolver(ILogger<ModuleDependencyResolver> logger)
    {
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public virtual IEnumerable<SerializationModuleConfiguration> OrderByDependenciesAndResolveWildcards(SerializationModuleConfigurationCollection configurations)
    {
      configurations.ThrowIfNull(nameof(configurations));
      // Resolving runs for every module before sorting starts, and it rewrites each module's
      // References as a side effect.
      Queue<ConfigItem> queue = new Queue<ConfigItem>(
        configurations.Select(config => ResolveDependencies(config, configurations)));

      var added = new HashSet<string>();
      var sortedList = new List<SerializationModuleConfiguration>();

      int iterations = 0;
      while (queue.Count > 0 && iterations < _maxIterations)
      {
        iterations++;
        var item = queue.Dequeue();
        // Example: A references B and the queue is [A, B]. A is requeued because B is not placed
        // yet, B is appended, then A, giving B, A in three iterations.
        if (!item.Dependencies.All(dep => added.Contains(dep.Namespace)))
        {
          queue.Enqueue(item);
          continue;
        }

        sortedList.Add(item.Config);
        added.Add(item.Config.Namespace);
      }

      // When the cap is reached, the namespaces still in the queue are reported.
      if (iterations == _maxIterations)
      {
        throw new ModuleDependencyException(
          "There is a dependency loop in your module dependencies. Unresolved modules: " + string.Join(", ", queue.Select(x => x.Config.Namespace)));
      }

      return sortedList;
    }

    /// <summary>
    /// Matches every reference pattern against every module namespace, collecting distinct matches
    /// other than the module itself, and logs the references that matched nothing.
    /// </summary>
    private ConfigItem ResolveDependencies(SerializationModuleConfiguration moduleConfiguration, SerializationModuleConfigurationCollection allModuleConfigurations)
    {
      var dependencyList = new List<SerializationModuleConfiguration>();
      var unmatchedReferences = new HashSet<string>(moduleConfiguration.References, StringComparer.OrdinalIgnoreCase);

      foreach (var potentialDependency in allModuleConfigurations)
      {
        foreach (var reference in moduleConfiguration.References)
        {
          if (WildcardUtility.IsWildcardMatch(potentialDependency.Namespace, reference, false))
          {
            // Several wildcard references can match the same module, and it is listed only once.
            // A wildcard that also matches the module itself does not make it its own dependency.
            if (potentialDependency != moduleConfiguration && !dependencyList.Contains(potentialDependency))
            {
              dependencyList.Add(potentialDependency);
            }

            // A reference counts as matched even when its only match is the module itself, so no
            // warning is logged for it.
            unmatchedReferences.Remove(reference);
          }
        }
      }

      // Unfold the references from the dependency wildcards into actual module names
      moduleConfiguration.References = dependencyList.Select(dep => dep.Namespace).ToList();
      if (unmatchedReferences.Count > 0)
      {
        _logger.LogWarning($"[{moduleConfiguration.Namespace}]: References expression(s) {string.Join(", ", unmatchedReferences)} did not match any modules part of this operation.");
      }

      return new ConfigItem(moduleConfiguration, dependencyList);
    }

    private class ConfigItem
    {
      public ConfigItem(SerializationModuleConfiguration config, IReadOnlyList<SerializationModuleConfiguration> dependencies)
      {
        Config = config;
        Dependencies = dependencies;
      }

      public SerializationModuleConfiguration Config { get; }

      public IReadOnlyList<SerializationModuleConfiguration> Dependencies { get; }
    }
  }
}
