using Autodesk.DesignScript.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;

using Revit.Elements;


namespace AnalyticalAutomation.AnalyticalElements
{
  /// <summary>
  /// The AnalyticalAutomation analytical opening represents a physical Revit model of a inclined element used in an analytical model. The AnalyticalAutomation object is an architecturally decoupled model and has its own set of properties specific to analytical analysis.
  /// In Analytical Model, there are no nodes or it would be problematic to generate them.
  /// </summary>
  [DynamoServices.RegisterForTrace]
  public class AnalyticalOpening : Revit.Elements.Element
  {
    /// <summary>
    /// The wrapped Revit opening. It is assigned only in InternalSetAnalyticalOpening, which also
    /// copies its Id and UniqueId.
    /// </summary>
    internal Autodesk.Revit.DB.Structure.AnalyticalOpening InternalAnalyticalOpening { get; private set; }


    /// <summary>
    ///   Reference to the Revit Internal Element
    /// </summary>
    public override Autodesk.Revit.DB.Element InternalElement => InternalAnalyticalOpening;

    private static Autodesk.Revit.DB.Document document => RevitShared.Document;

    /// <summary>
    /// Initializes an empty AnalyticalAutomation.AnalyticalElements.Opening from an Autodesk.Revit.DB.Structure.AnalyticalOpening.
    /// </summary>
    /// <param name="analyticalOpening">An Autodesk.Revit.DB.Structure.AnalyticalOpening to be wrapped.</param>
    internal AnalyticalOpening(Autodesk.Revit.DB.Structure.AnalyticalOpening analyticalOpening)
    {
      // This constructor only wraps an opening that already exists in the document; it never
      // creates one.
      SafeInit(() => InitExistingAnalyticalOpening(analyticalOpening));
    }

    /// <summary>
    /// Initializes AnalyticalAutomation.AnalyticalElements.Opening from an Autodesk.Revit.DB.Structure.AnalyticalOpening.
    /// </summary>
    /// <param name="analyticalOpening">An Autodesk.Revit.DB.Structure.AnalyticalOpening to be wrapped.</param>
    private void InitExistingAnalyticalOpening(Autodesk.Revit.DB.Structure.AnalyticalOpening analyticalOpening)
    {
      InternalSetAnalyticalOpening(analyticalOpening);
    }

    /// <summary>
    /// Set an Autodesk.Revit.DB.Structure.AnalyticalOpening as underlying Autodesk.Revit.DB.Structure.AnalyticalOpening within AnalyticalAutomation.AnalyticalElements.Opening instance.
    /// </summary>
    /// <param name="analyticalOpening">An Autodesk.Revit.DB.Structure.AnalyticalOpening to be wrapped.</param>
    private void InternalSetAnalyticalOpening(Autodesk.Revit.DB.Structure.AnalyticalOpening analyticalOpening)
    {
      // Store the opening first, because the next two lines read Id and UniqueId from it. A null
      // argument throws at the Id read.
      InternalAnalyticalOpening = analyticalOpening;
      InternalElementId = InternalAnalyticalOpening.Id;
      InternalUniqueId = InternalAnalyticalOpening.UniqueId;
    }

    /// <summary>
    /// Yields null when nothing is wrapped or the element has been deleted, so reading it after
    /// deletion does not throw.
    /// </summary>
    public Surface Surface => InternalAnalyticalOpening != null && InternalAnalyticalOpening.IsValidObject ? InternalAnalyticalOpening.GetOuterContour().SuppsDynRvt().GetSurface(true) : null;
  }
}
