using AnalyticalAutomation.AnalyticalAdjustment;
using Dynamo.Graph.Nodes;
using Revit.Elements;
using System.Collections.Generic;
using System.Linq;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    /// <summary>
    /// Adjusting Analytical Model Rules.
    /// </summary>
    public static class Rules
    {
        /// <summary>
        /// Creates an AdjustmentRule with only its default values. CombineRules drops any rule
        /// whose Type is None, so this rule reaches a rule set only if the default Type is
        /// something else.
        /// </summary>
        [NodeCategory("Create")]
        public static AdjustmentRule EmptyRule()
        {
            return new AdjustmentRule();
        }

        /// <summary>
        /// Snap an analytical element to the closest level.
        /// </summary>
        /// <param name="level">Optional, the level to snap to.</param>
        /// <param name="tolerance">Optional, the maximum distance of the elements top/bottom end to level to be considered.</param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentRule SnapToLevel(
            Level level,
            double tolerance = 0.1)
        {
            return new AdjustmentRule
            {
                Type = AdjustmentRuleType.SnapToLevel,
                Level = level,
                Tolerance = tolerance,
            };
        }


        /// <summary>
        /// Snap an analytical element to the closest level.
        /// </summary>
        /// <param name="tolerance">Optional, the maximum distance of the elements top/bottom end to level to be considered.</param>
        /// <param name="onlyStructuralLevels">Against only structural levels to be considered.</param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentRule SnapToClosestLevel(
            double tolerance = 0.1,
            bool onlyStructuralLevels = false)
        {
            return new AdjustmentRule
            {
                Type = AdjustmentRuleType.SnapToClosestLevel,
                Tolerance = tolerance,
                OnlyStructuralLevels = onlyStructuralLevels
            };
        }

        /// <summary>
        /// Snap an analytical element to the provided grid.
        /// </summary>
        /// <param name="grid">The grid to snap to.</param>
        /// <param name="tolerance">The maximum distance of the element to the grid to be considered.</param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentRule SnapToGrid(
            Element grid,
            double tolerance = 0.1)
        {
            // Only a Revit.Elements.Grid is accepted. Any other element, including null, gives no
            // rule.
            if (grid is Revit.Elements.Grid)
            {
                return new AdjustmentRule
                {
                    Type = AdjustmentRuleType.SnapToGrid,
                    Grid = (Revit.Elements.Grid)grid,
                    Tolerance = tolerance
                };
            }
            // A null result is skipped by CombineRules, so passing a non-grid element silently
            // removes this rule from a combined set.
            return null;
        }


        /// <summary>
        /// Snap an analytical element to the closest grid.
        /// </summary>
        /// <param name="tolerance">The tolerance to be used for the snap to the grid.</param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentRule SnapToClosestGrid(
            double tolerance = 0.1)
        {
            return new AdjustmentRule
            {
                Type = AdjustmentRuleType.SnapToClosestGrid,
                Tolerance = tolerance
            };
        }

        /// <summary>
        /// Will move an element edge on top of another edge only if bellow tolerance.
        /// Additionally inline configuration can be applied.
        /// </summary>
        /// <param name="tolerance">Tolerance to start moving element edges.</param>
        /// <param name="prioritySet">Priority of the element to be changed in order to be modified inline.</param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentRule ElementToElement(
            double tolerance = 0.1,
            object prioritySet = null)
        {
            var elementToElementRule = new AdjustmentRule
            {
                Type = AdjustmentRuleType.ElementToElement,
                Tolerance = tolerance,
            };

            // With no prioritySet the rule gets an empty priority list instead of a null set.
            if (prioritySet == null)
            {
                elementToElementRule.PrioritySet = new AdjustmentPrioritySet
                {
                    AdjustmentPriorities = new List<AdjustmentPriority>(),
                };
            }

            // `is` is false for null, so the empty set assigned above is kept. A value of any
            // other type leaves PrioritySet as the initializer left it.
            if (prioritySet is AdjustmentPrioritySet)
            {
                elementToElementRule.PrioritySet = prioritySet as AdjustmentPrioritySet;
            }
            else if (prioritySet is AdjustmentPriority)
            {
                // A single priority is wrapped into a one-item set, so callers may pass either
                // form.
                elementToElementRule.PrioritySet = new AdjustmentPrioritySet
                {
                    AdjustmentPriorities = new List<AdjustmentPriority>
                    {
                        prioritySet as AdjustmentPriority
                    }
                };
            }

            return elementToElementRule;
        }

        /// <summary>
        /// Common rule to be used when elements need to be connected to other elements in the middle of other elements
        /// that are able to hold other elements to their mid point / axis.
        /// </summary>
        /// <param name="enabled"> The rule is enabled by default. True - only connect elements to the mid axis of curve elements. </param>
        /// <returns>AdjustmentRule</returns>
        [NodeCategory("Create")]
        public static AdjustmentRule AllowMiddleConnectionsToCurves(bool enabled = true)
        {
            // Disabling yields its own rule type rather than null or None, so CombineRules keeps
            // it in the set.
            if (!enabled)
            {
                return new AdjustmentRule
                {
                    Type = AdjustmentRuleType.DisableMiddleConnectionsToCurves
                };
            }
            return new AdjustmentRule
            {
                Type = AdjustmentRuleType.EnableMiddleConnectionsToCurves
            };
        }

        /// <summary>
        /// Common rule to be used when elements need to be connected to other elements in the middle of other elements
        /// that are able to hold other elements to their mid point / axis.
        /// </summary>
        /// <param name="enabled"> The rule is enabled by default. True - only connect elements to the mid axis of curve elements. </param>
        /// <returns>AdjustmentRule</returns>
        [NodeCategory("Create")]
        public static AdjustmentRule AllowMiddleConnectionsToSurfaces(bool enabled = true)
        {
            // As with curves, the disabled form is a distinct rule type that survives
            // CombineRules.
            if (!enabled)
            {
                return new AdjustmentRule
                {
                    Type = AdjustmentRuleType.DisableMiddleConnectionsToSurfaces
                };
            }
            return new AdjustmentRule
            {
                Type = AdjustmentRuleType.EnableMiddleConnectionsToSurfaces
            };
        }

        /// <summary>
        /// Keep coordinates perfect for structural elements that are perfect vertical.
        /// In order to avoid issues this rule is not recommended for diagonal/radial elements.
        /// 
        /// Rule type: after analytical drawing is done.
        /// </summary>
        /// <param name="enabled">By default will activate the rule.</param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentRule KeepVerticalityOfElements(bool enabled = true)
        {
            // The disabled form is a distinct rule type that survives CombineRules.
            if (!enabled)
            {
                return new AdjustmentRule
                {
                    Type = AdjustmentRuleType.DisableVerticalityPreservation
                };
            }
            return new AdjustmentRule
            {
                Type = AdjustmentRuleType.EnableVerticalityPreservation
            };
        }


        /// <summary>
        /// Keep coordinates perfect for structural elements that are perfect horizontal.
        /// In order to avoid issues this rule is not recommended for diagonal/radial elements.
        /// 
        /// Rule type: after analytical drawing is done.
        /// </summary>
        /// <param name="enabled">By default will activate the rule.</param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentRule KeepHorizontalityOfElements(bool enabled = true)
        {
            // The disabled form is a distinct rule type that survives CombineRules.
            if (!enabled)
            {
                return new AdjustmentRule
                {
                    Type = AdjustmentRuleType.DisableHorizontalityPreservation
                };
            }
            return new AdjustmentRule
            {
                Type = AdjustmentRuleType.EnableHorizontalityPreservation
            };
        }

        /// <summary>
        /// <para>Combine more rules into a unified set.</para>
        /// </summary>
        /// <param name="rules">Adjustments that have to be grouped into a ruleset.</param>
        /// <returns>AdjustmentRuleSet</returns>
        [NodeCategory("Action")]
        public static AdjustmentRuleSet CombineRules(params AdjustmentRule[] rules)
        {
            AdjustmentRuleSet finalSet = new AdjustmentRuleSet();

            // Because of `params`, calling with no arguments gives an empty array and an explicit
            // null gives null. Both return an empty set, never null.
            if (rules == null || rules.Length == 0)
            {
                return finalSet;
            }

            // Nulls (for example from SnapToGrid with a non-grid) and None-type rules are dropped.
            // Order is kept and duplicates are not removed.
            finalSet.AdjustmentRules.AddRange(rules.Where(r => r != null && r.Type != AdjustmentRuleType.None));
            return finalSet;
        }
    }
}
