/*
 * Decides whether an item path belongs to a configured subtree and which push operations apply to
 * it. Paths are first made relative to the subtree root `Path`, then checked against the root
 * `Scope`, and then against the first matching entry in `Rules` in list order. `Validate` checks
 * the root path and delegates each rule's checks back to this spec. The `Explain` calls report
 * every decision to an optional logger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Configuration;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client
{
    public class TreeSpec
    {
        /// <summary>
        /// The root of the subtree. Every path passed to the query methods is made relative to it,
        /// and rule paths are written relative to it as well.
        /// </summary>
        [Required]
        public ItemPath Path { get; set; }

        public TreeScope Scope { get; set; } = TreeScope.ItemAndDescendants;

        /// <summary>
        /// The default push operations for the subtree, returned for any item that no rule with an
        /// explicit value matches.
        /// </summary>
        public AllowedPushOperations AllowedPushOperations { get; set; }

        public IList<FilesystemTreeSpecRule> Rules { get; set; } = new List<FilesystemTreeSpecRule>();

        /// <summary>
        /// Throws on a null or zero-segment root path. A null `Rules` list is accepted and skipped.
        /// Otherwise each rule is validated against this spec, in list order.
        /// </summary>
        public virtual void Validate()
        {
            if (Path == null || Path.Count == 0)
            {
                throw new InvalidConfigurationException("TreeSpec: Path was empty.");
            }

            if (Rules == null)
            {
                return;
            }

            foreach (var itemRule in Rules)
            {
                itemRule.Validate(this);
            }
        }

        /// <summary>
        /// Relative path depth decides the root-scope checks: 0 is the root itself, 1 is a child, 2
        /// or more is deeper. For example, with root /sitecore/content and scope ItemAndChildren,
        /// /sitecore/content/a/b has depth 2 and is rejected before any rule is consulted.
        /// </summary>
        public virtual bool IncludesPath(ItemPath path, ILogger explanatoryLogger = null)
        {
            var relativePath = path.CreateRelativePathFrom(Path);
            if (relativePath == null)
            {
                Explain(() => "Path was not relative to subtree", LogLevel.Debug, explanatoryLogger);
                return false;
            }

            if (Scope == TreeScope.SingleItem && relativePath.Count > 0)
            {
                Explain(() => $"Tree scope is {TreeScope.SingleItem}, and item is a descendant", LogLevel.Warning, explanatoryLogger);
                return false;
            }

            if (Scope == TreeScope.ItemAndChildren && relativePath.Count > 1)
            {
                Explain(() => $"Tree scope is {TreeScope.ItemAndChildren}, and item is a grandchild or deeper", LogLevel.Warning, explanatoryLogger);
                return false;
            }

            if (Scope == TreeScope.ChildrenOnly && relativePath.Count == 0)
            {
                Explain(() => $"Tree scope is {TreeScope.ChildrenOnly} and item is the root item", LogLevel.Warning, explanatoryLogger);
                return false;
            }

            if (Rules != null)
            {
                // Only the first applying rule with a recognised scope decides; a rule whose
                // `Scope` is null falls through the switch and the loop moves on to the next rule.
                foreach (var rule in GetRulesThatApplyTo(relativePath))
                {
                    switch (rule.Scope)
                    {
                        case TreeRuleScope.Ignored:
                            Explain(() => $"Rule {rule.Path} with scope {TreeRuleScope.Ignored} excluded item", LogLevel.Warning, explanatoryLogger);
                            return false;
                        case TreeRuleScope.ItemAndDescendants:
                            Explain(() => $"Rule {rule.Path} with scope {TreeRuleScope.ItemAndDescendants} included item", LogLevel.Information, explanatoryLogger);
                            return true;
                        case TreeRuleScope.SingleItem:
                        case TreeRuleScope.ItemAndChildren:
                            var pathAsItemPath = rule.Path as ItemPath;
                            if (pathAsItemPath == null)
                            {
                                throw new InvalidConfigurationException("Cannot determine relative path to wildcard for SingleItem or ItemAndChildren scope.");
                            }
                            // Depth is measured again, from the rule's own path. With rule /foo as
                            // ItemAndChildren, the relative path foo/bar/baz gives bar/baz, whose
                            // Count is 2, so the item is excluded.
                            var ruleRelativePath = relativePath.CreateRelativePathFrom(pathAsItemPath);
                            if (rule.Scope == TreeRuleScope.SingleItem && ruleRelativePath.Count > 0)
                            {
                                Explain(() => $"Rule {rule.Path} with scope {TreeRuleScope.SingleItem}, and item is a descendant", LogLevel.Warning, explanatoryLogger);
                                return false;
                            }

                            if (rule.Scope == TreeRuleScope.ItemAndChildren && ruleRelativePath.Count > 1)
                            {
                                Explain(() => $"Rule {rule.Path} with scope {TreeRuleScope.ItemAndChildren}, and item is a grandchild or deeper", LogLevel.Warning, explanatoryLogger);
                                return false;
                            }

                            return true;
                    }
                }
            }

            // Reached when no rule decided, which includes the subtree root itself, because rules
            // never apply at depth 0.
            Explain(() => $"Item path matches subtree scope {Scope}.", LogLevel.Information, explanatoryLogger);
            return true;
        }

        /// <summary>
        /// Items outside the subtree get CreateOnly. Otherwise the first applying rule that sets a
        /// value wins, whatever that rule's scope, and the subtree's own value is the fallback.
        /// </summary>
        public virtual AllowedPushOperations GetAllowedPushOperationsForItem(ItemPath path, ILogger explanatoryLogger = null)
        {
            var relativePath = path.CreateRelativePathFrom(Path);
            if (relativePath == null)
            {
                return AllowedPushOperations.CreateOnly;
            }

            foreach (var rule in GetRulesThatApplyTo(relativePath))
            {
                if (rule.AllowedPushOperations.HasValue)
                {
                    Explain(() => $"Rule {rule.Path} set allowed push operations {rule.AllowedPushOperations}", LogLevel.Information, explanatoryLogger);
                    return rule.AllowedPushOperations.Value;
                }
            }

            Explain(() => $"Subtree set allowed push operations {AllowedPushOperations}", LogLevel.Information, explanatoryLogger);
            return AllowedPushOperations;
        }

        /// <summary>
        /// A rule applies when the relative path equals the rule path or lies below it. The root
        /// (depth 0) never matches any rule.
        /// </summary>
        private IEnumerable<TreeSpecRule> GetRulesThatApplyTo(ItemPath relativePath)
        {
            if (Rules == null)
            {
                return Enumerable.Empty<TreeSpecRule>();
            }

            if (relativePath.Count == 0)
            {
                return Enumerable.Empty<TreeSpecRule>();
            }

            return Rules.Where(rule => relativePath.IsDescendantOrSelfOf(rule.Path));
        }

        /// <summary>
        /// The message factory runs only when a logger is supplied, so no strings are built on the
        /// silent path.
        /// </summary>
        private static void Explain(Func<string> explanation, LogLevel level, ILogger logger)
        {
            logger?.Log(level, explanation());
        }
    }
}
