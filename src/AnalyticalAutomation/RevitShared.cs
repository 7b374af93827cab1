/*
 * Holds process-wide state and helpers shared by the analytical automation code: the active model
 * document, a log file path, the id of the element being created, and the text of the last caught
 * exception. Callers set LogFilePath to turn logging on, and call StartCreateNewElement before
 * each element so that later WriteError calls put that element's id in the log. Location error
 * codes are turned into resource messages and written through the same append-only log. ClearCache
 * resets the element context and reloads the document's length unit, and the tracing pair logs
 * time and memory only when IsTracing is on.
 */
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using DynamoRevitExtensionsBTsut.DynHelpers;
using RevitServices.Persistence;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace AnalyticalAutomation
{
    [IsVisibleInDynamoLibrary(false)]
    public static class RevitShared
    {

        #region Properties
        

        /// <summary>
        /// Shared comparison tolerance with a default of 1e-7; it is settable, so it applies to
        /// every caller in the process.
        /// </summary>
        public static double Tolerance { get; set; } = 0.0000001;
        /// <summary>
        /// While this is empty, WriteError and WriteInfo return without writing anything, so
        /// logging is off by default.
        /// </summary>
        public static string LogFilePath = string.Empty;
        /// <summary>
        /// -1 means no element is being created; any other value makes WriteError wrap its message
        /// with the not-created and resolution lines.
        /// </summary>
        static long LogCurrentElementId = -1;
        /// <summary>
        /// WriteError appends this text after its message, and WriteError(LocationError) uses it as
        /// the default message.
        /// </summary>
        public static string CurrentException = string.Empty;
        /// <summary>
        /// Read from the document manager on every access rather than stored, so it follows
        /// whichever document is current.
        /// </summary>
        public static Document Document => DocumentManager.Instance.CurrentDBDocument;
        
        #endregion

        #region Error handling

        /// <summary>
        /// Call before handling each element so that errors are logged against it; clearing the
        /// exception text stops a previous element's exception from being attached.
        /// </summary>
        public static void StartCreateNewElement(long elementId)
        {
            LogCurrentElementId = elementId;
            CurrentException = string.Empty;
        }

        public static void ClearCache()
        {
            LogCurrentElementId = -1;
            CurrentException = string.Empty;

            // Requires a current document; purging lets the application release API objects that
            // are no longer referenced.
            RevitShared.Document.Application.PurgeReleasedAPIObjects();

            // Reloads the converter's length unit from the document's format options, so later
            // conversions use the units of the current document.
            DynamoCoreExtensionsBTsut.Converter.LengthUnitTypeId = RevitShared.Document.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
        }

        /// <summary>
        /// Write the error in the log file
        /// </summary>
        static public void WriteError(string message)
        {
            // An empty message is dropped even inside an element context, so no header is written
            // without a message.
            if (string.IsNullOrEmpty(LogFilePath) || string.IsNullOrEmpty(message))
            {
                return;
            }

            try
            {
                // Opened in append mode and disposed on every call, so each entry is flushed
                // before the method returns.
                using (StreamWriter log = new StreamWriter(LogFilePath, true))
                {
                    // With element 42 set, the entry is: not-created line, element line with 42,
                    // message, exception text if any, resolution line, then a blank line.
                    if (LogCurrentElementId != -1)
                    {
                        log.WriteLine(Properties.Resources.NotCreated);

                        string bimElement = string.Format(Properties.Resources.PhysicalElementNotValid, LogCurrentElementId);
                        
                        if (!string.IsNullOrEmpty(bimElement))
                        {
                            log.WriteLine(bimElement);
                        }
                    }

                    log.WriteLine(message);

                    if (CurrentException.Length > 0)
                    {
                        log.WriteLine(CurrentException);
                    }

                    if (LogCurrentElementId != -1)
                    {
                        log.WriteLine(Properties.Resources.Resolution);
                    }
                    
                    log.WriteLine("");
                }
            }
            catch (Exception)
            {
                ;//catch all 
            }
        }

        static public void WriteInfoAlignmentToLevel(string message, List<long> physicalIds)
        {
            // An empty id list writes nothing at all, including the message.
            if (physicalIds.Count == 0)
            {
                return;
            }

            WriteInfo(message);
            // Ids [12, 45] are joined as "12,45" and inserted into the resource template using
            // invariant culture.
            WriteInfo(string.Format(CultureInfo.InvariantCulture, Properties.Resources.R173, string.Join(",", physicalIds)));
            WriteInfo(Properties.Resources.R174);
            WriteInfo(Properties.Resources.R175);
            // The blank line separates this block from the next log entry.
            WriteInfo("");
        }

        static public void WriteInfo(string line)
        {
            if (string.IsNullOrEmpty(LogFilePath))
            {
                return;
            }

            try
            {
                // Each line opens and closes the file; no element context or exception text is
                // added, unlike WriteError.
                using (StreamWriter log = new StreamWriter(LogFilePath, true))
                {
                    log.WriteLine(line);
                }
            }
            catch (Exception)
            {
                ;//catch all 
            }
        }

        static public void WriteError(ActualLocationHelpers.LocationError error)
        {
            // Passes the stored exception text as the fallback message for error codes that have
            // no mapping.
            WriteError(error, CurrentException);
        }

        static public void WriteError(ActualLocationHelpers.LocationError error, string message)
        {
            string messageToWrite = message;

            // Each listed code replaces the message with its resource text; any other code keeps
            // the caller's message, and if that is empty, nothing is logged.
            switch (error)
            {
                case ActualLocationHelpers.LocationError.AxisNoVertical:
                    messageToWrite = Properties.Resources.R150;
                    break;
                case ActualLocationHelpers.LocationError.AxisNotOnHorizontalFace:
                    messageToWrite = Properties.Resources.R152;
                    break;
                case ActualLocationHelpers.LocationError.AxisNotOnVerticalFace:
                    messageToWrite = Properties.Resources.R151;
                    break;
                case ActualLocationHelpers.LocationError.AxisNotParallelHorizontalFace:
                    messageToWrite = Properties.Resources.R153;
                    break;
                case ActualLocationHelpers.LocationError.AxisOnHostCorner:
                    messageToWrite = Properties.Resources.R154;
                    break;
                case ActualLocationHelpers.LocationError.BarOutOfHost:
                    messageToWrite = Properties.Resources.R155;
                    break;
                case ActualLocationHelpers.LocationError.BarBottomFaceIntersect:
                    messageToWrite = Properties.Resources.R156;
                    break;
                case ActualLocationHelpers.LocationError.BarOutOfHostIn2D:
                    messageToWrite = Properties.Resources.R157;
                    break;
                case ActualLocationHelpers.LocationError.FilterException:
                    messageToWrite = Properties.Resources.R158;
                    break;
                case ActualLocationHelpers.LocationError.FilterNotHorizontal:
                    messageToWrite = Properties.Resources.R159;
                    break;
                case ActualLocationHelpers.LocationError.FilterNotVertical:
                    messageToWrite = Properties.Resources.R160;
                    break;
                case ActualLocationHelpers.LocationError.FilterOutOfOutlineIn2DNoIntersect:
                    messageToWrite = Properties.Resources.R161;
                    break;
                case ActualLocationHelpers.LocationError.FilterOutOfOutlineIn2DIntersect:
                    messageToWrite = Properties.Resources.R162;
                    break;
                case ActualLocationHelpers.LocationError.NotSupported:
                    messageToWrite = Properties.Resources.R149;
                    break;
                case ActualLocationHelpers.LocationError.LocationParameterNotAssigned:
                    messageToWrite = Properties.Resources.R163;
                    break;
                case ActualLocationHelpers.LocationError.NoIntersectionOnTop:
                    messageToWrite = Properties.Resources.R164;
                    break;
                case ActualLocationHelpers.LocationError.NoIntersectionOnBottom:
                    messageToWrite = Properties.Resources.R165;
                    break;
                case ActualLocationHelpers.LocationError.SetUpCurveNotDefined:
                    messageToWrite = Properties.Resources.R166;
                    break;
                case ActualLocationHelpers.LocationError.VerticalSnapCurveNotPossible:
                    messageToWrite = Properties.Resources.R167;
                    break;
                case ActualLocationHelpers.LocationError.ElementNotExistInModel:
                    messageToWrite = Properties.Resources.R168;
                    break;
                default:
                    break;
            }

            WriteError(messageToWrite);
        }

        #endregion

        #region Time and Memory Tracing. Performance integration
        /// <summary>
        /// Begin tracing. Must be used only for test scenarios! (IsTracing)
        /// </summary>
        /// <returns>Now time of when is activated begin tracing</returns>
        static public DateTime TracingStart()
        {
            // The time is taken before the IsTracing check, so callers always get a usable marker
            // to pass to TracingEnd.
            DateTime startTime = DateTime.Now;

            if (IsTracing)
            {
                string methodName = string.Empty;
                long memory = 0;

                try
                {
                    // Frame 1 is the method that called TracingStart, so the log names the traced
                    // method; if that lookup fails, the name stays empty and memory stays 0.
                    methodName = new StackTrace().GetFrame(1).GetMethod().Name;
                    // Passing false reads the current heap size without forcing a collection, so
                    // the figure includes garbage that has not yet been collected.
                    memory = GC.GetTotalMemory(false);
                }
                catch (Exception)
                {
                }

                // The time is formatted with the current culture, unlike the invariant formatting
                // used for the id list.
                WriteInfo("[Tracing] - " + startTime.ToString() + " " + methodName + " started!");
                WriteInfo("[Tracing] - Memory " + memory.ToString());
            }

            return startTime;
        }

        /// <summary>
        /// End tracing. Must be used only for test scenarios! (IsTracing)
        /// </summary>
        /// <param name="start">Start time marker</param>
        /// <returns>Now time of when is deactivated tracing</returns>
        static public DateTime TracingEnd(DateTime start)
        {
            DateTime end = DateTime.Now;

            if (IsTracing)
            {
                string methodName = string.Empty;
                long memory = 0;

                try
                {
                    methodName = new StackTrace().GetFrame(1).GetMethod().Name;
                    memory = GC.GetTotalMemory(false);
                }
                catch (Exception)
                {
                }

                WriteInfo("[Tracing] - " + end.ToString() + " " + methodName + " ended!");
                // A start marker of 10:00:00 and an end of 10:00:02.5 log 2.5 seconds; the
                // difference is measured only between the two DateTime.Now readings.
                WriteInfo("[Tracing] - Total time " + (end - start).TotalSeconds.ToString() + " seconds!");
                WriteInfo("[Tracing] - Memory " + memory.ToString());

            }
            return end;
        }

        /// <summary>
        /// Off by default; both tracing methods still return times when it is off but write
        /// nothing.
        /// </summary>
        public static bool IsTracing { get; set; } = false;

        #endregion

    }
}
