using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitExtensionsBTsut
{
    /// <summary>
    /// Helpers on Revit host elements.
    /// </summary>
    public static class SuppsRvtApplier
    {
        public static HostObjectSuppsRvt SuppsRvt(this HostObject hostObject) => new HostObjectSuppsRvt(hostObject);
    }

    /// <summary>
    /// A wall or floor with the openings cut in it.
    /// </summary>
    public class HostObjectSuppsRvt
    {
        private readonly HostObject hostObject;

        internal HostObjectSuppsRvt(HostObject hostObject) { this.hostObject = hostObject; }

        /// <summary>
        /// The boundary of each opening cut in the host.
        /// </summary>
        public IList<CurveLoop> GetElementCutOuts() =>
            hostObject.FindInserts(true, false, false, false)
                .Select(id => hostObject.Document.GetElement(id))
                .OfType<Opening>()
                .Select(opening => CurveLoop.Create(opening.BoundaryCurves.Cast<Curve>().ToList()))
                .ToList();
    }
}
