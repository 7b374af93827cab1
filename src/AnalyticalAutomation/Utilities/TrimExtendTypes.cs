/*
 * Holds small supporting types for trim and extend. InflateOptions carries an inflate type, a
 * tolerance-ignoring flag, a default tolerance taken from the active document, and a fixed
 * epsilon. IntersectionNode names one end of an element by its id and end index. Two nodes count
 * as equal, with the same hash, when both values match, so they can serve as keys in hashed
 * collections. ParentIntersectionNode adds a list of child nodes.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.DesignScript.Geometry;
using AnalyticalAutomation.MvvmModels;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using System.Collections.Generic;

namespace AnalyticalAutomation.Utilities
{
    internal class InflateOptions
    { 
        /// <summary>
        /// Read when the object is built, so RevitShared.Document must already be set. Example: a
        /// short-curve tolerance of t gives 10t.
        /// </summary>
        public double DefaultTolerance { get; } = RevitShared.Document.Application.ShortCurveTolerance * 10;
        public double Epsilon { get; } = 0.01;

        public InflateOptions(InflateType type = InflateType.AllSides)
        {
            Type = type;
        }

        /// <summary>
        /// Copies DefaultTolerance, IgnoreTol and Type; Epsilon always takes its 0.01 initializer
        /// rather than the source's value.
        /// </summary>
        public InflateOptions(InflateOptions other)
        {
            DefaultTolerance = other.DefaultTolerance;
            IgnoreTol = other.IgnoreTol;
            Type = other.Type;
        }

        public bool IgnoreTol { get; set; } = false;

        public InflateType Type { get; set; } = InflateType.AllSides;
    }

    internal class IntersectionNode : IEqualityComparer<IntersectionNode>, IEquatable<IntersectionNode>
    {
        public IntersectionNode(ElementId id, int end)
        {
            Id = id;
            End = end;
        }

        public ElementId Id { get; set; }

        public int End { get; set; }

        public bool Equals(IntersectionNode x, IntersectionNode y)
        {
            return x.Id == y.Id && x.End == y.End;
        }

        public int GetHashCode(IntersectionNode obj)
        {
            // XOR of the id hash and the end index, matching the Equals rule so equal nodes always
            // hash alike.
            return obj.Id.GetHashCode() ^ obj.End.GetHashCode();
        }
        public bool Equals(IntersectionNode other)
        {
            return Equals(this, other);
        }

        public override int GetHashCode()
        {
            return GetHashCode(this);
        }
    }

    internal class ParentIntersectionNode : IntersectionNode
    {
        public ParentIntersectionNode(ElementId id, int end, List<IntersectionNode> children) : base(id, end)
        {
            Children = children;
        }

        /// <summary>
        /// The initializer is overwritten by the constructor, so Children is whatever list was
        /// passed in, including null.
        /// </summary>
        public List<IntersectionNode> Children { get; set; } = new List<IntersectionNode>();
    }
}
