// Stand-in for the Revit API (Autodesk.Revit.DB): an in-memory project document that holds elements by id.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public int PurgeCount { get; private set; }

        /// <summary>Frees released API wrapper objects; in memory there is nothing to free.</summary>
        public void PurgeReleasedAPIObjects() { PurgeCount++; }
    }
}

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly Dictionary<ElementId, Element> elements = new Dictionary<ElementId, Element>();
        private Units units = new Units();
        private long nextId = 1000;

        public Autodesk.Revit.ApplicationServices.Application Application { get; } = new Autodesk.Revit.ApplicationServices.Application();

        public string Title { get; set; } = "Project";

        public Units GetUnits() => units;

        public void SetUnits(Units newUnits) { units = newUnits; }

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id, out var element) ? element : null;

        internal IEnumerable<Element> Elements => elements.Values;

        /// <summary>Adds an element created by a caller and gives it its id.</summary>
        public T AddElement<T>(T element) where T : Element
        {
            element.Id = new ElementId(nextId++);
            element.Document = this;
            elements[element.Id] = element;
            return element;
        }

        public ICollection<ElementId> Delete(ElementId id)
        {
            var deleted = new List<ElementId>();
            if (elements.Remove(id)) deleted.Add(id);
            return deleted;
        }
    }

    public class ElementId : System.IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public long Value { get; }

        public ElementId(long id) { Value = id; }

        public ElementId(int id) { Value = id; }

        public bool Equals(ElementId other) => other is object && Value == other.Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public string Name { get; set; } = string.Empty;
        public string UniqueId => "aa-" + Id.Value.ToString("x8");
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;
    }

    public class Level : Element
    {
        /// <summary>Elevation in feet.</summary>
        public double Elevation { get; set; }
        public double ProjectElevation => Elevation;
    }

    public class Grid : Element
    {
        public Curve Curve { get; set; }
    }
}
