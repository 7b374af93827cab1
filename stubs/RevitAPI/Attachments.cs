// Stand-in for the Revit API (Autodesk.Revit.DB): roofs and wall attachments.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Which end of a wall is attached.</summary>
    public enum AttachmentLocation { Top, Base }

    /// <summary>A roof. The stand-in's roofs have no shape (the example models its roof with framing); walls can be attached to them.</summary>
    public abstract class RoofBase : HostObject { }

    /// <summary>A roof drawn from a footprint.</summary>
    public class FootPrintRoof : RoofBase { }

    public partial class Wall
    {
        private readonly Dictionary<ElementId, AttachmentLocation> attachments = new Dictionary<ElementId, AttachmentLocation>();

        /// <summary>Attaches the wall's top or base to a roof or floor; the stand-in's wall keeps its own height.</summary>
        public void AddAttachment(ElementId targetId, AttachmentLocation attachmentLocation) => attachments[targetId] = attachmentLocation;

        /// <summary>The roofs or floors the wall's top or base is attached to.</summary>
        public ICollection<ElementId> GetAttachmentIds(AttachmentLocation location) => attachments.Where(a => a.Value == location).Select(a => a.Key).ToList();
    }
}
