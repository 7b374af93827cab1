// Stand-in for the Revit API (Autodesk.Revit.DB): collecting a document's elements through filters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);

        public bool PassesFilter(Element element) => element != null && Passes(element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory category;
        private readonly bool inverted;

        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }

        public ElementCategoryFilter(BuiltInCategory category, bool inverted)
        {
            this.category = category;
            this.inverted = inverted;
        }

        internal override bool Passes(Element element) => (element.Category?.BuiltInCategory == category) != inverted;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> categories;
        private readonly bool inverted;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted)
        {
            this.categories = new HashSet<BuiltInCategory>(categories ?? throw new ArgumentNullException(nameof(categories)));
            this.inverted = inverted;
        }

        internal override bool Passes(Element element) =>
            (element.Category != null && categories.Contains(element.Category.BuiltInCategory)) != inverted;
    }

    /// <summary>Passes the elements of a class or of a class derived from it.</summary>
    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;

        /// <summary>
        /// This stub accepts any type. Revit throws an ArgumentException for element classes that
        /// its native filters cannot handle, such as some subclasses that exist only in the API.
        /// </summary>
        public ElementClassFilter(Type type) { this.type = type ?? throw new ArgumentNullException(nameof(type)); }

        internal override bool Passes(Element element) => type.IsInstanceOfType(element);
    }

    /// <summary>A box between two corners (feet).</summary>
    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = minimumPoint;
            MaximumPoint = maximumPoint;
        }

        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
    }

    /// <summary>Passes the elements whose bounding box meets the outline (touching counts).</summary>
    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline outline;

        public BoundingBoxIntersectsFilter(Outline outline) { this.outline = outline ?? throw new ArgumentNullException(nameof(outline)); }

        internal override bool Passes(Element element)
        {
            var box = element.get_BoundingBox(null);
            return box != null && Enumerable.Range(0, 3).All(i => box.Min[i] <= outline.MaximumPoint[i] && outline.MinimumPoint[i] <= box.Max[i]);
        }
    }

    /// <summary>The elements of a document (in the order of their ids) that pass every filter applied so far.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document document;
        private readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            this.document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>The elements visible in a view: in the stand-in every element that is not a type and has a category other than views and materials.</summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            if (!(document.GetElement(viewId) is View)) throw new ArgumentException("The id is not a view of the document.");
            filters.Add(e => !(e is ElementType) && e.Category != null && !(e is View) && !(e is Material));
        }

        private FilteredElementCollector With(Func<Element, bool> filter)
        {
            filters.Add(filter);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));

        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));

        public FilteredElementCollector WherePasses(ElementFilter filter) => With(filter.Passes);

        public FilteredElementCollector WhereElementIsNotElementType() => With(e => !(e is ElementType));

        public FilteredElementCollector Excluding(ICollection<ElementId> ids) => With(e => !ids.Contains(e.Id));

        private IEnumerable<Element> Collect() => document.Elements.Where(e => filters.All(f => f(e)));

        public IList<Element> ToElements() => Collect().ToList();

        public ICollection<ElementId> ToElementIds() => Collect().Select(e => e.Id).ToList();

        public Element FirstElement() => Collect().FirstOrDefault();

        public int GetElementCount() => Collect().Count();

        public IEnumerator<Element> GetEnumerator() => Collect().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
