using AnalyticalAutomation.AnalyticalAdjustment;
using Autodesk.DesignScript.Geometry;
using Autodesk.Revit.DB.Structure;
using Dynamo.Graph.Nodes;
using Revit.Elements;
using System.Collections.Generic;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    /// <summary>
    /// Factory nodes that build AdjustmentPriority values. None checks its input, so null arguments
    /// are stored as given.
    /// </summary>
    public static class Priorities
    {
        /// <summary>
        /// Set the element as the element that has to be modified the most.
        /// This will give a higher priority on the inner iteration loops to the elements given as input.
        /// </summary>
        /// <param name="element"> Element to bring to the front. </param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentPriority BringElementsToFront(Element element)
        {
            // The parameterless constructor runs first, so ElementType becomes Any. The single
            // element replaces the default empty list, and a null element still gives a one-item
            // list.
            return new AdjustmentPriority
            {
                Type = AdjustmentPriorityType.BringElementsToFront,
                Elements = new List<Element>() { element },
            };
        }

        /// <summary>
        /// Set the a structural role set of elements as the elements that have to be modified the most.
        /// This will give a higher priority on the inner iteration loops to the elements with the provided structural role as input.
        /// </summary>
        /// <param name="structuralRole">Provided structural role to apply the rule on.</param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentPriority BringCategoryToFront(
            object structuralRole)
        {
            // Uses the role constructor, so StructuralRole is set, ElementType is not set to Any
            // and Elements stays empty.
            return new AdjustmentPriority(structuralRole)
            {
                Type = AdjustmentPriorityType.BringCategoryToFront
            };
        }

        /// <summary>
        /// Selection mode of elements that would have to be brought to the front.
        /// All elements that are found inbetween the intersection would be brought to the front.
        /// </summary>
        /// <param name="boundingBox">Bounding box defining the selection area.</param>
        /// <param name="inclusive">If given element is entirely contained in the bounding box should be contained, describes if the mode is inclusive or not.</param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentPriority BringBoundingBoxFront(
            Autodesk.DesignScript.Geometry.BoundingBox boundingBox,
            bool inclusive = false)
        {
            // BoundingBox is not checked for null. Elements stays empty and ElementType is Any.
            return new AdjustmentPriority
            {
                Type = AdjustmentPriorityType.BringBoundingBoxToFront,
                BoundingBox = boundingBox,
                InclusiveBoundingBox = inclusive,
            };
        }

        /// <summary>
        /// Set the element as the element that has to be modified the least.
        /// This will give a lower priority on the inner iteration loops to the elements given as input.
        /// </summary>
        /// <param name="element"> Element to send to the back. </param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentPriority SendElementsToBack(
            Element element)
        {
            // Same shape as BringElementsToFront; only Type differs.
            return new AdjustmentPriority
            {
                Type = AdjustmentPriorityType.SendElementsToBack,
                Elements = new List<Element>() { element },
            };
        }

        /// <summary>
        /// Set the a structural role set of elements as the elements that have to be modified the least.
        /// This will give a lower priority on the inner iteration loops to the elements with the provided structural role as input.
        /// </summary>
        /// <param name="structuralRole">Provided structural role to apply the rule on.</param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentPriority SendCategoryToBack(
            object structuralRole)
        {
            // Same as BringCategoryToFront except for Type, so ElementType is likewise left unset.
            return new AdjustmentPriority(structuralRole)
            {
                Type = AdjustmentPriorityType.SendCategoryToBack
            };
        }


        /// <summary>
        /// Selection mode of elements that would have to be send to the back.
        /// All elements that are found inbetween the intersection would be send to the back.
        /// </summary>
        /// <param name="boundingBox">Bounding box defining the selection area.</param>
        /// <param name="inclusive">If given element is entirely contained in the bounding box should be contained, describes if the mode is inclusive or not.</param>
        /// <returns></returns>
        [NodeCategory("Create")]
        public static AdjustmentPriority SendBoundingBoxToBack(
            Autodesk.DesignScript.Geometry.BoundingBox boundingBox,
            bool inclusive = false)
        {
            // Mirrors BringBoundingBoxFront; inclusive is false when omitted.
            return new AdjustmentPriority
            {
                Type = AdjustmentPriorityType.SendBoundingBoxToBack,
                BoundingBox = boundingBox,
                InclusiveBoundingBox = inclusive,
            };
        }

        /// <summary>
        /// Combine more priorities into a unified set.
        /// </summary>
        /// <param name="priorities">Priority set that has to be grouped.</param>
        /// <returns></returns>
        [NodeCategory("Action")]
        public static AdjustmentPrioritySet CombinePriorities(params AdjustmentPriority[] priorities)
        {
            AdjustmentPrioritySet finalSet = new AdjustmentPrioritySet();

            // A null array, as from CombinePriorities(null), or no arguments gives an empty set
            // rather than null.
            if (priorities == null || priorities.Length == 0)
            {
                return finalSet;
            }

            // Keeps argument order and any duplicates or null entries. Priorities are added by
            // reference, so later changes to one show through the set.
            finalSet.AdjustmentPriorities.AddRange(priorities);
            return finalSet;
        }
    }
}
