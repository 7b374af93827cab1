// Stand-in for the Revit API (Autodesk.Revit.DB): an in-memory project document that holds elements by id.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public int PurgeCount { get; private set; }

        /// <summary>Frees released API wrapper objects; in memory there is nothing to free.</summary>
        public void PurgeReleasedAPIObjects() { PurgeCount++; }

        /// <summary>The shortest curve the model accepts, in feet.</summary>
        public double ShortCurveTolerance => Autodesk.Revit.DB.Tolerances.ShortCurve;

        /// <summary>Points closer than this (feet) are one point.</summary>
        public double VertexTolerance => Autodesk.Revit.DB.Tolerances.Vertex;
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The project: elements by id. Everything read from an element (parameters, location, geometry, bounding box,
    /// analytical openings and associations) is computed from the elements' state when it is read, so there is
    /// nothing to regenerate. Transactions are not enforced.
    /// </summary>
    public class Document
    {
        private readonly Dictionary<ElementId, Element> elements = new Dictionary<ElementId, Element>();
        private readonly List<Element> ordered = new List<Element>();
        private readonly Dictionary<BuiltInCategory, Category> categories = new Dictionary<BuiltInCategory, Category>();
        private Units units = new Units();
        private long nextId = 1000;
        private long nextSystemId = 100000;

        public Document()
        {
            Settings = new Settings(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            ActiveView = AddElement(new View { Name = "{3D}" });
            AnalyticalNodes = new AnalyticalNodes(this);
            AddSystemElement(new FillPatternElement(new FillPattern("<Solid fill>", true)) { Name = "<Solid fill>" });
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; } = new Autodesk.Revit.ApplicationServices.Application();

        public string Title { get; set; } = "Project";

        /// <summary>False for a project; a caller may set it to play a family document.</summary>
        public bool IsFamilyDocument { get; set; }

        /// <summary>The view the user works in; the document starts with a 3D view that shows every element.</summary>
        public View ActiveView { get; set; }

        public Settings Settings { get; }

        /// <summary>Creates openings (see Autodesk.Revit.Creation.Document).</summary>
        public Autodesk.Revit.Creation.Document Create { get; }

        public Units GetUnits() => units;

        public void SetUnits(Units newUnits) { units = newUnits; }

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id, out var element) ? element : null;

        public Element GetElement(string uniqueId) => uniqueId == null ? null : ordered.FirstOrDefault(e => e.UniqueId == uniqueId);

        /// <summary>The elements in the order of their ids.</summary>
        internal IEnumerable<Element> Elements => ordered.ToList();

        internal IEnumerable<Level> Levels => Elements.OfType<Level>();

        /// <summary>Adds an element created by a caller and gives it its id.</summary>
        public T AddElement<T>(T element) where T : Element
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            if (element.Document != null) throw new InvalidOperationException("The element is already in a document.");
            Add(element, nextId++);
            if (element is Structure.AnalyticalElement) AnalyticalNodes.Update();
            return element;
        }

        /// <summary>Adds an element the document makes for itself (analytical nodes, fill patterns), with ids of their own range
        /// so that the ids of the elements callers add do not depend on them.</summary>
        internal T AddSystemElement<T>(T element) where T : Element => Add(element, nextSystemId++);

        private T Add<T>(T element, long id) where T : Element
        {
            element.Id = new ElementId(id);
            element.Document = this;
            elements[element.Id] = element;
            int index = ordered.FindIndex(e => e.Id.Value > id);
            ordered.Insert(index < 0 ? ordered.Count : index, element);
            return element;
        }

        /// <summary>The analytical nodes of the analytical members, panels and openings.</summary>
        internal AnalyticalNodes AnalyticalNodes { get; }

        /// <summary>
        /// Deletes an element and those that depend on it (a panel's analytical openings, a host's openings and sketch,
        /// a type's instances), removes them from their analytical associations, and returns all the deleted ids.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var deleted = new List<ElementId>();
            var pending = new Stack<ElementId>(ids.Reverse());
            while (pending.Count > 0)
            {
                var id = pending.Pop();
                if (deleted.Contains(id) || !elements.TryGetValue(id, out var element)) continue;
                deleted.Add(id);
                foreach (var dependent in element.DependentIds().Reverse()) pending.Push(dependent);
            }
            bool analytical = deleted.Any(id => elements[id] is Structure.AnalyticalElement);
            foreach (var id in deleted)
            {
                ordered.Remove(elements[id]);
                elements.Remove(id);
            }
            if (analytical) AnalyticalNodes.Update();
            associationManager?.Forget(deleted);
            // Revit's Document.ActiveView cannot be set, but this stub's can, and deleting its
            // view leaves it null.
            if (ActiveView != null && deleted.Contains(ActiveView.Id)) ActiveView = null;
            return deleted;
        }

        /// <summary>Updates the model; here everything is computed when read, so there is nothing to do.</summary>
        public void Regenerate() { }

        private Structure.AnalyticalToPhysicalAssociationManager associationManager;

        internal Structure.AnalyticalToPhysicalAssociationManager AssociationManager =>
            associationManager ?? (associationManager = new Structure.AnalyticalToPhysicalAssociationManager(this));

        internal Category GetCategory(BuiltInCategory builtInCategory)
        {
            if (builtInCategory == BuiltInCategory.INVALID) return null;
            if (!categories.TryGetValue(builtInCategory, out var category))
            {
                category = new Category(builtInCategory);
                categories.Add(builtInCategory, category);
            }
            return category;
        }

        /// <summary>The level whose elevation is closest to a height (the lower one on a tie), or the invalid id when there is none.</summary>
        internal ElementId LevelClosestTo(double z) =>
            Levels.OrderBy(l => Math.Abs(l.ProjectElevation - z)).ThenBy(l => l.ProjectElevation).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    }

    /// <summary>The document's settings: its categories.</summary>
    public class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }

        public Categories Categories { get; }
    }

    public class Categories
    {
        private readonly Document document;

        internal Categories(Document document) { this.document = document; }

        public Category this[BuiltInCategory builtInCategory] => document.GetCategory(builtInCategory);
    }
}
