// Stand-in for Dynamo for Revit's RevitServices library: the document the graph runs on.
using Autodesk.Revit.DB;

namespace RevitServices.Persistence
{
    public class DocumentManager
    {
        public static DocumentManager Instance { get; } = new DocumentManager();

        /// <summary>The Revit document of the graph; the host (the example, a test) sets it.</summary>
        public Document CurrentDBDocument { get; set; }
    }
}
