// Stand-in for Dynamo's DynamoServices library: the attributes that tell Dynamo how to show a node library.
using System;

namespace Autodesk.DesignScript.Runtime
{
    /// <summary>Shows or hides a class or method in the Dynamo library.</summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class IsVisibleInDynamoLibraryAttribute : Attribute
    {
        public bool Visible { get; }

        public IsVisibleInDynamoLibraryAttribute(bool visible) { Visible = visible; }
    }

    /// <summary>Names the outputs of a node that returns a dictionary.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = true)]
    public sealed class MultiReturnAttribute : Attribute
    {
        public string[] ReturnKeys { get; }

        public MultiReturnAttribute(params string[] returnKeys) { ReturnKeys = returnKeys; }
    }
}

namespace Dynamo.Graph.Nodes
{
    /// <summary>The category a node is listed under.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Class)]
    public sealed class NodeCategoryAttribute : Attribute
    {
        public string ElementCategory { get; }

        public NodeCategoryAttribute(string category) { ElementCategory = category; }
    }

    /// <summary>The name a node is shown with.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public sealed class NodeNameAttribute : Attribute
    {
        public string Name { get; }

        public NodeNameAttribute(string name) { Name = name; }
    }
}

namespace DynamoServices
{
    /// <summary>Marks a class whose created elements Dynamo traces between runs.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class RegisterForTraceAttribute : Attribute
    {
    }
}
