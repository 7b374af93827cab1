/*
 * Dynamo query nodes that test whether a DesignScript surface can become a Revit analytical panel
 * or an analytical opening. Each public node throws on null input, calls its internal WithStatus
 * variant and returns a dictionary holding the bool and the message of the status object that
 * variant filled in. The panel check reduces joined or NURBS surfaces to a single child, runs the
 * external panel check, then tests each inner surface as an opening against the outer surface. One
 * opening overload uses an existing panel element; the other builds a temporary panel in a
 * transaction, tests against it and deletes it. The opening checks store caught exception messages
 * in RevitShared.CurrentException and return false instead of throwing.
 */
using System;
using System.Collections.Generic;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Dynamo.Graph.Nodes;
using DynamoCoreExtensionsBTsut;
using DynamoCoreExtensionsBTsut.SuppsDynCore.Geometry;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Revit.GeometryConversion;
using RevitExtensionsBTsut;
using RevitServices.Transactions;
using SurfaceValidForAnalyticalPanelStatusEnum = DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt.Extensions.SurfaceValidForAnalyticalPanelStatusEnum;


namespace AnalyticalAutomation.Geometry
{
    public static class Surface
    {

        /// <summary>
        /// Checks if validity for AnalyticalOpening.
        /// </summary>
        /// <param name="surface"></param>
        /// <param name="analyticalPanel"></param>
        /// <returns name="bool"></returns>
        [NodeCategory("Query")]
        [MultiReturn(new[] { "bool", "exceptionMessage" })]
        public static Dictionary<string, object> IsValidForAnalyticalOpening(this Autodesk.DesignScript.Geometry.Surface surface, AnalyticalElements.AnalyticalPanel analyticalPanel)
        {
            if (surface == null)
            {
                throw new ArgumentNullException(nameof(surface));
            }
            if (analyticalPanel == null)
            {
                throw new ArgumentNullException(nameof(analyticalPanel));
            }

            // This resolves to the overload taking the wrapped AnalyticalPanel. Because status is
            // an out parameter it is always assigned, so status.Message is safe to read even when
            // isValid is false.
            bool isValid = surface.IsValidForAnalyticalOpeningWithStatus(analyticalPanel, out SurfaceValidForAnalyticalOpeningStatus status);

            return new Dictionary<string, object>
            {
                { "bool", isValid},
                { "exceptionMessage", status.Message}
            };
        }

        /// <summary>
        /// Used after profile conversions to provide status.
        /// </summary>
        /// <param name="openingSurface"></param>
        /// <param name="analyticalPanel"></param>
        /// <param name="status"></param>
        /// <returns name="bool"></returns>
        internal static bool IsValidForAnalyticalOpeningWithStatus(this Autodesk.DesignScript.Geometry.Surface openingSurface, AnalyticalElements.AnalyticalPanel analyticalPanel, out SurfaceValidForAnalyticalOpeningStatus status)
        {
            // Starting at NotValidForRevit means every early false return that sets no status of
            // its own, including the catch below, reports NotValidForRevit. Only a full pass
            // replaces it with Valid.
            status = new SurfaceValidForAnalyticalOpeningStatus(SurfaceValidForAnalyticalOpeningStatusEnum.NotValidForRevit);

            if (openingSurface == null || analyticalPanel == null)
            {
                return false;
            }

            Autodesk.DesignScript.Geometry.Surface surfaceToCheck = openingSurface;

            // get the different curve loop since Surface.PerimeterCurves returns the combined boundaries
            if (openingSurface is PolySurface || openingSurface is NurbsSurface)
            {
                // Explode splits the surface into its child geometries. Exactly one child is
                // accepted, so a polysurface made of two faces explodes to two children and is
                // rejected with ChildClassNonTransferableToSingleSurface.
                var surfaceAsGeometryChildArray = openingSurface.Explode();
                if (surfaceAsGeometryChildArray.Length != 1)
                {
                    status = new SurfaceValidForAnalyticalOpeningStatus(SurfaceValidForAnalyticalOpeningStatusEnum.ChildClassNonTransferableToSingleSurface);
                    return false;
                }

                // The as-cast yields null when the single child is not a Surface, and the null
                // check that follows then rejects it with NotValidForRevit.
                surfaceToCheck = surfaceAsGeometryChildArray[0] as Autodesk.DesignScript.Geometry.Surface;
            }

            if (surfaceToCheck == null)
            {
                return false;
            }

            // checks that are only true for the given Revit InternalElement
            CurveLoop curveLoopSurface;
            try
            {
                // The conversion can throw for geometry Revit cannot represent, so it sits inside
                // the try and any failure becomes a false result.
                curveLoopSurface = surfaceToCheck.ToCurveLoop();
                // Null when the Dynamo wrapper does not hold a Revit analytical panel. The opening
                // checks below need the real Revit element and its id.
                AnalyticalPanel analyticalPanelInternal = analyticalPanel.InternalElement as AnalyticalPanel;
                if (analyticalPanelInternal == null)
                {
                    return false;
                }

                // The opening loop must pass the panel's outer contour check and then Revit's
                // opening check against the panel's id in RevitShared.Document. The first check
                // that fails ends the method with the status still NotValidForRevit.
                if (!analyticalPanelInternal.IsOuterContourValid(curveLoopSurface))
                {
                    return false;
                }

                if (!AnalyticalOpening.IsCurveLoopValidForAnalyticalOpening(curveLoopSurface, RevitShared.Document, analyticalPanelInternal.Id))
                {
                    return false;
                }
            }
            catch(Exception e)
            {
                // The exception text goes into shared state for later reporting, and status stays
                // NotValidForRevit.
                RevitShared.CurrentException = e.Message;
                return false;
            }

            status = new SurfaceValidForAnalyticalOpeningStatus(SurfaceValidForAnalyticalOpeningStatusEnum.Valid);

            // if we didn't return false, this is valid
            return true;
        }

        /// <summary>
        /// Used on older projects that don't have the analytical panel available.
        /// </summary>
        /// <param name="openingSurface"></param>
        /// <param name="analyticalPanelSurface"></param>
        /// <param name="status"></param>
        /// <returns name="bool"></returns>
        internal static bool IsValidForAnalyticalOpeningWithStatus(this Autodesk.DesignScript.Geometry.Surface openingSurface, Autodesk.DesignScript.Geometry.Surface analyticalPanelSurface, out SurfaceValidForAnalyticalOpeningStatus status)
        {
            // Same default as the panel-element overload: any early false return reports
            // NotValidForRevit.
            status = new SurfaceValidForAnalyticalOpeningStatus(SurfaceValidForAnalyticalOpeningStatusEnum.NotValidForRevit);

            if (openingSurface == null || analyticalPanelSurface == null)
            {
                return false;
            }

            Autodesk.DesignScript.Geometry.Surface surfaceToCheck = openingSurface;

            // get the different curve loop since Surface.PerimeterCurves returns the combined boundaries
            if (openingSurface is PolySurface || openingSurface is NurbsSurface)
            {
                // The single-child rule works as in the other overload, so only a one-face joined
                // or NURBS surface gets through.
                var surfaceAsGeometryChildArray = openingSurface.Explode();
                if (surfaceAsGeometryChildArray.Length != 1)
                {
                    status = new SurfaceValidForAnalyticalOpeningStatus(SurfaceValidForAnalyticalOpeningStatusEnum.ChildClassNonTransferableToSingleSurface);
                    return false;
                }

                surfaceToCheck = surfaceAsGeometryChildArray[0] as Autodesk.DesignScript.Geometry.Surface;
            }

            if (surfaceToCheck == null)
            {
                return false;
            }

            CurveLoop curveLoopSurface = null;

            try
            {

                // The opening loop is converted and checked on its own before any transaction is
                // opened. An invalid opening therefore returns without touching the document.
                curveLoopSurface = surfaceToCheck.ToCurveLoop();

                // checks for surface itself (test before attempting to transform from analytical surface to CurveLoop)
                if (!curveLoopSurface.IsCurveLoopValid())
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                RevitShared.CurrentException = e.Message;
                return false;
            }

            // needs transaction since the surface needs to be part of Revit document
            TransactionManager.Instance.EnsureInTransaction(RevitShared.Document);

            // Starts true and only flips to false, so either a failed opening check or an
            // exception inside the try makes the result false.
            bool allChecksPassed = true;
            // create surface and check if it is valid
            try
            {
                // Revit's opening check needs the id of a panel that exists in the document. A
                // temporary panel is therefore built from the outer surface's curve loop.
                AnalyticalPanel analPanel = AnalyticalPanel.Create(RevitShared.Document, analyticalPanelSurface.ToCurveLoop());
                if(!AnalyticalOpening.IsCurveLoopValidForAnalyticalOpening(curveLoopSurface, RevitShared.Document, analPanel.Id))
                {
                    allChecksPassed = false;
                }
                // The temporary panel is removed once the check has run, so a passing check leaves
                // no extra panel in the document.
                RevitShared.Document.Delete(analPanel.Id);
            }
            catch (Exception e)
            {
                RevitShared.CurrentException = e.Message;
                // Any exception from creating the panel, checking or deleting counts as a failed
                // check, and its message is kept in RevitShared.CurrentException.
                allChecksPassed = false;
            }
            finally
            {
                // Runs on every path, including exceptions, so each EnsureInTransaction above is
                // matched by one TransactionTaskDone.
                TransactionManager.Instance.TransactionTaskDone();
            }

            // Status is upgraded to Valid only here. A failure leaves NotValidForRevit in place.
            if (allChecksPassed)
            {
                status = new SurfaceValidForAnalyticalOpeningStatus(SurfaceValidForAnalyticalOpeningStatusEnum.Valid);
            }
            return allChecksPassed;
        }

        /// <summary>
        /// Checks if valid for analytical panel.
        /// </summary>
        /// <param name="surface"></param>
        /// <param name="checkOpenings">turn off for visualization only</param>
        /// <returns></returns>
        [NodeCategory("Query")]
        [MultiReturn(new[] { "bool", "exceptionMessage" })]
        public static Dictionary<string, object> IsValidForAnalyticalPanel(this Autodesk.DesignScript.Geometry.Surface surface, bool checkOpenings = true)
        {
            if (surface == null)
            {
                throw new ArgumentNullException(nameof(surface));
            }

            // Passing checkOpenings as false skips the per-opening loop. Each opening otherwise
            // creates and deletes a temporary panel, so skipping it makes preview cheaper.
            bool isValid = surface.IsValidForAnalyticalPanelWithStatus(checkOpenings, out SurfaceValidForAnalyticalPanelStatus status);

            return new Dictionary<string, object>
            {
                { "bool", isValid},
                { "exceptionMessage", status.Message}
            };
        }

        /// <summary>
        /// Same as public version, but with status of check fail to inform Dynamo warning.
        /// </summary>
        /// <param name="surface"></param>
        /// <param name="checkOpeningsValidity">performance improvement for preview geometry</param>
        /// <param name="status"></param>
        /// <returns></returns>
        internal static bool IsValidForAnalyticalPanelWithStatus(this Autodesk.DesignScript.Geometry.Surface surface, bool checkOpeningsValidity, out SurfaceValidForAnalyticalPanelStatus status)
        {
            // if joined surface or nurbs surface, explode surface and take the single child
            if (surface is PolySurface || surface is NurbsSurface)
            {
                // Joined or NURBS surfaces must explode to exactly one child. Anything else
                // returns ParentClassNonTransferableToSurface before any other check runs.
                var surfaceAsGeometryChildArray = surface.Explode();
                if (surfaceAsGeometryChildArray.Length != 1)
                {
                    status = new SurfaceValidForAnalyticalPanelStatus(SurfaceValidForAnalyticalPanelStatusEnum.ParentClassNonTransferableToSurface);
                    return false;
                }

                surface = surfaceAsGeometryChildArray[0] as Autodesk.DesignScript.Geometry.Surface;
            }

            // The wrapper supplies the outer surface, the inner surfaces and the HasOpenings flag
            // used below.
            SurfaceSuppsDynCore suppsDynCoreSurface = surface.SuppsDynCore(true);

            // A null outer surface ends the check with NotValidForRevit before the external panel
            // test is attempted.
            Autodesk.DesignScript.Geometry.Surface outerSurface = suppsDynCoreSurface.GetOuterSurface(0);
            if (outerSurface == null)
            {
                status = new SurfaceValidForAnalyticalPanelStatus(SurfaceValidForAnalyticalPanelStatusEnum.NotValidForRevit);
                return false;
            }

            try
            {
                // Seeded with NotValidForRevit so that a failure which leaves the ref value
                // unchanged still reports that status.
                SurfaceValidForAnalyticalPanelStatusEnum statusEnum = SurfaceValidForAnalyticalPanelStatusEnum.NotValidForRevit;

                // The external check reports its failure reason through the ref argument, and that
                // value becomes the returned status. If it throws, the catch reports
                // NotValidForRevit instead.
                if (!surface.IsValidForAnalyticalPanel(ref statusEnum))
                {
                    status = new SurfaceValidForAnalyticalPanelStatus(statusEnum);
                    return false;
                }
            }
            catch
            {
                status = new SurfaceValidForAnalyticalPanelStatus(SurfaceValidForAnalyticalPanelStatusEnum.NotValidForRevit);
                return false;
            }

            // Each inner surface is tested against the outer surface with the panel-less overload.
            // The first failing opening stops the loop, and its message is appended, so Message
            // becomes the R127 text, a newline, then the opening's own message.
            if (checkOpeningsValidity && suppsDynCoreSurface.HasOpenings)
            {
                foreach (Autodesk.DesignScript.Geometry.Surface currentInnerSurface in suppsDynCoreSurface.GetInnerSurfaces(0))
                {
                    if (!currentInnerSurface.IsValidForAnalyticalOpeningWithStatus(outerSurface, out SurfaceValidForAnalyticalOpeningStatus openingStatus))
                    {
                        status = new SurfaceValidForAnalyticalPanelStatus(SurfaceValidForAnalyticalPanelStatusEnum.ContainsInvalidInteriorOpenings, openingStatus.Message);
                        return false;
                    }
                }
            }

            status = new SurfaceValidForAnalyticalPanelStatus(SurfaceValidForAnalyticalPanelStatusEnum.Valid);
            return true;
        }

        /// <summary>
        /// Turns an opening check result into a message. Valid, and any enum member without a
        /// branch, yields an empty string, and AdditionalMessage is appended after a newline when
        /// it is not null.
        /// </summary>
        internal class SurfaceValidForAnalyticalOpeningStatus
        {
            public SurfaceValidForAnalyticalOpeningStatusEnum Status { get; }

            public string Message
            {
                get
                {
                    string exceptionMessage = string.Empty;

                    if (Status == SurfaceValidForAnalyticalOpeningStatusEnum.ChildClassNonTransferableToSingleSurface)
                    {
                        exceptionMessage = Properties.Resources.R122;
                    }
                    else if (Status == SurfaceValidForAnalyticalOpeningStatusEnum.NotIntersectingPanelSurface)
                    {
                        exceptionMessage = Properties.Resources.R123;
                    }
                    else if (Status == SurfaceValidForAnalyticalOpeningStatusEnum.NotInPanelPlane)
                    {
                        exceptionMessage = Properties.Resources.R124;
                    }
                    else if (Status == SurfaceValidForAnalyticalOpeningStatusEnum.NotValidForRevit)
                    {
                        exceptionMessage = Properties.Resources.R125;
                    }

                    // With no additional message the value is null, so nothing is appended and no
                    // trailing newline appears.
                    if (AdditionalMessage != null)
                    {
                        exceptionMessage = exceptionMessage + "\n" + AdditionalMessage;
                    }

                    return exceptionMessage;
                }
            }

            /// <summary>
            /// The constructor always assigns this property, which replaces the empty-string
            /// initializer. Omitting additionalMessage therefore leaves it null.
            /// </summary>
            public string AdditionalMessage { get; } = string.Empty;

            internal SurfaceValidForAnalyticalOpeningStatus(SurfaceValidForAnalyticalOpeningStatusEnum status, string additionalMessage = null)
            {
                Status = status;
                AdditionalMessage = additionalMessage;
            }
        }

        /// <summary>
        /// Panel counterpart of the opening status. Message maps the enum to a resource string and,
        /// when an opening failed, appends that opening's message after a newline.
        /// </summary>
        internal class SurfaceValidForAnalyticalPanelStatus
        {
            internal SurfaceValidForAnalyticalPanelStatusEnum Status { get; }

            internal string Message
            {
                get
                {
                    string exceptionMessage = "";

                    if (Status == SurfaceValidForAnalyticalPanelStatusEnum.ParentClassNonTransferableToSurface)
                    {
                        exceptionMessage = Properties.Resources.R126;
                    }
                    else if (Status == SurfaceValidForAnalyticalPanelStatusEnum.ContainsInvalidInteriorOpenings)
                    {
                        exceptionMessage = Properties.Resources.R127;
                    }
                    else if (Status == SurfaceValidForAnalyticalPanelStatusEnum.NotValidForRevit)
                    {
                        exceptionMessage = Properties.Resources.R128;
                    }
                    else if (Status == SurfaceValidForAnalyticalPanelStatusEnum.InvalidForAnalyticalPanel)
                    {
                        // InvalidForAnalyticalPanel is one of the values the external panel check
                        // can report through its ref argument.
                        exceptionMessage = Properties.Resources.R148;
                    }
                    if (AdditionalMessage != null)
                    {
                        exceptionMessage = exceptionMessage + "\n" + AdditionalMessage;
                    }

                    return exceptionMessage;
                }
            }

            /// <summary>
            /// Set only by the constructor. The panel check passes the failing opening's message
            /// here for ContainsInvalidInteriorOpenings.
            /// </summary>
            private string AdditionalMessage;

            internal SurfaceValidForAnalyticalPanelStatus(SurfaceValidForAnalyticalPanelStatusEnum status, string additionalMessage = null)
            {
                Status = status;
                AdditionalMessage = additionalMessage;
            }
        }

        /// <summary>
        /// Valid is the single success value. The other members pick the resource text in
        /// SurfaceValidForAnalyticalOpeningStatus.Message.
        /// </summary>
        internal enum SurfaceValidForAnalyticalOpeningStatusEnum
        {
            Valid,
            ChildClassNonTransferableToSingleSurface,
            NotIntersectingPanelSurface,
            NotInPanelPlane,
            NotValidForRevit
        }
    }
}
