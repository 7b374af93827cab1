// Stand-in for the Revit API (Autodesk.Revit.DB): built-in parameters, read from and written to an element's state.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>The built-in parameters the library names. Which element has which is listed where the element is defined.</summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ANALYTICAL_OFFSET_PARAM,
        ANALYTICAL_REFERENCE_LEVEL_PARAM,
        EDGE_IS_SHOWN_IN_ANALYTICAL_MODEL,
        ELEM_TYPE_PARAM,
        FAMILY_BASE_LEVEL_PARAM,
        FAMILY_BASE_LEVEL_OFFSET_PARAM,
        FAMILY_TOP_LEVEL_PARAM,
        FAMILY_TOP_LEVEL_OFFSET_PARAM,
        FLOOR_ATTR_THICKNESS_PARAM,
        FLOOR_HEIGHTABOVELEVEL_PARAM,
        LEVEL_IS_STRUCTURAL,
        ROOF_ATTR_THICKNESS_PARAM,
        ROTATE_OFFSET_PARAM,
        SLANTED_COLUMN_TYPE_PARAM,
        STRUCTURAL_ANALYTICAL_BOTTOM_LEVEL_PARAM,
        STRUCTURAL_ANALYTICAL_TOP_LEVEL_PARAM,
        STRUCTURAL_FLOOR_CORE_THICKNESS,
        STRUCTURAL_MATERIAL_PARAM,
        STRUCTURAL_SECTION_ROTATION,
        STRUCTURAL_VERTICAL_FRAMING_STYLE,
        WALL_ATTR_WIDTH_PARAM,
        WALL_BASE_CONSTRAINT,
        WALL_BASE_OFFSET,
        WALL_HEIGHT_TYPE,
        WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL,
        WALL_TOP_OFFSET,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        internal Definition(string name) { Name = name; }

        public string Name { get; }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(BuiltInParameter builtInParameter) : base(builtInParameter.ToString()) { BuiltInParameter = builtInParameter; }

        public BuiltInParameter BuiltInParameter { get; }
    }

    /// <summary>A parameter of an element: its value is read from the element's state each time, and Set writes it back.</summary>
    public class Parameter
    {
        private readonly ParameterBinding binding;

        internal Parameter(Element element, ParameterBinding binding)
        {
            Element = element;
            this.binding = binding;
            Definition = new InternalDefinition(binding.Id);
        }

        public Element Element { get; }

        public Definition Definition { get; }

        public StorageType StorageType => binding.StorageType;

        public bool IsReadOnly => binding.Set == null;

        public bool HasValue => binding.Get() != null;

        public double AsDouble() => binding.Get() is double d ? d : binding.Get() is int i ? i : 0;

        public int AsInteger() => binding.Get() is int i ? i : 0;

        public ElementId AsElementId() => binding.Get() as ElementId ?? ElementId.InvalidElementId;

        /// <summary>Writes a length (feet), an angle (radians) or another number; false when the parameter is read-only, not a number or the value is refused.</summary>
        public bool Set(double value) => StorageType == StorageType.Double && Write(value);

        /// <summary>Writes an integer (or a number, which accepts integers); false otherwise.</summary>
        public bool Set(int value) =>
            StorageType == StorageType.Integer ? Write(value) : StorageType == StorageType.Double && Write((double)value);

        public bool Set(ElementId value) => StorageType == StorageType.ElementId && value != null && Write(value);

        public bool Set(string value) => StorageType == StorageType.String && Write(value);

        private bool Write(object value) => binding.Set != null && binding.Set(value);
    }

    /// <summary>How one built-in parameter of an element reads and writes the element's state (not a Revit type).</summary>
    internal sealed class ParameterBinding
    {
        public ParameterBinding(BuiltInParameter id, StorageType storageType, Func<object> get, Func<object, bool> set = null)
        {
            Id = id;
            StorageType = storageType;
            Get = get;
            Set = set;
        }

        public BuiltInParameter Id { get; }
        public StorageType StorageType { get; }
        public Func<object> Get { get; }

        /// <summary>Writes the value and tells whether it was accepted; null for a read-only parameter.</summary>
        public Func<object, bool> Set { get; }

        public static ParameterBinding ForDouble(BuiltInParameter id, Func<double> get, Action<double> set = null) =>
            new ParameterBinding(id, StorageType.Double, () => get(), set == null ? null : (Func<object, bool>)(v => { set((double)v); return true; }));

        public static ParameterBinding ForElementId(BuiltInParameter id, Func<ElementId> get, Func<ElementId, bool> set = null) =>
            new ParameterBinding(id, StorageType.ElementId, () => get(), set == null ? null : (Func<object, bool>)(v => set((ElementId)v)));

        public static ParameterBinding ForInteger(BuiltInParameter id, Func<int> get, Func<int, bool> set = null) =>
            new ParameterBinding(id, StorageType.Integer, () => get(), set == null ? null : (Func<object, bool>)(v => set((int)v)));
    }
}
