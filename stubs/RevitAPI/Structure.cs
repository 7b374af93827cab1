// Stand-in for the Revit API (Autodesk.Revit.DB.Structure): the structural analytical model.
namespace Autodesk.Revit.DB.Structure
{
    public enum AnalyticalStructuralRole
    {
        StructuralRoleUnset = 0,
        StructuralRoleBeam,
        StructuralRoleColumn,
        StructuralRoleFloor,
        StructuralRoleWall,
        StructuralRoleFoundation,
    }
}
