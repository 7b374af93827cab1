using System;
using System.Collections.Generic;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dynamo.Graph.Nodes;

using DynamoRevitExtensionsBTsut.DynHelpers;

using Revit.Elements;
using Revit.GeometryConversion;



namespace AnalyticalAutomation.AnalyticalElements
{
  /// <summary>
  /// The AnalyticalAutomation analytical member represents a physical Revit model of a line-based framing element used in an analytical model. The AnalyticalAutomation object is an architecturally decoupled model and has its own set of properties specific to analytical analysis.
  /// </summary>
  [DynamoServices.RegisterForTrace]
  public class AnalyticalMember : AnalyticalElement
  {
    /// <summary>
    /// The wrapped Revit member. InternalElement exposes it to the base class.
    /// </summary>
    internal Autodesk.Revit.DB.Structure.AnalyticalMember InternalAnalyticalMember { get; private set; }

    /// <summary>
    ///   Reference to the Revit Internal Element
    /// </summary>
    public override Autodesk.Revit.DB.Element InternalElement => InternalAnalyticalMember;

    /// <summary>
    /// Initializes an empty AnalyticalAutomation.AnalyticalElements.Member from an Autodesk.Revit.DB.Structure.AnalyticalMember.
    /// </summary>
    /// <param name="analyticalMember">An Autodesk.Revit.DB.Structure.AnalyticalMember to be wrapped.</param>
    private AnalyticalMember(Autodesk.Revit.DB.Structure.AnalyticalMember analyticalMember)
    {
      SafeInit(() => InitExistingAnalyticalMember(analyticalMember));
    }

    /// <summary>
    /// Initializes an empty AnalyticalAutomation.AnalyticalElements.Member from an Autodesk.Revit.DB.Curve.
    /// </summary>
    /// <param name="curve">An Autodesk.Revit.DB.Curve to be wrapped.</param>
    private AnalyticalMember(Autodesk.Revit.DB.Curve curve)
    {
      SafeInit(() => InitNewAnalyticalMember(curve));
    }

    /// <summary>
    /// Initializes AnalyticalAutomation.AnalyticalElements.Member from an Autodesk.Revit.DB.Structure.AnalyticalMember.
    /// </summary>
    /// <param name="analyticalMember">An Autodesk.Revit.DB.Structure.AnalyticalMember to be wrapped.</param>
    private void InitExistingAnalyticalMember(Autodesk.Revit.DB.Structure.AnalyticalMember analyticalMember)
    {
      InternalSetAnalyticalMember(analyticalMember);
    }

    /// <summary>
    /// Initializes AnalyticalAutomation.AnalyticalElements.Member from an Autodesk.Revit.DB.Curve.
    /// </summary>
    /// <param name="curve">An Autodesk.Revit.DB.Curve to be wrapped.</param>
    private void InitNewAnalyticalMember(Autodesk.Revit.DB.Curve curve)
    {
      // Creates a new Revit analytical member in the active document each time this runs.
      InternalSetAnalyticalMember(Autodesk.Revit.DB.Structure.AnalyticalMember.Create(RevitShared.Document, curve));
    }

    /// <summary>
    /// Set an Autodesk.Revit.DB.Structure.AnalyticalMember as underlying Autodesk.Revit.DB.Structure.AnalyticalMember within AnalyticalAutomation.AnalyticalElements.Member instance.
    /// </summary>
    /// <param name="analyticalMember">An Autodesk.Revit.DB.Structure.AnalyticalMember to be wrapped.</param>
    private void InternalSetAnalyticalMember(Autodesk.Revit.DB.Structure.AnalyticalMember analyticalMember)
    {
      // Id and UniqueId are copied from the wrapped member so base class lookups resolve to it.
      InternalAnalyticalMember = analyticalMember;
      InternalElementId = InternalAnalyticalMember.Id;
      InternalUniqueId = InternalAnalyticalMember.UniqueId;
    }

    [IsVisibleInDynamoLibrary(false)]
    public void SetCurve(Autodesk.DesignScript.Geometry.Curve curve)
    {
      if (curve == null)
      {
        return;
      }

      // An invalid curve throws here, whereas ByCurve logs it and returns null.
      if (!AnalyticalAutomation.Geometry.Curve.IsValidForAnalyticalMemberWithStatus(curve, out var curveValidForAnalyticalMemberStatus))
      {
        throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, Properties.Resources.R108, curveValidForAnalyticalMemberStatus.Message, nameof(curve)));
      }

      RevitServices.Transactions.TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);
      SetCurve(curve.ToRevitType());
      RevitServices.Transactions.TransactionManager.Instance.TransactionTaskDone();
    }

    /// <summary>
    /// Has no transaction handling of its own. The public overload opens and closes the task around
    /// it.
    /// </summary>
    private void SetCurve(Autodesk.Revit.DB.Curve curve)
    {
      InternalAnalyticalMember.SetCurve(curve);
    }

    /// <summary>
    /// Converts the Revit curve on every read, so each access yields a new geometry object.
    /// </summary>
    public Autodesk.DesignScript.Geometry.Curve Curve => InternalAnalyticalMember.GetCurve().ToProtoType(true);
    
    public object StructuralRole => InternalAnalyticalMember.StructuralRole;

    /// <summary>
    /// Sets the structural role of the AnalyticalAutomation analytical member.
    /// </summary>
    /// <param name="structuralRole">Structural role of the analytical member; if not set, the role is not defined.</param>
    /// <returns>AnalyticalAutomation analytical member.</returns>
    public AnalyticalMember SetStructuralRole(AnalyticalStructuralRole? structuralRole)
    {
      // A missing role is stored as unset rather than left unchanged.
      if (!structuralRole.HasValue)
      {
        structuralRole = AnalyticalStructuralRole.StructuralRoleUnset;
      }

      RevitServices.Transactions.TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);
      InternalAnalyticalMember.StructuralRole = structuralRole.Value;
      RevitServices.Transactions.TransactionManager.Instance.TransactionTaskDone();

      return this;
    }

    /// <summary>
    /// Creates an AnalyticalAutomation analytical member from a curve.
    /// In case of Analytical Model, the geometry must be projected before creating and connecting nodes are merged.
    /// </summary>
    /// <param name="curve">A geometric curve.</param>
    /// <returns>AnalyticalAutomation analytical member.</returns>
    public static AnalyticalMember ByCurve(Autodesk.DesignScript.Geometry.Curve curve)
    {
      if (RevitShared.Document.IsFamilyDocument)
      {
        throw new ArgumentException(Properties.Resources.R109);
      }

      if (curve == null)
      {
        throw new ArgumentNullException(nameof(curve));
      }

      // An invalid curve is logged and yields null instead of an exception.
      if (!AnalyticalAutomation.Geometry.Curve.IsValidForAnalyticalMemberWithStatus(curve, out var curveValidForAnalyticalMemberStatus))
      {
        RevitShared.WriteError(curveValidForAnalyticalMemberStatus.Message);
        return default;
      }

      // Always creates a new Revit member. No existing member is looked up.
      return new AnalyticalMember(curve.ToRevitType());
    }

    /// <summary>
    /// Creates AnalyticalAutomation analytical member from a curve.
    /// </summary>
    /// <param name="curve">A geometric curve.</param>
    /// <returns>Analytical elements.</returns>
    public static List<AnalyticalElement> ByCurves(Autodesk.DesignScript.Geometry.Curve curve)
    {
      List<AnalyticalElement> elements = new();

      // Returns null, not an empty list, when the curve is invalid.
      var analyticalMember = ByCurve(curve);
      if (analyticalMember == default)
      {
        return default;
      }

      elements.Add(analyticalMember);

      return elements;
    }

    /// <summary>
    /// Creates an AnalyticalAutomation analytical member from physical structural elements.
    /// </summary>
    /// <param name="element">A physical structural element.</param>
    /// <param name="updateGeometry">Updates geometrical data.</param>
    /// <param name="updateParameters">if set to <c>true</c> [update parameters].</param>
    /// <param name="addAssociation">If true the association to physical element is added, if set to false the association is removed, if not set nothing is done.</param>
    /// <returns>AnalyticalAutomation analytical member.</returns>
    [NodeCategory("Create")]
    public static AnalyticalMember ByElement(Revit.Elements.Element element, bool updateGeometry = true, bool updateParameters = true, bool? addAssociation = true)
    {
      if (RevitShared.Document.IsFamilyDocument)
      {
        throw new ArgumentException(Properties.Resources.R109);
      }

      if (element == default)
      {
        throw new ArgumentNullException(nameof(element));
      }

      if (!AnalyticalAutomation.RevitElements.Element.HasActualLocationValidForAnalyticalMemberWithStatus(element, out var elementValidForAnalyticalMemberStatus))
      {
        throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, Properties.Resources.R111, elementValidForAnalyticalMemberStatus.Message, nameof(element), element.Id));
      }

      AnalyticalMember analyticalMember = null;

      ActualLocationHelpers.LocationError locationError = default;
      // Reuses the member already associated with the physical element if there is one; otherwise
      // a new member is created from its location.
      var analyticalMemberRVT = AnalyticalElement.GetTracedAnalyticalElementIfExists(element) as Autodesk.Revit.DB.Structure.AnalyticalMember;
      if (analyticalMemberRVT == default)
      {
        // A location that is not a curve returns null without logging.
        if (AnalyticalAutomation.RevitElements.Element.GetActualLocation(element, out locationError, out var locationMessage) is not Autodesk.DesignScript.Geometry.Curve curve)
        {
          return default;
        }

        analyticalMember = new AnalyticalMember(curve.ToRevitType());
        // A newly created member always gets geometrical parameters, whatever updateGeometry says.
        analyticalMember.DeriveGeometricalParameters(element);
      }
      else
      {
        if (updateGeometry)
        {
          if (AnalyticalAutomation.RevitElements.Element.GetActualLocation(element, out locationError, out var locationMessage) is not Autodesk.DesignScript.Geometry.Curve curve)
          {
            return default;
          }

          analyticalMember = new AnalyticalMember(analyticalMemberRVT);
          // The curve is reset only when it differs, so an unchanged member is not edited.
          if (!curve.IsAlmostEqualTo(analyticalMember.Curve))
          {
            analyticalMember.SetCurve(curve.ToRevitType());
          }

          analyticalMember.DeriveGeometricalParameters(element);
        }
        else
        {
          // With updateGeometry false, the existing member is wrapped as is, including its curve
          // and rotation.
          analyticalMember = new AnalyticalMember(analyticalMemberRVT);
        }
      }

      if (updateParameters)
      {
        analyticalMember.DeriveNonGeometricalParameters(element);
      }

      if (addAssociation.HasValue)
      {
        if (addAssociation.Value)
        {
          // The edit flag is passed as true, so an existing association on either side is replaced
          // instead of throwing.
          analyticalMember.AssociateElement(element, true);
        }
        else
        {
          analyticalMember.RemoveAssociation();
        }
      }

      return analyticalMember;
    }

    public override void CalculateAdjustmentData()
    {
      CalculateAdjustmentDataFromAssociatedElement();
    }

    /// <summary>
    /// Derives geometrical parameters for the AnalyticalAutomation analytical member based on a physical Revit element.
    /// </summary>
    /// <param name="element">The element.</param>
    protected override void DeriveGeometricalParameters(Revit.Elements.Element element)
    {
      if (element == default)
      {
        return;
      }

      // Section rotation is the only geometrical parameter derived for members.
      setSectionRotation(element);
    }

    /// <summary>
    /// Derives non-geometrical parameters for the AnalyticalAutomation analytical member based on a physical Revit element.
    /// </summary>
    /// <param name="element">The element.</param>
    protected override void DeriveNonGeometricalParameters(Revit.Elements.Element element)
    {
      if (element == default)
      {
        return;
      }

      setStructuralRole(element);
      setSectionType(element);
      setStructuralMaterial(element);
    }

    /// <summary>
    /// Cleans geometrical data.
    /// </summary>
    private void cleanGeometricalParameters()
    {
      InternalAnalyticalMember.CrossSectionRotation = default;
    }

    /// <summary>
    /// Cleans non-geometrical data.
    /// </summary>
    private void cleanNonGeometricalParameters()
    {
      InternalAnalyticalMember.StructuralRole = AnalyticalStructuralRole.StructuralRoleUnset;
      InternalAnalyticalMember.SectionTypeId = ElementId.InvalidElementId;
      InternalAnalyticalMember.MaterialId = ElementId.InvalidElementId;
    }

    /// <summary>
    /// Set structural role from a Revit element to the AnalyticalAutomation analytical member.
    /// </summary>
    /// <param name="element">The element.</param>
    private void setStructuralRole(Revit.Elements.Element element)
    {
      // Categories other than framing and columns get an unset role.
      AnalyticalStructuralRole structuralRole = element.InternalElement.Category.BuiltInCategory switch
      {
        BuiltInCategory.OST_StructuralFraming => AnalyticalStructuralRole.StructuralRoleBeam,
        BuiltInCategory.OST_StructuralColumns => AnalyticalStructuralRole.StructuralRoleColumn,
        _ => AnalyticalStructuralRole.StructuralRoleUnset,
      };
      InternalAnalyticalMember.StructuralRole = structuralRole;
    }

    /// <summary>
    /// Set section type rotation angle from a Revit element to the AnalyticalAutomation analytical member.
    /// </summary>
    /// <param name="element">The element.</param>
    private void setSectionRotation(Revit.Elements.Element element)
    {
      var sectionRotation = 0.0;

      // When the element has a section rotation parameter, its value is used directly.
      Autodesk.Revit.DB.Parameter crossSectionRotationParameter = element.InternalElement.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_ROTATION);
      if (crossSectionRotationParameter != default)
      {
        sectionRotation = crossSectionRotationParameter.AsDouble();
      }
      else
      {
        // Without that parameter, only columns whose vertical framing style is 0 take rotation
        // from the transform. Every other element returns and keeps the member's current rotation.
        var forColumns = element.InternalElement.Category.BuiltInCategory == BuiltInCategory.OST_StructuralColumns && element.InternalElement.get_Parameter(BuiltInParameter.STRUCTURAL_VERTICAL_FRAMING_STYLE) is Autodesk.Revit.DB.Parameter vfs && vfs.AsInteger() == 0;

        if (!forColumns)
        {
          return;
        }

        Autodesk.Revit.DB.FamilyInstance instance = element.InternalElement as Autodesk.Revit.DB.FamilyInstance;
        if (instance == default)
        {
          return;
        }

        // Angle from the instance X axis to global X, measured about global Z. An unrotated
        // instance gives 0.
        sectionRotation = instance.GetTotalTransform().BasisX.AngleOnPlaneTo(XYZ.BasisX, XYZ.BasisZ);
      }

      // A value within 0.0001 of a full turn is stored as 0. For example, 6.2831 or -6.2832 both
      // become 0.
      if (Math.Abs(Math.Abs(sectionRotation) - Math.Tau) <= 0.0001)
      {
        sectionRotation = default;
      }

      InternalAnalyticalMember.CrossSectionRotation = sectionRotation;
    }

    /// <summary>
    /// Set section type from a Revit element to the AnalyticalAutomation analytical member.
    /// </summary>
    /// <param name="element">The element.</param>
    private void setSectionType(Revit.Elements.Element element)
    {
      // The element is looked up again by UniqueId. Anything that is not a family instance leaves
      // the section type unchanged.
      if (RevitShared.Document.GetElement(element.UniqueId) is Autodesk.Revit.DB.FamilyInstance fi)
      {
        InternalAnalyticalMember.SectionTypeId = fi.Symbol.Id;
      }
    }

    /// <summary>
    /// Set structural material from a Revit element to the AnalyticalAutomation analytical member.
    /// </summary>
    /// <param name="element">The element.</param>
    private void setStructuralMaterial(Revit.Elements.Element element)
    {
      InternalAnalyticalMember.MaterialId = Extensions.GetMaterialId(element.InternalElement);
    }

    /// <summary>
    /// Converts an Autodesk.Revit.DB.Structure.AnalyticalMember to a AnalyticalAutomation.AnalyticalElements.Member.
    /// </summary>
    /// <param name="element">An Autodesk.Revit.DB.Structure.AnalyticalMember to be wrapped.</param>
    /// <returns>AnalyticalAutomation analytical member.</returns>
    internal static AnalyticalMember ConvertFromRVTElement(Autodesk.Revit.DB.Structure.AnalyticalMember element)
    {
      return new AnalyticalMember(element);
    }

    [IsVisibleInDynamoLibrary(false)]
    public override string ToString()
    {
      if (InternalAnalyticalMember != null && InternalAnalyticalMember.IsValidObject)
      {
        var structuralRole = InternalAnalyticalMember.StructuralRole.ToString();
        // An id value of -1 is Revit's invalid element id, so the placeholder text is shown
        // instead of a name.
        var material = InternalAnalyticalMember.MaterialId.Value != -1 ? RevitShared.Document.GetElement(InternalAnalyticalMember.MaterialId).Name : Properties.Resources.R112;
        var sectionType = InternalAnalyticalMember.SectionTypeId.Value != -1 ? RevitShared.Document.GetElement(InternalAnalyticalMember.SectionTypeId).Name : Properties.Resources.R112;

        return string.Format(System.Globalization.CultureInfo.InvariantCulture, Properties.Resources.R113, new object[]
        {
          structuralRole,
          material,
          sectionType,
          Curve.ToString(),

        });
      }

      // A deleted or missing member falls back to the type name.
      return GetType().Name;
    }

  }
}
