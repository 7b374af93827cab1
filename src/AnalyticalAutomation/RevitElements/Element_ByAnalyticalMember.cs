/*
 * Creates or updates a Revit beam or column from an analytical member and returns either the
 * element or an error string, never throwing to the Dynamo graph for expected failures. The
 * category of the member's section type decides the kind: structural framing builds a beam, and
 * anything else builds a column. With no associated element, one is created, framing joins are
 * set, the element is associated, and type, material, rotation and column levels are copied from
 * the member. With an existing element, the code either rebuilds it (create the new one, delete
 * the old, re-associate, then inherit or restore parameters) or keeps it and optionally refreshes
 * parameters.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Revit.Elements;
using Dynamo.Graph.Nodes;
using DynamoRevitExtensionsBTsut.DynElementsSuppsDynRvt;
using AnalyticalAutomation.AnalyticalElements;
using AnalyticalAutomation.Properties;

namespace AnalyticalAutomation.RevitElements
{
    /// <summary>
    /// Functionality to be used in the Dynamo workspace for a Revit element.
    /// </summary>
    public static partial class Element
    {
        #region Public entry points

        /// <summary>
        /// Generates a revit element from the given analytical member, such as <see cref="Revit.Elements.StructuralFraming"/>.
        /// If the analytical member is previously associated (generated) with an item, it  can be updated.
        /// For StructuralFraming a default join is also generated.
        /// </summary>
        /// <param name="analyticalMember">The analytical member from which the element is generated. Its curve must be valid for a beam or a column, depending on its section type.</param>
        /// <param name="updateGeometry">[Optional, default value is <see langword="true"/>] If updating the revit element is desired when geometry is changed in a previous generation.</param>
        /// <param name="updateParameters">[Optional, default value is <see langword="true"/>] If updating the parameter values is desired when the analytical member parameters changes in a previous generation.</param>
        /// <param name="preserveExistingJoin">[Optional, default value is <see langword="true"/>] Don't prevent existing join between element ends, applicable only for StructuralFraming.</param>
        /// <param name="generateDefaultJoin">[Optional, default value is <see langword="true"/>] Try to join element ends, applicable only for StructuralFraming.</param>
        /// <returns>If generation is successful, the revit element is returned, else a string message gets returned, which corresponds to the first encountered error.</returns>
        [NodeCategory("Create")]
        public static object ByAnalyticalMember(Revit.Elements.Element analyticalMember, bool updateGeometry = true, bool updateParameters = true, bool preserveExistingJoin = true, bool generateDefaultJoin = true)
        {
            // Family documents are rejected first, because no project elements can be generated
            // there.
            if (RevitShared.Document.IsFamilyDocument) { return ERROR(Properties.Resources.CannotBeUsedInAFamilyProject); }
            // A null argument is reported as the exception's text, not thrown, keeping the node's
            // string-error contract.
            if (analyticalMember == null) { return ERROR(new ArgumentNullException(nameof(analyticalMember)).ToString()); }
            if (!(analyticalMember.InternalElement is Autodesk.Revit.DB.Structure.AnalyticalMember))
            {
                return ERROR(Properties.Resources.ElementMustBeAnalyticalMember, analyticalMember.Id);
            }

            // The member is rewrapped as the library's analytical member so its Curve and
            // association helpers can be used.
            var analyticalMemberDyn = AnalyticalElements.AnalyticalElement.ConvertFromElement(analyticalMember) as AnalyticalElements.AnalyticalMember;
            var analyticalMemberRvt = analyticalMemberDyn.InternalElement as Autodesk.Revit.DB.Structure.AnalyticalMember;
            if (analyticalMemberRvt == null) { return ERROR(Properties.Resources.ElementNotValid, analyticalMember.Id); }

            // The section type must exist in the document; its category drives every later
            // beam-or-column decision.
            var matchingTypeRvt = RevitShared.Document.GetElement(analyticalMemberRvt.SectionTypeId);
            if (matchingTypeRvt == null) { return ERROR(Properties.Resources.AnalyticalMemberDoesntHaveSectionType, analyticalMember.Id); }

            var matchingTypeCategoryType = matchingTypeRvt.Category.BuiltInCategory;
            // The same section type id is wrapped as a Dynamo FamilyType, which the creation
            // delegates need.
            var structuralFramingTypeDyn = ElementSelector.ByElementId(analyticalMemberRvt.SectionTypeId.Value) as Revit.Elements.FamilyType;

            //Create new element if not exists (new analytical member).
            var existingAnalyticalCounterpart = analyticalMemberDyn.GetAssociatedElementIfExists();
            // No associated element means this member was never generated, so the create path
            // runs.
            if (existingAnalyticalCounterpart is null)
            {
                Revit.Elements.Element element;
                // Only structural framing builds a beam; any other section category takes the
                // column branch.
                if (matchingTypeCategoryType == BuiltInCategory.OST_StructuralFraming)
                {
                    element = TryCreateStructuralFraming(analyticalMemberDyn, structuralFramingTypeDyn, out string errorMessage);
                    if (errorMessage != null) { return ERROR(errorMessage); }

                    // Joins are set only for newly created framing; rebuilt framing gets them only
                    // when preserveExistingJoin is false.
                    SetStructuralFramingJoin(element, generateDefaultJoin);
                }
                else
                {
                    element = TryCreateStructuralColumn(analyticalMemberDyn, structuralFramingTypeDyn, out string errorMessage);
                    if (errorMessage != null) { return ERROR(errorMessage); }
                }

                // The new element is associated before parameters are copied, so a parameter
                // failure still leaves the association in place.
                analyticalMemberDyn.AssociateElementWithNoElementTypeCheck(element);
                InheritAnalyticalMemberParameters(analyticalMemberRvt, element);
                return element;
            }

            //Get the associated element - beam or column
            LinearElementParametersValuesSet existingElementParametersValues;
            // Type, material, rotation and category of the existing element are captured before
            // any deletion, so they can be restored when updateParameters is false. Failing to
            // read them is reported as an association to an unsupported type.
            try
            {
                existingElementParametersValues = LinearElementParametersValuesSet.GetFrom(existingAnalyticalCounterpart);
            }
            catch (Exception)
            {
                return ERROR(Properties.Resources.AnalyticalMemberAssociatedToAnotherType_NoUpdate, analyticalMember.Id);
            }

            // For example, a member whose section type changed from a framing type to a column
            // type no longer matches its old beam, so nothing is updated.
            if (matchingTypeCategoryType != existingElementParametersValues.Category)
            {
                return ERROR(Properties.Resources.AnalyticalMemberAssociatedToAnotherType_NoUpdate, analyticalMember.Id);
            }

            Revit.Elements.Element resultElement;
            if (updateGeometry)
            {
                if (matchingTypeCategoryType == BuiltInCategory.OST_StructuralFraming)
                {
                    // Geometry is checked up front, so an invalid curve fails before anything is
                    // created or deleted.
                    if (analyticalMemberDyn.Curve.HasGeometryValidForStructuralFraming() == false)
                    {
                        return ERROR(Properties.Resources.AnalyticalMemberOfStructuralFramingWithInvalidGeometry, analyticalMember.Id);
                    }

                    // The replacement is created before the old element is deleted. If deletion
                    // fails, the replacement is deleted in turn and the old element stays in
                    // place, still associated.
                    resultElement = TryCreateStructuralFraming(analyticalMemberDyn, structuralFramingTypeDyn, out string errorMessage);
                    if (errorMessage != null) { return ERROR(errorMessage); }

                    TryToDeleteRevitElement(existingAnalyticalCounterpart.InternalElement.Id, out string exceptionMessage);
                    if (exceptionMessage != null) { TryToDeleteRevitElement(resultElement.InternalElement.Id, out _); return ERROR(exceptionMessage); }

                    // The old association is cleared only after the old element is gone; the new
                    // one is associated after the branch.
                    analyticalMemberDyn.RemoveAssociation();
                }
                else
                {
                    if (analyticalMemberDyn.Curve.HasGeometryValidForColumn() == false)
                    {
                        return ERROR(Properties.Resources.AnalyticalMemberOfStructuralColumnWithInvalidGeometry, analyticalMember.Id);
                    }

                    resultElement = TryCreateStructuralColumn(analyticalMemberDyn, structuralFramingTypeDyn, out string errorMessage);
                    if (errorMessage != null) { return ERROR(errorMessage); }

                    TryToDeleteRevitElement(existingAnalyticalCounterpart.InternalElement.Id, out string exceptionMessage);
                    if (exceptionMessage != null) { TryToDeleteRevitElement(resultElement.InternalElement.Id, out _); return ERROR(exceptionMessage); }

                    analyticalMemberDyn.RemoveAssociation();
                }

                analyticalMemberDyn.AssociateElementWithNoElementTypeCheck(resultElement);

                if (updateParameters)
                {
                    InheritAnalyticalMemberParameters(analyticalMemberRvt, resultElement);
                }
                else
                {
                    // Restores the captured type, material and rotation onto the rebuilt element
                    // in place of the member's values.
                    existingElementParametersValues.CopyTo(resultElement);
                }
            }
            else
            {
                // Without a geometry update, the existing element is kept as is, and only its
                // parameters may change.
                resultElement = existingAnalyticalCounterpart;

                if (updateParameters)
                {
                    InheritAnalyticalMemberParameters(analyticalMemberRvt, resultElement);
                }
            }

            // The category of the result, not of the section type, decides whether framing joins
            // apply.
            if (!preserveExistingJoin && resultElement.InternalElement.Category.BuiltInCategory == BuiltInCategory.OST_StructuralFraming)
            {
                SetStructuralFramingJoin(resultElement, generateDefaultJoin);
            }

            return resultElement;
        }

        #endregion

        #region Create methods

        /// <summary>
        /// Validates the curve and converts any creation exception into errorMessage. Callers test
        /// errorMessage for null rather than the returned element.
        /// </summary>
        private static Revit.Elements.Element TryCreateStructuralFraming(AnalyticalElements.AnalyticalMember analyticalMemberDyn, Revit.Elements.FamilyType structuralFramingTypeDyn, out string errorMessage)
        {
            Revit.Elements.Element createdElement = null;
            errorMessage = null;

            if (analyticalMemberDyn.Curve.HasGeometryValidForStructuralFraming() == false)
            {
                errorMessage = ERROR(Properties.Resources.AnalyticalMemberOfStructuralFramingWithInvalidGeometry, analyticalMemberDyn.Id);
                return createdElement;
            }

            try
            {
                createdElement = CreateStructuralFraming(analyticalMemberDyn, structuralFramingTypeDyn);
                return createdElement;
            }
            catch (Exception ex)
            {
                errorMessage = ERROR(ex.Message);
                return createdElement;
            }
        }

        private static Revit.Elements.Element CreateStructuralFraming(AnalyticalElements.AnalyticalMember analyticalMemberDyn, Revit.Elements.FamilyType structuralFramingTypeDyn)
        {
            var elementDyn = TryCreateStructuralLinearElement(analyticalMemberDyn, structuralFramingTypeDyn,
                analyticalMemberDyn.Curve, Revit.Elements.StructuralFraming.BeamByCurve);

            if (elementDyn != null)
            {
                // Set only when creation returned an element, after BeamByCurve placed it.
                elementDyn.SetElemDynParameterById(BuiltInParameter.SLANTED_COLUMN_TYPE_PARAM, 1);
            }

            return elementDyn;
        }

        /// <summary>
        /// Column counterpart of TryCreateStructuralFraming. An exception's message is passed back
        /// directly, which equals what the one-argument ERROR would return.
        /// </summary>
        private static Revit.Elements.StructuralFraming TryCreateStructuralColumn(AnalyticalElements.AnalyticalMember analyticalMemberDyn, Revit.Elements.FamilyType structuralFramingTypeDyn, out string errorMessage)
        {
            Revit.Elements.StructuralFraming createdElement = null;
            errorMessage = null;

            if (analyticalMemberDyn.Curve.HasGeometryValidForColumn() == false)
            {
                errorMessage = ERROR(Properties.Resources.AnalyticalMemberOfStructuralColumnWithInvalidGeometry, analyticalMemberDyn.Id);
                return createdElement;
            }

            try
            {
                createdElement = CreateStructuralColumn(analyticalMemberDyn, structuralFramingTypeDyn);
                return createdElement;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return createdElement;
            }
        }

        private static Revit.Elements.StructuralFraming CreateStructuralColumn(AnalyticalElements.AnalyticalMember analyticalMemberDyn, Revit.Elements.FamilyType structuralFramingType)
        {
            // Orients the column bottom to top. For example, a curve from Z=3 to Z=0 is reversed
            // to run from 0 to 3; equal start and end Z also leads to reversal.
            var curveDyn = analyticalMemberDyn.Curve.StartPoint.Z < analyticalMemberDyn.Curve.EndPoint.Z ?
                analyticalMemberDyn.Curve : analyticalMemberDyn.Curve.Reverse();

            return TryCreateStructuralLinearElement(analyticalMemberDyn, structuralFramingType, curveDyn, Revit.Elements.StructuralFraming.ColumnByCurve);
        }

        private static Revit.Elements.StructuralFraming TryCreateStructuralLinearElement(AnalyticalElements.AnalyticalMember analyticalMemberDyn, Revit.Elements.FamilyType structuralFramingTypeDyn, Autodesk.DesignScript.Geometry.Curve curveDyn, CreationMethod creationMethod)
        {
            var analyticalMemberRvt = analyticalMemberDyn.InternalElement as Autodesk.Revit.DB.Structure.AnalyticalMember;
            // A level id of -1 means the member has no level. The NotSupportedException is caught
            // by the TryCreate callers and turned into an error string.
            if (analyticalMemberRvt.LevelId.Value == -1)
            {
                throw new NotSupportedException(Properties.Resources.AnalyticalMemberPropertiesNotFullyGenerated);
            }

            var levelDyn = ElementSelector.ByElementId(analyticalMemberRvt.LevelId.Value) as Revit.Elements.Level;
            // The delegate is BeamByCurve or ColumnByCurve, so beams and columns share the level
            // lookup and the guard.
            return creationMethod(curveDyn, levelDyn, structuralFramingTypeDyn);
        }

        /// <summary>
        /// Copies section type, material and cross-section rotation from the member. Columns also
        /// get their top and base levels from the member's associated levels.
        /// </summary>
        private static void InheritAnalyticalMemberParameters(Autodesk.Revit.DB.Structure.AnalyticalMember analyticalMemberRvt, Revit.Elements.Element structuralElementDyn)
        {
            structuralElementDyn.SetElemDynParameterById(BuiltInParameter.ELEM_TYPE_PARAM, analyticalMemberRvt.SectionTypeId);
            structuralElementDyn.SetElemDynParameterById(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, analyticalMemberRvt.MaterialId, true);
            structuralElementDyn.SetElemDynParameterById(BuiltInParameter.ROTATE_OFFSET_PARAM, analyticalMemberRvt.CrossSectionRotation);

            var familyRvtCategory = RevitShared.Document.GetElement(analyticalMemberRvt.SectionTypeId).Category.BuiltInCategory;
            if (familyRvtCategory == BuiltInCategory.OST_StructuralColumns)
            {
                UpdateLevelsInheritedFromColumn(analyticalMemberRvt, structuralElementDyn as Revit.Elements.StructuralFraming);
            }
        }

        private static void UpdateLevelsInheritedFromColumn(Autodesk.Revit.DB.Structure.AnalyticalMember analyticalMemberRvt, Revit.Elements.StructuralFraming associatedColumnDyn)
        {
            // The highest associated level becomes the top level and the lowest becomes the base,
            // so the column's level constraints follow the member.
            var topLevelId = analyticalMemberRvt.GetHighestAssociatedLevel();
            associatedColumnDyn.SetElemDynParameterById(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, topLevelId);

            var baseLevelId = analyticalMemberRvt.GetLowestAssociatedLevel();
            associatedColumnDyn.SetElemDynParameterById(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, baseLevelId);
        }

        /// <summary>
        /// Ends 0 and 1 are both set, so the start and end of the framing always get the same join
        /// rule.
        /// </summary>
        private static void SetStructuralFramingJoin(Revit.Elements.Element structuralFramingDyn, bool isJoinAllowed)
        {
            if (isJoinAllowed)
            {
                StructuralFramingUtils.AllowJoinAtEnd(structuralFramingDyn.InternalElement as Autodesk.Revit.DB.FamilyInstance, 0);
                StructuralFramingUtils.AllowJoinAtEnd(structuralFramingDyn.InternalElement as Autodesk.Revit.DB.FamilyInstance, 1);
            }
            else
            {
                StructuralFramingUtils.DisallowJoinAtEnd(structuralFramingDyn.InternalElement as Autodesk.Revit.DB.FamilyInstance, 0);
                StructuralFramingUtils.DisallowJoinAtEnd(structuralFramingDyn.InternalElement as Autodesk.Revit.DB.FamilyInstance, 1);
            }
        }

        #endregion

        #region Internals

        /// <summary>
        /// Returns the text unchanged. It exists so every failure path goes through ERROR.
        /// </summary>
        private static string ERROR(string resourcesMessage)
        {
            return resourcesMessage;
        }

        /// <summary>
        /// Formats with invariant culture so the id prints without culture-specific grouping. For
        /// example, a resource containing {0} with id 1234 yields that text with 1234 in place of
        /// {0}.
        /// </summary>
        private static string ERROR(string resourcesMessage, long elementId)
        {
            return String.Format(global::System.Globalization.CultureInfo.InvariantCulture, resourcesMessage, elementId);
        }

        /// <summary>
        /// Never throws: a failure becomes errorMessage, which the rebuild paths use both to report
        /// and to roll back. InvalidElementId is skipped with no message.
        /// </summary>
        internal static void TryToDeleteRevitElement(ElementId elemToBeDeletedId, out string errorMessage)
        {
            errorMessage = null;

            if (elemToBeDeletedId == ElementId.InvalidElementId) { return; }


            try
            {
                RevitShared.Document.Delete(elemToBeDeletedId);
            }
            catch (Exception)
            {
                errorMessage = ERROR(Properties.Resources.AnalyticalCounterpartCannotBeDeleted, elemToBeDeletedId.Value);
            }
        }

        /// <summary>
        /// Snapshot of an element's type, material and rotation, with flags recording which
        /// parameters existed. CopyTo writes back only those that were present on the source
        /// element.
        /// </summary>
        private class LinearElementParametersValuesSet
        {
            public ElementId Type { get; private set; }
            public bool HasTypeParameter { get; private set; }

            public ElementId StructuralMaterial { get; private set; }
            public bool HasStructuralMaterialParameter { get; private set; }

            public double CrossSectionRotation { get; private set; }
            public bool HasCrossSectionRotationParameter { get; private set; }

            public BuiltInCategory Category { get; private set; }

            public static LinearElementParametersValuesSet GetFrom(Revit.Elements.Element element)
            {
                var result = new LinearElementParametersValuesSet();

                Autodesk.Revit.DB.Parameter tmpParameter;
                tmpParameter = element.InternalElement.GetParameterById(BuiltInParameter.ELEM_TYPE_PARAM);
                result.HasTypeParameter = !(tmpParameter is null);
                if (result.HasTypeParameter) { result.Type = tmpParameter.AsElementId(); }

                tmpParameter = element.InternalElement.GetParameterById(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                result.HasStructuralMaterialParameter = !(tmpParameter is null);
                if (result.HasStructuralMaterialParameter) { result.StructuralMaterial = tmpParameter.AsElementId(); }

                tmpParameter = element.InternalElement.GetParameterById(BuiltInParameter.ROTATE_OFFSET_PARAM);
                result.HasCrossSectionRotationParameter = !(tmpParameter is null);
                if (result.HasCrossSectionRotationParameter) { result.CrossSectionRotation = tmpParameter.AsDouble(); }

                // Compared against the section type category to reject updates across beam and
                // column kinds.
                result.Category = element.InternalElement.Category.BuiltInCategory;

                return result;
            }

            public void CopyTo(Revit.Elements.Element element)
            {
                if (HasTypeParameter)
                {
                    element.SetElemDynParameterById(BuiltInParameter.ELEM_TYPE_PARAM, Type);
                }

                if (HasStructuralMaterialParameter)
                {
                    element.SetElemDynParameterById(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, StructuralMaterial);
                }

                if (HasCrossSectionRotationParameter)
                {
                    element.SetElemDynParameterById(BuiltInParameter.ROTATE_OFFSET_PARAM, CrossSectionRotation);
                }
            }
        }

        /// <summary>
        /// Shared shape of StructuralFraming.BeamByCurve and ColumnByCurve, passed as method groups
        /// into TryCreateStructuralLinearElement.
        /// </summary>
        private delegate Revit.Elements.StructuralFraming CreationMethod(
            Autodesk.DesignScript.Geometry.Curve curve,
            Revit.Elements.Level level,
            Revit.Elements.FamilyType familyType
            );
        #endregion
    }
}
