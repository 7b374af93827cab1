// Stand-in for the Revit API (Autodesk.Revit.DB): roofs, wall attachments, reference points and geometry references, as the library names them.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Which end of a wall is attached.</summary>
    public enum AttachmentLocation { Top, Base }

    /// <summary>A roof. The stand-in document holds none: its roofs are modelled with framing.</summary>
    public abstract class RoofBase : HostObject { }

    /// <summary>An adaptive reference point.</summary>
    public class ReferencePoint : Element { }

    /// <summary>A reference to a piece of an element's geometry.</summary>
    public class Reference { }

    public partial class Wall
    {
        /// <summary>The roofs or floors the wall's top or base is attached to; the stand-in's walls run from level to level, attached to nothing.</summary>
        public ICollection<ElementId> GetAttachmentIds(AttachmentLocation location) => new List<ElementId>();
    }
}
