// Stand-in for the Revit API (Autodesk.Revit.DB): roofs and wall attachments.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Which end of a wall is attached.</summary>
    public enum AttachmentLocation { Top, Base }

    /// <summary>A roof. The stand-in document holds none: its roofs are modelled with framing.</summary>
    public abstract class RoofBase : HostObject { }

    public partial class Wall
    {
        /// <summary>The roofs or floors the wall's top or base is attached to; the stand-in's walls run from level to level, attached to nothing.</summary>
        public ICollection<ElementId> GetAttachmentIds(AttachmentLocation location) => new List<ElementId>();
    }
}
