using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using Revit.Elements;


namespace AnalyticalAutomation.AnalyticalElements
{
  /// <summary>
  /// The AnalyticalElement represents an OBase base class for AnalyticalAutomation.Analytical* elements.
  /// </summary>
  public abstract class AnalyticalElement : Revit.Elements.Element
  {
    /// <summary>
    /// Derives geometrical parameters for the analytical element.
    /// </summary>
    /// <param name="element">The element.</param>
    protected abstract void DeriveGeometricalParameters(Revit.Elements.Element element);

    /// <summary>
    /// Derives non-geometrical parameters for the analytical element.
    /// </summary>
    /// <param name="element">The element.</param>
    protected abstract void DeriveNonGeometricalParameters(Revit.Elements.Element element);

    /// <summary>
    /// Calculates the adjustment data.
    /// </summary>
    public abstract void CalculateAdjustmentData();

    /// <summary>
    /// Calculates the adjustment data from the associated physical element: its surrounding tolerance and the elements joined to it.
    /// </summary>
    protected void CalculateAdjustmentDataFromAssociatedElement()
    {
      // Without an associated physical element, the tolerance and the nearby set keep their
      // earlier values.
      Revit.Elements.Element element = Extensions.GetAssociatedElementIfExists(this);
      if (element == default)
      {
        return;
      }

      // The tolerance is based on the first item of the thickness tuple computed for the physical
      // element.
      SurroundingTolerance = Utilities.AdjustmentUtilities.GetSurroundingTolerance(element.InternalElement, Utilities.AdjustmentUtilities.ComputeThickness(element.InternalElement).Item1);
      // Only framing, columns, walls and floors are candidates for joined elements. Foundations
      // are absent here, although association accepts them.
      var bbMap = Utilities.AdjustmentUtilities.GetElementsBoundingBoxMap(new List<BuiltInCategory>
      {
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_Walls,
        BuiltInCategory.OST_Floors
      }, default);
      // Inflating on all sides lets an element touching any face count as joined.
      var joinedElementIds = Utilities.AdjustmentUtilities.FindJoinedElements(element.InternalElement, bbMap, new Utilities.InflateOptions(Utilities.InflateType.AllSides) );

      // The set is never cleared here, so repeated calls keep ids from earlier calls, and
      // duplicates collapse.
      foreach (var elementId in joinedElementIds)
      {
        NearbyPhysicalElements.Add(elementId);
      }
    }

    /// <summary>
    ///   Tolerance value for surrounding elements.
    /// </summary>
    public double SurroundingTolerance { get; set; }

    /// <summary>
    ///   The nearby physical (primarily structural) element IDs.
    /// </summary>
    public HashSet<ElementId> NearbyPhysicalElements { get; } = new();

    /// <summary>
    /// Converts an existing element to an analytical element. The association is stored.
    /// </summary>
    /// <param name="element">Revit element</param>
    /// <returns>AnalyticalAutomation analytical element</returns>
    public static AnalyticalElement ConvertFromElement(Revit.Elements.Element element)
    {
      // Released API objects are purged before a new wrapper is built, and again after batch
      // creation.
      RevitShared.Document.Application.PurgeReleasedAPIObjects();

      if (RevitShared.Document.IsFamilyDocument)
      {
        throw new ArgumentException(Properties.Resources.R100);
      }

      if (element == default || element.InternalElement == default)
      {
        throw new ArgumentNullException(nameof(element));
      }

      // Only Revit analytical members and panels can be wrapped. Any other element throws below
      // with its id.
      if (element.InternalElement is Autodesk.Revit.DB.Structure.AnalyticalMember analyticalMember)
      {
        return AnalyticalMember.ConvertFromRVTElement(analyticalMember);
      }

      if (element.InternalElement is Autodesk.Revit.DB.Structure.AnalyticalPanel analyticalPanel)
      {
        return AnalyticalPanel.ConvertFromRVTElement(analyticalPanel);
      }

      throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, Properties.Resources.R101, nameof(element), element.Id));
    }

    /// <summary>
    /// Associates an element.
    /// </summary>
    /// <param name="element">The element.</param>
    /// <param name="editExistingAssociation">if set to <c>true</c> [edit existing association].</param>
    /// <returns>AnalyticalElement.</returns>
    public AnalyticalElement AssociateElement(Revit.Elements.Element element, bool editExistingAssociation = false)
    {
      if (RevitShared.Document.IsFamilyDocument)
      {
        throw new ArgumentException(Properties.Resources.R102);
      }

      // This check runs first and already removes an existing association of the physical element
      // in its own transaction task, even if a later step returns early.
      var isElementVerifiedOk = VerifyPhysicalElementForAssociation(element, editExistingAssociation);
      if (!isElementVerifiedOk)
      {
        return this;
      }

      var isAnalyticalElementVerifiedOk = VerifyAnalyticalElementForAssociation(this, editExistingAssociation);
      if (!isElementVerifiedOk)
      {
        return this;
      }

      if (isElementVerifiedOk && isAnalyticalElementVerifiedOk)
      {
        // The transaction is ensured but not marked done here, so it stays open for the
        // surrounding transaction handling.
        RevitServices.Transactions.TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);
        AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document)
            .AddAssociation(InternalElementId, element.InternalElement.Id);
      }

      return this;
    }

    /// <summary>
    /// Associates an element with one or more AnalyticalAutomation analytical elements.
    /// </summary>
    /// <param name="element">Revit element</param>
    /// <param name="analyticalElements">AnalyticalAutomation analytical elements</param>
    /// <param name="editExistingAssociation">If true and the association already exists, the association is edited.</param>
    /// <returns>List of AnalyticalAutomation analytical elements.</returns>
    public static List<AnalyticalElement> AssociateElements(Revit.Elements.Element element, List<AnalyticalElement> analyticalElements, bool editExistingAssociation = false)
    {
      if (RevitShared.Document.IsFamilyDocument)
      {
        throw new ArgumentException(Properties.Resources.R102);
      }

      // A null element, a null list or any null entry returns null instead of throwing.
      if (element == default || analyticalElements == default || analyticalElements.Contains(default))
      {
        return default;
      }

      // Verification removes any existing association of the physical element. That removal has
      // already happened if an analytical element fails afterwards.
      var isElementVerifiedOk = VerifyPhysicalElementForAssociation(element, editExistingAssociation);

      var isAnalyticalElementVerifiedOk = true;
      // Stops at the first analytical element that fails. Elements checked before it have already
      // had their existing associations removed.
      foreach (var analyticalElement in analyticalElements)
      {
        isAnalyticalElementVerifiedOk = VerifyAnalyticalElementForAssociation(analyticalElement, editExistingAssociation);
        if (!isAnalyticalElementVerifiedOk)
        {
          break;
        }
      }

      if (isElementVerifiedOk && isAnalyticalElementVerifiedOk)
      {
        ISet<ElementId> physicalIds = new HashSet<ElementId>()
        {
          element.InternalElement.Id
        };

        // Every analytical id is linked to the single physical id in one call.
        ISet<ElementId> analyticalIds = analyticalElements.Select(x => x.InternalElementId).ToHashSet();

        RevitServices.Transactions.TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);
        AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document)
            .AddAssociation(analyticalIds, physicalIds);
      }

      return analyticalElements;
    }

    /// <summary>
    /// Creates AnalyticalAutomation analytical elements from Revit elements and their respective geometries.
    /// </summary>
    /// <param name="structuralElements">The structural elements.</param>
    /// <param name="geometry">Analytical geometries.</param>
    /// <param name="updateParameters">if set to <c>false</c>, parameters are not updated. This is useful in the case of extending the analytical member if identity data exists.</param>
    /// <param name="editExistingAssociation">If true and the association already exists, the association is edited.</param>
    /// <returns>AnalyticalAutomation analytical elements.</returns>
    public static List<AnalyticalElement> CreateAnalyticalElements(List<Revit.Elements.Element> structuralElements, List<Autodesk.DesignScript.Geometry.Geometry> geometry, bool updateParameters = true, bool editExistingAssociation = true)
    {
      RevitShared.Document.Application.PurgeReleasedAPIObjects();

      // Elements and geometries are paired by index, so both lists must have the same count.
      if (structuralElements == default || geometry == default || structuralElements.Count != geometry.Count)
      {
        throw new ArgumentException(nameof(structuralElements));
      }

      _ = RevitExtensionsBTsut.Extensions.UpdateStatusWindowMessage(Properties.Resources.R184);

      var analyticalElements = new List<AnalyticalElement>();
      for (int i = 0; i < structuralElements.Count; i++)
      {
        // Abort is checked before each element. Elements created before the abort stay in the
        // document.
        if (RevitExtensionsBTsut.Extensions.IsOperationAborted())
        {
          throw new OperationCanceledException();
        }

        // A null entry throws and ends the whole batch, unlike failures inside creation, which are
        // logged and skipped.
        if (structuralElements[i] == default || geometry[i] == default)
        {
          throw new ArgumentException(nameof(structuralElements));
        }

        RevitShared.StartCreateNewElement(structuralElements[i].Id);

        var isError = false;
        List<AnalyticalElement> analyticalElement = null;
        // A failure for one element is logged and the loop continues. That element contributes
        // nothing to the result.
        try
        {
          analyticalElement = ByGeometries(structuralElements[i], geometry[i], updateParameters);
          if (analyticalElement != null && analyticalElement.Count > 0)
          {
            AssociateElements(structuralElements[i], analyticalElement, editExistingAssociation);
          }
        }
        catch (Exception e)
        {
          isError = true;
          RevitShared.WriteError(e.Message);
        }
        // A null or empty result without an exception is reported as an unsupported element.
        if ((analyticalElement == null || analyticalElement.Count == 0) && !isError)
        {
          RevitShared.WriteError("Element not supported.");
        }

        if (analyticalElement != null && analyticalElement.Count > 0)
        {
          analyticalElements.AddRange(analyticalElement);
        }
      }
      RevitShared.Document.Application.PurgeReleasedAPIObjects();

      return analyticalElements;
    }

    /// <summary>
    /// Creates AnalyticalAutomation analytical elements from a Revit element and their respective analytical surface or curve geometry. Note: Revit element is mandatory due to internal parameter derivation.
    /// </summary>
    /// <param name="element">Revit element.</param>
    /// <param name="geometry">Analytical surface or curve.</param>
    /// <param name="updateParameters">if set to <c>false</c>, parameters are not updated. This is useful in the case of extending the analytical member if identity data exists.</param>
    /// <returns>AnalyticalAutomation analytical elements.</returns>
    public static List<AnalyticalElement> ByGeometries(Revit.Elements.Element element, Autodesk.DesignScript.Geometry.Geometry geometry, bool updateParameters = true)
    {
      if (element == default)
      {
        throw new ArgumentNullException(nameof(element));
      }

      // Marks creation for this element before the geometry type is checked.
      RevitShared.StartCreateNewElement(element.Id);

      Autodesk.DesignScript.Geometry.Curve curve = geometry as Autodesk.DesignScript.Geometry.Curve;
      Autodesk.DesignScript.Geometry.Surface surface = geometry as Autodesk.DesignScript.Geometry.Surface;

      // Anything that is neither a curve nor a surface, null included, is reported as a null
      // geometry argument.
      if (curve == null && surface == null)
      {
        throw new ArgumentNullException(nameof(geometry));
      }

      if (RevitShared.Document.IsFamilyDocument)
      {
        throw new ArgumentException(Properties.Resources.R102);
      }

      var analyticalElements = new List<AnalyticalElement>();

      if (curve != null)
      {
        // Member creation uses only the curve. The element is used for parameter derivation below.
        analyticalElements = AnalyticalMember.ByCurves(curve);
      }
      else if (surface != null)
      {
        analyticalElements = AnalyticalPanel.BySurfaces(element, surface);
      }

      // ByCurves returns null for an invalid curve, hence the null check.
      if (updateParameters && analyticalElements != null)
      {
        foreach (var analyticalElement in analyticalElements)
        {
          if (analyticalElement != default)
          {
            // Geometrical parameters are derived before non-geometrical ones for each created
            // element.
            analyticalElement.DeriveGeometricalParameters(element);
            analyticalElement.DeriveNonGeometricalParameters(element);
          }
        }
      }

      RevitShared.Document.Application.PurgeReleasedAPIObjects();

      return analyticalElements;
    }

    /// <summary>
    /// Verifies if the element has association.
    /// </summary>
    /// <param name="element">Revit physical element.</param>
    /// <returns>true if association exists; otherwise false.</returns>
    public static bool HasAssociation(Revit.Elements.Element element)
    {
      if (element == default || element.InternalElement == default)
      {
        return false;
      }

      AnalyticalToPhysicalAssociationManager manager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
      if (manager == null)
      {
        return false;
      }

      return manager.HasAssociation(element.InternalElement.Id);
    }

    /// <summary>
    /// Gets the Revit traced analytical element.
    /// </summary>
    /// <param name="element">Revit physical element.</param>
    /// <returns>Analytical element if it exists; otherwise, <see langword="null"/>.</returns>
    [IsVisibleInDynamoLibrary(false)]
    public static Autodesk.Revit.DB.Structure.AnalyticalElement GetTracedAnalyticalElementIfExists(Revit.Elements.Element element)
    {
      if (element == default || element.InternalElement == default)
      {
        return default;
      }

      AnalyticalToPhysicalAssociationManager manager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
      if (manager == null || !manager.HasAssociation(element.InternalElement.Id))
      {
        return default;
      }

      // Returns null when the associated element is not a Revit analytical element.
      return RevitShared.Document.GetElement(manager.GetAssociatedElementId(element.InternalElement.Id)) as Autodesk.Revit.DB.Structure.AnalyticalElement;
    }

    /// <summary>
    /// The format and provider are ignored; output is the same as the parameterless overload.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public override string ToString(string format, IFormatProvider formatProvider)
    {
      return ToString();
    }

    /// <summary>
    /// Verifies the physical element for association.
    /// </summary>
    /// <param name="element">The element.</param>
    /// <param name="editExistingAssociation">if set to <c>true</c> [edit existing association].</param>
    /// <returns><c>true</c> if is verified, <c>false</c> otherwise.</returns>
    private static bool VerifyPhysicalElementForAssociation(Revit.Elements.Element element, bool editExistingAssociation = false)
    {
      if (RevitShared.Document.IsFamilyDocument)
      {
        throw new ArgumentException(Properties.Resources.R102);
      }

      AnalyticalToPhysicalAssociationManager manager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
      if (manager == null || element == default)
      {
        return false;
      }

      // Foundations are accepted for association, but they are not a structural-role category for
      // members.
      var validCategories = new List<BuiltInCategory>
      {
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_Walls,
        BuiltInCategory.OST_StructuralFoundation
      };

      var isValidCategory = validCategories.Contains(element.InternalElement.Category.BuiltInCategory);
      if (!isValidCategory)
      {
        throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, Properties.Resources.R103, nameof(element), element.Id));
      }

      ElementId elementId = element.InternalElement.Id;
      Boolean hasIdAssociated = manager.HasAssociation(elementId);
      // Without the edit flag, an existing association throws a message that names the flag.
      if (!editExistingAssociation)
      {

        if (hasIdAssociated)
        {
          throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, Properties.Resources.R107, elementId.Value) + System.Environment.NewLine + string.Format(System.Globalization.CultureInfo.InvariantCulture, Properties.Resources.R105, nameof(editExistingAssociation)));
        }
      }

      // With the edit flag, the existing association is removed so a new one can be added. The
      // removal runs in its own transaction task, closed below.
      RevitServices.Transactions.TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);
      if (hasIdAssociated)
      {
        manager.RemoveAssociation(elementId);
      }

      RevitServices.Transactions.TransactionManager.Instance.TransactionTaskDone();

      return true;
    }

    /// <summary>
    /// Verifies the analytical element for association.
    /// </summary>
    /// <param name="analyticalElement">The analytical element.</param>
    /// <param name="editExistingAssociation">if set to <c>true</c> [edit existing association].</param>
    /// <returns><c>true</c> if valid; <c>false</c> otherwise.</returns>
    private static bool VerifyAnalyticalElementForAssociation(AnalyticalElement analyticalElement, bool editExistingAssociation = false)
    {
      if (analyticalElement == default)
      {
        return false;
      }

      AnalyticalToPhysicalAssociationManager manager = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(RevitShared.Document);
      if (manager == null)
      {
        return false;
      }

      // Same rules as for the physical element, keyed by the analytical element id.
      ElementId elementId = analyticalElement.InternalElementId;
      Boolean hasIdAssociated = manager.HasAssociation(elementId);
      if (!editExistingAssociation)
      {

        if (hasIdAssociated)
        {
          throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, Properties.Resources.R106, elementId.Value) + System.Environment.NewLine + string.Format(System.Globalization.CultureInfo.InvariantCulture, Properties.Resources.R105, nameof(editExistingAssociation)));
        }
      }

      RevitServices.Transactions.TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);
      if (hasIdAssociated)
      {
        manager.RemoveAssociation(elementId);
      }

      RevitServices.Transactions.TransactionManager.Instance.TransactionTaskDone();

      return true;
    }
  }
}
