/*
 * Works out the actual location geometry of a Revit element, and on top of that decides whether
 * the element can yield an analytical member or an analytical panel. The element's built-in
 * category picks which wrapper from the extension library does the work: framing and columns
 * produce a curve, while floors, foundations and walls produce a surface. hasActualLocation is the
 * non-throwing yes/no form of the same dispatch. When it answers false, the public queries still
 * call GetActualLocation, only to catch the exception text as the reason. The status classes then
 * turn the chosen enum value plus any caught text into the message shown to Dynamo users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dynamo.Graph.Nodes;
using DynamoRevitExtensionsBTsut.DynElementsSuppsDynRvt;
using DynamoRevitExtensionsBTsut.DynHelpers;
using AnalyticalAutomation.AnalyticalElements;
using AnalyticalAutomation.Geometry;
using Revit.Elements;

namespace AnalyticalAutomation.RevitElements
{
    /// <summary>
    /// Anything that can be done with Revit element.
    /// </summary>
    public static partial class Element
    {
        #region Without dynamo attribute
        /// <summary>
        /// Returns the actual location geometry of a structural member.
        /// </summary>
        /// <param name="element"> Structural member for which the actual location geometry should be returned. </param>
        /// <param name="error"> If LocationError.None will be assigned if this method does not raise an error. </param>
        /// <param name="exceptionMessage"> If the method does not raise an error this string will be empty. </param>
        /// <returns> The actual location geometry in proper class corresponding with the respective subtype of AnalyticalAutomation.AnalyticalElements. </returns>
        public static Autodesk.DesignScript.Geometry.Geometry GetActualLocation(this Revit.Elements.Element element, out ActualLocationHelpers.LocationError error, out string exceptionMessage)
        {
            // Both out values are set before anything can throw, so a successful dispatch that
            // never touches them still reports no error and an empty message.
            error = ActualLocationHelpers.LocationError.None;
            exceptionMessage = string.Empty;

            if (element == null) { throw new ArgumentNullException(nameof(element)); }
            // In-place models are rejected before the category is read, so they never reach a
            // wrapper.
            if (element.SuppsDynRvt().IsInPlaceModel()) { throw new ArgumentException(Properties.Resources.ColumnIsInPlaceModel); }

            // The category, not the runtime wrapper type, chooses the branch. The wrapper type is
            // then checked inside each branch, and a mismatch throws the same resource message as
            // an unsupported category.
            var builtInCategory = element.InternalElement.Category.BuiltInCategory;
            if (builtInCategory == BuiltInCategory.OST_StructuralFraming)
            {
                if (element is Revit.Elements.StructuralFraming)
                {
                    return (element as Revit.Elements.StructuralFraming).SuppsDynRvtBeam().GetActualLocation(out error, out exceptionMessage);
                }
                else
                {
                    throw new ArgumentException(Properties.Resources.ParameterRevitElementEmpty);
                }
            }
            else if (builtInCategory == BuiltInCategory.OST_StructuralColumns)
            {
                // Columns are also expected as Revit.Elements.StructuralFraming wrappers; only the
                // extension wrapper differs (column rather than beam), which decides how the
                // location is computed.
                if (element is Revit.Elements.StructuralFraming)
                {
                    return (element as Revit.Elements.StructuralFraming).SuppsDynRvtColumn().GetActualLocation(out error, out exceptionMessage);
                }
                else
                {
                    throw new ArgumentException(Properties.Resources.ParameterRevitElementEmpty);
                }
            }
            else if (builtInCategory == BuiltInCategory.OST_Floors || builtInCategory == BuiltInCategory.OST_StructuralFoundation)
            {
                if (element is Revit.Elements.Floor)
                {
                    return (element as Revit.Elements.Floor).SuppsDynRvt().GetActualLocation(out error, out exceptionMessage);
                }
                else
                {
                    throw new ArgumentException(Properties.Resources.ParameterRevitElementEmpty);
                }
            }
            else if (builtInCategory == BuiltInCategory.OST_Walls)
            {
                if (element is Revit.Elements.Wall)
                {
                    return (element as Revit.Elements.Wall).SuppsDynRvt().GetActualLocation(out error, out exceptionMessage);
                }
                else
                {
                    throw new ArgumentException(Properties.Resources.ParameterRevitElementEmpty);
                }
            }
            else
            {
                // Any category outside framing, columns, floors, foundations and walls throws
                // here, which HasActualLocation and the validity checks catch to get a reason.
                throw new ArgumentException(Properties.Resources.ParameterRevitElementEmpty);
            }
        }

        /// <summary>
        /// Mirrors the dispatch in GetActualLocation but answers false instead of throwing for
        /// in-place models, wrapper mismatches and other categories. Only a null element throws.
        /// The &amp;&amp; short-circuits, so the cast and the wrapper call run only when the type
        /// test succeeds.
        /// </summary>
        internal static bool hasActualLocation(this Revit.Elements.Element element)
        {
            if (element == null) { throw new ArgumentNullException(nameof(element)); }
            if (element.SuppsDynRvt().IsInPlaceModel()) { return false; }

            var builtInCategory = element.InternalElement.Category.BuiltInCategory;
            if (builtInCategory == BuiltInCategory.OST_StructuralFraming)
            {
                return element is Revit.Elements.StructuralFraming && (element as Revit.Elements.StructuralFraming).SuppsDynRvtBeam().HasActualLocation();
            }
            else if (builtInCategory == BuiltInCategory.OST_StructuralColumns)
            {
                return element is Revit.Elements.StructuralFraming && (element as Revit.Elements.StructuralFraming).SuppsDynRvtColumn().HasActualLocation();
            }
            else if (builtInCategory == BuiltInCategory.OST_Floors || builtInCategory == BuiltInCategory.OST_StructuralFoundation)
            {
                return element is Revit.Elements.Floor && (element as Revit.Elements.Floor).SuppsDynRvt().HasActualLocation();
            }
            else if (builtInCategory == BuiltInCategory.OST_Walls)
            {
                return element is Revit.Elements.Wall && (element as Revit.Elements.Wall).SuppsDynRvt().HasActualLocation();
            }
            else
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Whether an analytical member can be generated from the element. 
        /// E.g. Valid element category, has actual location, actual location - valid for analytical member. 
        /// </summary>
        /// <param name="element"></param>
        /// <returns> True if <paramref name="element"/> is valid for analytical member. </returns>
        /// <exception cref="System.ArgumentException"></exception>
        [NodeCategory("Query")]
        [MultiReturn(new[] { "bool", "exceptionMessage" })]
        public static Dictionary<string, object> HasActualLocation(this Revit.Elements.Element element)
        {
            // A null element throws ArgumentNullException here and reaches the Dynamo node,
            // because no try block surrounds this call.
            bool hasActualLocation = element.hasActualLocation();
            string exceptionMessage = string.Empty;

            if (!hasActualLocation)
            {
                try
                {
                    // The geometry is thrown away; the call exists only so a thrown exception, or
                    // the method's own out message, becomes the reason reported under
                    // "exceptionMessage". When the answer is true, the message stays empty.
                    _ = element.GetActualLocation(out ActualLocationHelpers.LocationError error, out exceptionMessage);
                }
                catch (Exception ex)
                {
                    exceptionMessage = ex.Message;
                }
            }

            // Keys must match the names in the MultiReturn attribute, or Dynamo cannot map them to
            // output ports.
            return new Dictionary<string, object>
            {
                { "bool", hasActualLocation },
                { "exceptionMessage", exceptionMessage },
            };
        }

        /// <summary>
        /// Whether an analytical member can be generated from the element. 
        /// E.g. Valid element category, has actual location, actual location - valid for analytical member. 
        /// </summary>
        /// <param name="element"></param>
        /// <returns> True if <paramref name="element"/> is valid for analytical member. </returns>
        /// <exception cref="System.ArgumentException"></exception>
        [NodeCategory("Query")]
        [MultiReturn(new[] { "bool", "exceptionMessage" })]
        public static Dictionary<string, object> IsValidForAnalyticalMember(this Revit.Elements.Element element)
        {
            if (element == null) { throw new ArgumentNullException(nameof(element)); }

            // The status message is returned even when IsValid is true; for Valid it is an empty
            // string.
            bool IsValid = element.HasActualLocationValidForAnalyticalMemberWithStatus(out ElementValidForAnalyticalMemberStatus status);

            return new Dictionary<string, object>
            {
                { "bool", IsValid },
                { "exceptionMessage", status.Message },
            };
        }

        /// <summary>
        /// Checks run in a fixed order: null, category, presence of an actual location, then curve
        /// validity. The first failure decides the status. The status starts as
        /// ElementHasNoActualLocation, so a null element reports that reason.
        /// </summary>
        internal static bool HasActualLocationValidForAnalyticalMemberWithStatus(this Revit.Elements.Element element, out ElementValidForAnalyticalMemberStatus status)
        {
            status = new ElementValidForAnalyticalMemberStatus(ElementValidForAnalyticalMemberStatusEnum.ElementHasNoActualLocation);

            if (element is null) { return false; }

            var builtInCategory = element.InternalElement.Category.BuiltInCategory;

            // Only framing and columns can give a member. Floors and walls stop here with
            // ElementCategoryNotValid, before any geometry is computed.
            if (builtInCategory != BuiltInCategory.OST_StructuralFraming &&
                builtInCategory != BuiltInCategory.OST_StructuralColumns)
            {
                status = new ElementValidForAnalyticalMemberStatus(ElementValidForAnalyticalMemberStatusEnum.ElementCategoryNotValid);
                return false;
            };

            ActualLocationHelpers.LocationError error = ActualLocationHelpers.LocationError.None;
            string exceptionMessage;
            string message = null;

            if (element.hasActualLocation() == false)
            {
                try
                {
                    // Only the text of a thrown exception is kept. If the call returns normally,
                    // message stays null and the status carries no extra line.
                    _ = element.GetActualLocation(out error, out exceptionMessage);
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                }

                status = new ElementValidForAnalyticalMemberStatus(ElementValidForAnalyticalMemberStatusEnum.ElementHasNoActualLocation, message);
                return false;
            }

            try
            {
                // GetActualLocation runs again here, and anything it or the curve check throws is
                // caught below as ActualLocationNotValid. The curve check's own status message
                // becomes the extra line.
                if (Geometry.Curve.IsValidForAnalyticalMemberWithStatus(element.GetActualLocation(out error, out exceptionMessage) as Autodesk.DesignScript.Geometry.Curve, out Geometry.Curve.CurveValidForAnalyticalMemberStatus curveStatus) == false)
                {
                    status = new ElementValidForAnalyticalMemberStatus(ElementValidForAnalyticalMemberStatusEnum.ActualLocationNotValid, curveStatus.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                status = new ElementValidForAnalyticalMemberStatus(ElementValidForAnalyticalMemberStatusEnum.ActualLocationNotValid, message);
                return false;
            }

            // Reached only after every check passed.
            status = new ElementValidForAnalyticalMemberStatus(ElementValidForAnalyticalMemberStatusEnum.Valid);
            return true;
        }

        /// <summary>
        /// Whether an analytical panel can be generated from the element. 
        /// E.g. Valid element category, has actual location, actual location - valid for analytical panel. 
        /// </summary>
        /// <param name="element"></param>
        /// <param name="checkOpenings"> Only when true the openings geometries will be checked. </param>
        /// <returns> True if <paramref name="element"/> is valid for analytical panel. </returns>
        /// <exception cref="System.ArgumentException"></exception>
        [NodeCategory("Query")]
        [MultiReturn(new[] { "bool", "exceptionMessage" })]
        public static Dictionary<string, object> IsValidForAnalyticalPanel(this Revit.Elements.Element element, bool checkOpenings = true)
        {
            if (element == null) { throw new ArgumentNullException(nameof(element)); }

            bool IsValid = element.HasActualLocationValidForAnalyticalPanelWithStatus(checkOpenings, out ElementValidForAnalyticalPanelStatus status);

            return new Dictionary<string, object>
            {
                { "bool", IsValid },
                { "exceptionMessage", status.Message },
            };

        }

        /// <summary>
        /// Has no null check of its own; the public IsValidForAnalyticalPanel guards the argument.
        /// Only floors and walls qualify, so structural foundations get ElementCategoryNotValid
        /// even though GetActualLocation accepts them.
        /// </summary>
        internal static bool HasActualLocationValidForAnalyticalPanelWithStatus(this Revit.Elements.Element element, bool checkOpeningsValidity, out ElementValidForAnalyticalPanelStatus status)
        {
            var builtInCategory = element.InternalElement.Category.BuiltInCategory;

            if (builtInCategory != BuiltInCategory.OST_Floors &&
                builtInCategory != BuiltInCategory.OST_Walls)
            {
                status = new ElementValidForAnalyticalPanelStatus(ElementValidForAnalyticalPanelStatusEnum.ElementCategoryNotValid);
                return false;
            };

            ActualLocationHelpers.LocationError error = ActualLocationHelpers.LocationError.None;
            string exceptionMessage = string.Empty;
            Autodesk.DesignScript.Geometry.Surface actualLocationDyn = null;
            try
            {
                // The location is fetched before the presence check so that an exception text, if
                // any, is ready to attach to the ElementHasNoActualLocation status below.
                // Non-surface results become null through the as cast.
                actualLocationDyn = element.GetActualLocation(out error, out exceptionMessage) as Autodesk.DesignScript.Geometry.Surface;
            }
            catch (Exception ex)
            {
                exceptionMessage = ex.Message;
            }

            // If this is true but the fetch above threw, actualLocationDyn stays null, the face
            // loop is skipped, and the element is reported valid.
            if (element.hasActualLocation() == false)
            {
                status = new ElementValidForAnalyticalPanelStatus(ElementValidForAnalyticalPanelStatusEnum.ElementHasNoActualLocation, exceptionMessage);
                return false;
            }

            try
            {
                //Unwrapping is a must since multiple face solids are possible, in which case the surface of every face is needed to be separately checked.
                if (!(actualLocationDyn is null))
                {
                    // Each face is checked on its own. Cast throws if an exploded part is not a
                    // Surface, and that lands in the catch below as ActualLocationNotValid.
                    foreach (Autodesk.DesignScript.Geometry.Surface actualLocationExploded in actualLocationDyn.Explode().Cast<Autodesk.DesignScript.Geometry.Surface>())
                    {
                        // The first failing face ends the check, and its status message is the one
                        // reported.
                        if (Geometry.Surface.IsValidForAnalyticalPanelWithStatus(actualLocationExploded, checkOpeningsValidity, out Geometry.Surface.SurfaceValidForAnalyticalPanelStatus surfaceStatus) == false)
                        {
                            status = new ElementValidForAnalyticalPanelStatus(ElementValidForAnalyticalPanelStatusEnum.ActualLocationNotValid, surfaceStatus.Message);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                status = new ElementValidForAnalyticalPanelStatus(ElementValidForAnalyticalPanelStatusEnum.ActualLocationNotValid, ex.Message);
                return false;
            }

            status = new ElementValidForAnalyticalPanelStatus(ElementValidForAnalyticalPanelStatusEnum.Valid);
            return true;
        }

        /// <summary>
        /// Builds the user-facing text for an analytical-member check. The status picks a resource
        /// string (none for Valid), and a non-null AdditionalMessage is appended on a new line. For
        /// example, ActualLocationNotValid with extra text "X" gives the resource text, a newline,
        /// then "X".
        /// </summary>
        internal class ElementValidForAnalyticalMemberStatus
        {
            public string Message
            {
                get
                {
                    var message = string.Empty;

                    if (Status == ElementValidForAnalyticalMemberStatusEnum.ElementCategoryNotValid)
                    {
                        message = Properties.Resources.ElementValidForAnalyticalMemberStatus_CategotyNotValid;
                    }
                    else if (Status == ElementValidForAnalyticalMemberStatusEnum.ElementHasNoActualLocation)
                    {
                        message = Properties.Resources.ElementValidForAnalyticalMemberStatus_HasNoActualLocation;
                    }
                    else if (Status == ElementValidForAnalyticalMemberStatusEnum.ActualLocationNotValid)
                    {
                        message = Properties.Resources.ElementValidForAnalyticalMemberStatus_ActualLocationNotValid;
                    }

                    // An empty but non-null AdditionalMessage still appends the newline, leaving
                    // the message ending in "\n".
                    if (AdditionalMessage != null)
                    {
                        message += "\n" + AdditionalMessage;
                    }

                    return message;
                }
            }

            /// <summary>
            /// The string.Empty initializer is always overwritten by the constructor, so when no
            /// text is passed this is null rather than empty.
            /// </summary>
            public string AdditionalMessage { get; } = string.Empty;

            public ElementValidForAnalyticalMemberStatusEnum Status { get; }

            internal ElementValidForAnalyticalMemberStatus(ElementValidForAnalyticalMemberStatusEnum status, string additionalMessage = null)
            {
                this.Status = status;
                this.AdditionalMessage = additionalMessage;
            }
        }

        /// <summary>
        /// Same composition as the member status, using the panel resource strings. For example,
        /// ElementHasNoActualLocation with a caught exception text gives the resource line followed
        /// by that text.
        /// </summary>
        internal class ElementValidForAnalyticalPanelStatus
        {
            public string Message
            {
                get
                {
                    var message = string.Empty;

                    if (Status == ElementValidForAnalyticalPanelStatusEnum.ElementCategoryNotValid)
                    {
                        message = Properties.Resources.ElementValidForAnalyticalPanelStatus_CategotyNotValid;
                    }
                    else if (Status == ElementValidForAnalyticalPanelStatusEnum.ElementHasNoActualLocation)
                    {
                        message = Properties.Resources.ElementValidForAnalyticalPanelStatus_HasNoActualLocation;
                    }
                    else if (Status == ElementValidForAnalyticalPanelStatusEnum.ActualLocationNotValid)
                    {
                        message = Properties.Resources.ElementValidForAnalyticalPanelStatus_ActualLocationNotValid;
                    }

                    if (AdditionalMessage != null)
                    {
                        message += "\n" + AdditionalMessage;
                    }

                    return message;
                }
            }

            /// <summary>
            /// Like the member status, the constructor overwrites this initializer, so an omitted
            /// argument leaves null.
            /// </summary>
            public string AdditionalMessage { get; } = string.Empty;

            public ElementValidForAnalyticalPanelStatusEnum Status { get; }

            internal ElementValidForAnalyticalPanelStatus(ElementValidForAnalyticalPanelStatusEnum status, string additionalMessage = null)
            {
                this.Status = status;
                this.AdditionalMessage = additionalMessage;
            }
        }

        /// <summary>
        /// Valid has no resource text of its own, so a Valid status yields an empty message unless
        /// extra text is supplied.
        /// </summary>
        internal enum ElementValidForAnalyticalMemberStatusEnum
        {
            Valid,
            ElementCategoryNotValid,
            ElementHasNoActualLocation,
            ActualLocationNotValid
        }

        internal enum ElementValidForAnalyticalPanelStatusEnum
        {
            Valid,
            ElementCategoryNotValid,
            ElementHasNoActualLocation,
            ActualLocationNotValid
        }
    }
}
