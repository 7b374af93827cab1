// Stand-in for Dynamo for Revit's RevitNodes library (Revit.Elements.Category): the category wrapper of Dynamo's Categories node.
using System;
using RevitServices.Persistence;
using DB = Autodesk.Revit.DB;

namespace Revit.Elements
{
    public class Category
    {
        private Category(DB.Category category) { InternalCategory = category; }

        internal DB.Category InternalCategory { get; }

        /// <summary>The category's id number.</summary>
        public long Id => InternalCategory.Id.Value;

        public string Name => InternalCategory.Name;

        /// <summary>The current document's category of that name (e.g. "Structural Columns"), or null.</summary>
        public static Category ByName(string name)
        {
            var document = DocumentManager.Instance.CurrentDBDocument;
            foreach (DB.BuiltInCategory builtInCategory in Enum.GetValues(typeof(DB.BuiltInCategory)))
            {
                var category = DB.Category.GetCategory(document, builtInCategory);
                if (category != null && category.Name == name) return new Category(category);
            }
            return null;
        }

        public override string ToString() => $"Category(Name = {Name})";
    }
}
