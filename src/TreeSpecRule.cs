/*
 * Describes a single exception inside a subtree: a path relative to the subtree root or a wildcard
 * match, an optional inclusion scope and optional push operations. `Validate` checks the rule
 * against its parent `TreeSpec`: first the scope combinations, then a check that depends on the
 * path's runtime type. Ancestor checks call back into `TreeSpec.IncludesPath`, so rules listed
 * earlier in the parent can cause a later rule to be rejected.
 */
using System;
using System.ComponentModel.DataAnnotations;
using NJsonSchema;
using NJsonSchema.Annotations;
using Sitecore.ZalneVio.Configuration;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client
{
    public class TreeSpecRule
    {
        /// <summary>
        /// The pattern accepts either a string starting with "/" followed by at least one
        /// character, or exactly "*".
        /// </summary>
        [Required]
        [JsonSchema(JsonObjectType.String)]
        [RegularExpression("^(/.+|\\*)$")]
        public IItemPathMatch Path { get; set; }

        public TreeRuleScope? Scope { get; set; }

        public AllowedPushOperations? AllowedPushOperations { get; set; }

        /// <summary>
        /// Public validation always includes the scope checks; the protected overload lets derived
        /// rules skip them.
        /// </summary>
        public virtual void Validate(TreeSpec parent)
        {
            Validate(parent, true);
        }

        protected virtual void Validate(TreeSpec parent, bool validateScopes)
        {
            if (validateScopes)
            {
                ValidateScopes(parent);
            }

            if (this.Path is ItemPath itemPath)
            {
                ValidateItemPath(parent, itemPath);
            }
            else if (this.Path is ItemPathMatch itemPathMatch)
            {
                ValidateItemPathMatch(parent, itemPathMatch);
            }
            else
            {
                // Reached when `Path` is null or is an `IItemPathMatch` of any other type.
                throw new InvalidConfigurationException($"{parent.Path} has a rule with no {nameof(this.Path)} specified.");
            }
        }

        /// <summary>
        /// The checks run in order, so a missing rule scope is reported before any conflict with
        /// the parent scope.
        /// </summary>
        private void ValidateScopes(TreeSpec parent)
        {
            if (!this.Scope.HasValue)
            {
                throw new InvalidConfigurationException($"{parent.Path} has rule {this.Path} that does not have a {nameof(this.Scope)} defined. Rules must define an explicit tree scope they apply to.");
            }

            if (parent.Scope == TreeScope.SingleItem)
            {
                throw new InvalidConfigurationException($"{parent.Path} has scope {TreeScope.SingleItem} and rules are defined. Rules cannot be applied to a single item as they apply to subtrees. Change the scope to {TreeScope.ItemAndChildren} or {TreeScope.ItemAndDescendants} to use rules.");
            }

            // Under an ItemAndChildren root, this check and the next one leave only SingleItem and
            // Ignored as valid rule scopes.
            if (parent.Scope == TreeScope.ItemAndChildren && this.Scope == TreeRuleScope.ItemAndDescendants)
            {
                throw new InvalidConfigurationException($"{parent.Path} has scope {TreeScope.ItemAndChildren} and rule {this.Path} has scope {TreeRuleScope.ItemAndDescendants}. The rule scope cannot be more inclusive than the root scope. Change the root scope to {TreeScope.ItemAndDescendants}.");
            }

            if (parent.Scope == TreeScope.ItemAndChildren && this.Scope == TreeRuleScope.ItemAndChildren)
            {
                throw new InvalidConfigurationException($"{parent.Path} has scope {TreeScope.ItemAndChildren} and rule {this.Path} has scope {TreeRuleScope.ItemAndChildren}. The rule scope cannot be more inclusive than the root scope. Change the root scope to {TreeScope.ItemAndDescendants}.");
            }
        }

        private void ValidateItemPath(TreeSpec parent, ItemPath itemPath)
        {
            // A rule path that already lies inside the root is treated as a mistaken absolute
            // path. For example, with root /sitecore, the rule /sitecore/foo is rejected.
            if (itemPath.IsDescendantOrSelfOf(parent.Path))
            {
                throw new InvalidConfigurationException($"Subtree path {parent.Path} contained rule for ~{this.Path}, which is an absolute path. Rules must use relative paths to their subtree root. For example if the root is '/sitecore', '/foo' is a valid rule but '/sitecore/foo' is not.");
            }

            if (itemPath.Count == 0)
            {
                throw new InvalidConfigurationException($"Subtree path {parent.Path} contained rule for /, which is the root subtree item. Rules can only be applied to child paths of the subtree.");
            }

            // The walk starts at the root joined with the rule's parent path and climbs upward,
            // stopping at the root or at an empty path. With root /sitecore/content and rule
            // /a/b/c, it checks /sitecore/content/a/b and then /sitecore/content/a.
            for (var ancestorPath = parent.Path.Concatenate(itemPath.CreateParentPath()); !ancestorPath.Equals(parent.Path) && ancestorPath.Count > 0; ancestorPath = ancestorPath.CreateParentPath())
            {
                if (!parent.IncludesPath(ancestorPath))
                {
                    throw new InvalidConfigurationException($"Subtree path {parent.Path} contained rule for ~{this.Path}, however the ancestor path {ancestorPath} was not included in the subtree. This rule will not have any effect, because all descendants of {ancestorPath} are excluded.");
                }
            }
        }

        private void ValidateItemPathMatch(TreeSpec parent, ItemPathMatch itemPathMatch)
        {
            // The comparison is ordinal, so only a literal trailing "*" passes.
            if (!itemPathMatch.ToPathString().EndsWith("*", StringComparison.Ordinal))
            {
                throw new InvalidConfigurationException($"Subtree {parent.Path} contained path match rule on {this.Path} that did not end with '*'. Rule wildcards always apply to an entire subtree.");
            }

            // This matches `TreeSpec.IncludesPath`, which cannot measure depth from a wildcard and
            // throws for these scopes.
            if (this.Scope == TreeRuleScope.SingleItem || this.Scope == TreeRuleScope.ItemAndChildren)
            {
                throw new InvalidConfigurationException($"Subtree {parent.Path} contained path match rule on {this.Path} that had scope {TreeRuleScope.SingleItem} or {TreeRuleScope.ItemAndChildren}. You cannot use wildcards in this scope, because we cannot create a relative path to a wildcard path. Use {TreeRuleScope.ItemAndDescendants} or {TreeRuleScope.Ignored} when using wildcard paths.");
            }
        }
    }
}
