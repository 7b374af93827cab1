/*
 * Creates or updates a Revit wall or floor from an analytical panel and returns the element or an
 * error string. DetermineMatchingElementType picks wall or floor and the matching type, and each
 * outcome without a type is rejected. New panels get a freshly built element, wall joins and an
 * association. Existing counterparts must be of the same kind. Their type is recorded, then the
 * element is either rebuilt (create new, delete old with rollback, re-associate, optionally
 * restore the old type) or kept with an optional type change. Floor openings use each opening's
 * outer contour, while wall openings are added only for rectangular ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Revit.Elements;
using Dynamo.Graph.Nodes;
using AnalyticalAutomation.AnalyticalElements;

namespace AnalyticalAutomation.RevitElements
{
    /// <summary>
    /// Functionality to be used in the Dynamo workspace for a Revit element.
    /// </summary>
    public static partial class Element
    {
        #region Public entry point

        /// <summary>
        /// Generates a revit element from the given analytical panel, i.e. its surface and optionally openings data, as <see cref="Revit.Elements.Wall"/> or <see cref="Revit.Elements.Floor"/>.
        /// If the element is new (i.e. not available), a new element is generated and associated.
        /// If the analytical panel is previously associated (generated) with an element, it  will be updated.
        /// </summary>
        /// <param name="analyticalPanel"> The analytical panel from which the element is generated. </param>
        /// <param name="updateGeometry"> Whether updating the consequent element geometry is desired when geometry is changed in a previous generation. Default value is <see langword="true"/>.</param>
        /// <param name="updateParameters"> Whether updating the element type is desired when the analytical panel parameters has changed in a previous generation. Default value is <see langword="true"/>.</param>
        /// <param name="includeOpenings"> Whether to set the openings of the analytical panel to the consequently generated element. Default value is <see langword="true"/>.</param>
        /// <param name="preserveExistingJoin"> Don't prevent existing joins, applicable only for wall. Default value is true.</param>
        /// <param name="generateDefaultJoin"> Try to join element ends, applicable only for wall. Default value is true.</param>
        /// <returns> If everything is valid, the resulted element is returned, else a <see langword="string"/> message gets returned. </returns>
        [NodeCategory("Create")]
        public static object ByAnalyticalPanel(Revit.Elements.Element analyticalPanel, bool updateGeometry = true, bool updateParameters = true, bool includeOpenings = true, bool preserveExistingJoin = true, bool generateDefaultJoin = true)
        {
            // Same early contract as ByAnalyticalMember: failures come back as strings, and a null
            // argument returns the exception text.
            if (RevitShared.Document.IsFamilyDocument) { return ERROR(Properties.Resources.CannotBeUsedInAFamilyProject); }
            if (analyticalPanel == null) { return ERROR(new ArgumentNullException(nameof(analyticalPanel)).ToString()); }

            if (!(analyticalPanel.InternalElement is Autodesk.Revit.DB.Structure.AnalyticalPanel))
            {
                return ERROR(Properties.Resources.ElementMustBeAnalyticalPanel, analyticalPanel.Id);
            }

            var analyticalPanelDyn = AnalyticalElements.AnalyticalElement.ConvertFromElement(analyticalPanel) as AnalyticalElements.AnalyticalPanel;
            if (!(analyticalPanelDyn.InternalElement is Autodesk.Revit.DB.Structure.AnalyticalPanel))
            {
                return ERROR(Properties.Resources.ElementNotValid, analyticalPanel.Id);
            }

            // matchingType can be null even when a kind is chosen, which the two checks below turn
            // into kind-specific errors.
            var categoryMatchResult = analyticalPanelDyn.DetermineMatchingElementType(out var matchingType);
            if (categoryMatchResult == AnalyticalPanelMatchingTypeEnum.Wall && matchingType is null)
            {
                return ERROR(Properties.Resources.AnalyticalPanelOfWallNotMathingType, analyticalPanel.Id);
            }
            if (categoryMatchResult == AnalyticalPanelMatchingTypeEnum.Floor && matchingType is null)
            {
                return ERROR(Properties.Resources.AnalyticalPanelOfFloorNotMathingType, analyticalPanel.Id);
            }
            // None is checked last, but it is reached regardless of matchingType.
            if (categoryMatchResult == AnalyticalPanelMatchingTypeEnum.None)
            {
                return ERROR(Properties.Resources.AnalyticalPanelNotMatchingType, analyticalPanel.Id);
            }

            var existingAnalyticalCounterpart = analyticalPanelDyn.GetAssociatedElementIfExists();
            if (existingAnalyticalCounterpart is null)
            {
                //Create new element if not exists (new analytical panel).
                Revit.Elements.Element element = TryCreatePlanarElement(analyticalPanelDyn, categoryMatchResult, matchingType, includeOpenings, out string errorMessage);
                if (errorMessage != null) { return ERROR(errorMessage); }

                if (categoryMatchResult == AnalyticalPanelMatchingTypeEnum.Wall)
                {
                    // New walls always get their ends' join rule set; new floors have no join
                    // step.
                    SetWallJoin(element, generateDefaultJoin);
                }

                analyticalPanelDyn.AssociateElementWithNoElementTypeCheck(element);

                return element;
            }

            // Rejects counterparts that are neither wall nor floor, and walls or floors whose kind
            // no longer matches the panel, for example a wall whose panel now matches a floor
            // type.
            if (!(existingAnalyticalCounterpart is Revit.Elements.Wall) && !(existingAnalyticalCounterpart is Revit.Elements.Floor) ||
                (existingAnalyticalCounterpart is Revit.Elements.Wall && categoryMatchResult != AnalyticalPanelMatchingTypeEnum.Wall) ||
                (existingAnalyticalCounterpart is Revit.Elements.Floor && categoryMatchResult != AnalyticalPanelMatchingTypeEnum.Floor))
            {
                return ERROR(Properties.Resources.AnalyticalPanelAssociatedToAnotherType_NoUpdate, analyticalPanel.Id);
            }

            // The old type is captured before the old element is deleted, so it can be reapplied
            // when updateParameters is false.
            HostObjAttributes existingElementType;
            if (existingAnalyticalCounterpart is Revit.Elements.Wall)
            {
                existingElementType = (existingAnalyticalCounterpart.InternalElement as Autodesk.Revit.DB.Wall).WallType;
            }
            else
            {
                existingElementType = (existingAnalyticalCounterpart.InternalElement as Autodesk.Revit.DB.Floor).FloorType;
            }

            Revit.Elements.Element resultElement;
            if (updateGeometry)
            {
                // Geometry is checked before creation, so an invalid surface fails without
                // touching the existing element.
                if (categoryMatchResult == AnalyticalPanelMatchingTypeEnum.Wall)
                {
                    if (analyticalPanelDyn.Surface.HasGeometryProperForWall() == false)
                    {
                        return ERROR(Properties.Resources.AnalyticalPanelOfWallWithInvalidGeometry, analyticalPanel.Id);
                    }
                }
                else if (analyticalPanelDyn.Surface.HasGeometryProperForFloor() == false)
                {
                    return ERROR(Properties.Resources.AnalyticalPanelOfFloorWithInvalidGeometry, analyticalPanel.Id);
                }

                // The replacement uses the newly matched type; it is swapped back to the old one
                // below if parameters are not updated.
                resultElement = TryCreatePlanarElement(analyticalPanelDyn, categoryMatchResult, matchingType, includeOpenings, out var errorMessage);
                if (errorMessage != null) { return ERROR(errorMessage); }

                // If the old element cannot be deleted, the replacement is deleted and the old
                // element stays associated.
                TryToDeleteRevitElement(existingAnalyticalCounterpart.InternalElement.Id, out string exceptionMessage);
                if (exceptionMessage != null) { TryToDeleteRevitElement(resultElement.InternalElement.Id, out _); return ERROR(exceptionMessage); }

                analyticalPanel.RemoveAssociation();

                analyticalPanelDyn.AssociateElementWithNoElementTypeCheck(resultElement);

                // Restores the captured wall or floor type on the rebuilt element; casts follow
                // the kind checked at the start of the update path.
                if (!updateParameters)
                {
                    if (resultElement is Revit.Elements.Wall)
                    {
                        (resultElement.InternalElement as Autodesk.Revit.DB.Wall).WallType = existingElementType as Autodesk.Revit.DB.WallType;
                    }
                    else
                    {
                        (resultElement.InternalElement as Autodesk.Revit.DB.Floor).FloorType = existingElementType as Autodesk.Revit.DB.FloorType;
                    }
                }
            }
            else
            {
                // Without a geometry update, the existing element is reused, and only its type may
                // change.
                resultElement = existingAnalyticalCounterpart;

                if (updateParameters)
                {
                    if (resultElement is Revit.Elements.Wall)
                    {
                        (resultElement.InternalElement as Autodesk.Revit.DB.Wall).WallType = matchingType as Autodesk.Revit.DB.WallType;
                    }
                    else
                    {
                        (resultElement.InternalElement as Autodesk.Revit.DB.Floor).FloorType = matchingType as Autodesk.Revit.DB.FloorType;
                    }
                }
            }

            // Joins are reset only on request, and only for walls.
            if (!preserveExistingJoin && resultElement is Revit.Elements.Wall)
            {
                SetWallJoin(resultElement, generateDefaultJoin);
            }

            return resultElement;
        }

        #endregion

        #region Create methods

        /// <summary>
        /// Rejects ellipse arcs in the panel outline and, when openings are included, in any
        /// opening, before anything is created. Creation exceptions become errorMessage, which
        /// callers test instead of the returned element.
        /// </summary>
        private static Revit.Elements.Element TryCreatePlanarElement(AnalyticalElements.AnalyticalPanel analyticalPanelDyn, AnalyticalPanelMatchingTypeEnum determinedType, HostObjAttributes matchingType, bool includeOpenings, out string errorMessage)
        {
            Revit.Elements.Element createdElement = null;
            errorMessage = null;

            if (analyticalPanelDyn.Surface.PerimeterCurves().Any(curveDyn => curveDyn is EllipseArc))
            {
                errorMessage = ERROR(Properties.Resources.AnalyticalPanelGeometryNotSupported_EllipseArcsNotSupported, analyticalPanelDyn.Id);
                return createdElement;
            }

            if (includeOpenings)
            {
                foreach (AnalyticalElements.AnalyticalOpening analyticalOpeningDyn in analyticalPanelDyn.Openings)
                {
                    if (analyticalOpeningDyn.Surface.PerimeterCurves().Any(curveDyn => curveDyn is EllipseArc))
                    {
                        errorMessage = ERROR(Properties.Resources.AnalyticalPanelOpeningsGeometryNotSupported_EllipseArcsNotSupported, analyticalPanelDyn.Id);
                        return createdElement;
                    }
                }
            }

            try
            {
                // Any kind other than Wall builds a floor; the public entry point has already
                // ruled out None.
                if (determinedType is AnalyticalPanelMatchingTypeEnum.Wall)
                {
                    createdElement = CreateWall(analyticalPanelDyn, matchingType, includeOpenings);
                }
                else
                {
                    createdElement = CreateFloor(analyticalPanelDyn, matchingType, includeOpenings);
                }
                return createdElement;
            }
            catch (Exception ex)
            {
                errorMessage = ERROR(ex.Message);
                return createdElement;
            }
        }


        /// <summary>
        /// The wall spans from the panel's lowest to its highest associated level. The wall type is
        /// null when matchingType is not a WallType.
        /// </summary>
        private static Revit.Elements.Wall CreateWall(AnalyticalElements.AnalyticalPanel analyticalPanelDyn, HostObjAttributes matchingType, bool includeOpenings)
        {
            var analyticalPanelRvt = analyticalPanelDyn.InternalElement as Autodesk.Revit.DB.Structure.AnalyticalPanel;
            var lowestLevelElementId = analyticalPanelRvt.GetLowestAssociatedLevel();
            var lowestLevelElement = Revit.Elements.ElementWrapper.ToDSType(RevitShared.Document.GetElement(lowestLevelElementId), true) as Revit.Elements.Level;
            var highestLevelElementId = analyticalPanelRvt.GetHighestAssociatedLevel();
            var highestLevelElement = Revit.Elements.ElementWrapper.ToDSType(RevitShared.Document.GetElement(highestLevelElementId), true) as Revit.Elements.Level;
            var surface = analyticalPanelDyn.Surface;
            var wallTypeElement = matchingType as Autodesk.Revit.DB.WallType;
            var wallType = wallTypeElement?.ToDSType(true) as Revit.Elements.WallType;
            var wallElement = Geometry.Wall.BySurface(surface, wallType, lowestLevelElement, highestLevelElement);

            if (wallElement != null && includeOpenings)
            {
                // Only rectangular openings are cut into walls. Other shapes are skipped without
                // any error.
                var rectangleOpenings = GetRectangleOpenings(analyticalPanelDyn);
                foreach (var rectangleOpening in rectangleOpenings)
                {
                    analyticalPanelRvt.Document.Create.NewOpening(
                        wallElement.InternalElement as Autodesk.Revit.DB.Wall,
                        rectangleOpening.Item1, rectangleOpening.Item2);
                }
            }
            return wallElement;
        }

        /// <summary>
        /// A floor needs only the lowest associated level; the floor type is null when matchingType
        /// is not a FloorType.
        /// </summary>
        private static Revit.Elements.Floor CreateFloor(AnalyticalElements.AnalyticalPanel analyticalPanelDyn, HostObjAttributes matchingType, bool includeOpenings)
        {
            var analyticalPanelRvt = analyticalPanelDyn.InternalElement as Autodesk.Revit.DB.Structure.AnalyticalPanel;
            var lowestLevelElementId = analyticalPanelRvt.GetLowestAssociatedLevel();
            var lowestLevelElement = Revit.Elements.ElementWrapper.ToDSType(RevitShared.Document.GetElement(lowestLevelElementId), true) as Revit.Elements.Level;
            var surface = analyticalPanelDyn.Surface;
            var floorTypeElement = matchingType as Autodesk.Revit.DB.FloorType;
            var floorType = floorTypeElement?.ToDSType(true) as Revit.Elements.FloorType;
            var floorElement = Geometry.Floor.BySurface(surface, floorType, lowestLevelElement);

            if (floorElement != null && includeOpenings)
            {
                // Every opening of the panel is cut from its outer contour, whatever its shape.
                var openings = GetOpenings(analyticalPanelDyn);
                foreach (CurveArray item in openings)
                {
                    analyticalPanelRvt.Document.Create.NewOpening(floorElement.InternalElement, item, true);
                }
            }

            return floorElement;
        }

        /// <summary>
        /// Builds one CurveArray per opening from its outer contour, in the order of the panel's
        /// Openings.
        /// </summary>
        private static CurveArrArray GetOpenings(AnalyticalElements.AnalyticalPanel analyticalPanelDyn)
        {
            var openings = new CurveArrArray();

            foreach (AnalyticalElements.AnalyticalOpening analyticalOpening in analyticalPanelDyn.Openings)
            {
                var curveArray = new CurveArray();

                foreach (var openingCurve in analyticalOpening.InternalAnalyticalOpening.GetOuterContour())
                {
                    curveArray.Append(openingCurve);
                }

                openings.Append(curveArray);
            }

            return openings;
        }

        /// <summary>
        /// Returns two corner points per rectangular opening. For a loop A→B, B→C, C→D, D→A,
        /// curves[0] starts at A and curves[1] ends at C, giving diagonally opposite corners. Loops
        /// without a plane, or that are not rectangular, are left out.
        /// </summary>
        private static List<Tuple<XYZ, XYZ>> GetRectangleOpenings(AnalyticalElements.AnalyticalPanel analyticalPanelDyn)
        {
            var openings = new List<Tuple<XYZ, XYZ>>();

            foreach (AnalyticalElements.AnalyticalOpening analyticalOpening in analyticalPanelDyn.Openings)
            {
                var curveLoop = analyticalOpening.InternalAnalyticalOpening.GetOuterContour();
                var plane = curveLoop.GetPlane();
                if (!(plane is null) && curveLoop.IsRectangular(plane))
                {
                    var curves = curveLoop.ToList();
                    var opening1 = curves[0].GetEndPoint(0);
                    var opening2 = curves[1].GetEndPoint(1);
                    openings.Add(new Tuple<XYZ, XYZ>(opening1, opening2));
                }
            }

            return openings;
        }

        /// <summary>
        /// Applies the same allow or disallow rule to both wall ends, 0 and 1.
        /// </summary>
        private static void SetWallJoin(Revit.Elements.Element wallDyn, bool isJoinAllowed)
        {
            if (isJoinAllowed)
            {
                Autodesk.Revit.DB.WallUtils.AllowWallJoinAtEnd(wallDyn.InternalElement as Autodesk.Revit.DB.Wall, 0);
                Autodesk.Revit.DB.WallUtils.AllowWallJoinAtEnd(wallDyn.InternalElement as Autodesk.Revit.DB.Wall, 1);
            }
            else
            {
                Autodesk.Revit.DB.WallUtils.DisallowWallJoinAtEnd(wallDyn.InternalElement as Autodesk.Revit.DB.Wall, 0);
                Autodesk.Revit.DB.WallUtils.DisallowWallJoinAtEnd(wallDyn.InternalElement as Autodesk.Revit.DB.Wall, 1);
            }
        }

        #endregion
    }
}
