using AnalyticalAutomation.Properties; 

using Dynamo.Graph.Nodes;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;

using System.Collections.Generic; 
using System; 
  
namespace AnalyticalAutomation.Geometry
{
	/// <summary>
	/// Operations on curves.
	/// </summary>
	public static class Curve
	{
		/// <summary>
		/// Checks if this curve is valid for Analytical Member creation
		/// </summary>
		/// <param name="curve">Input Curve.</param>
		/// <returns>If the curve is valid for Revit analytical member creation or not.</returns>
		/// <search>
		/// is,valid,curve,analytical member,isvalid
		/// </search>
		[NodeCategory("Query")]
		[MultiReturn(new[] { "bool", "exceptionMessage" })]
		public static Dictionary<string, object> IsValidForAnalyticalMember(this Autodesk.DesignScript.Geometry.Curve curve)
		{
			// The null check is needed here because IsValidForAnalyticalMemberWithStatus reads
			// curve.IsClosed without checking.
			if (curve == null)
			{
				throw new ArgumentNullException("curve");
			}

			var Valid = IsValidForAnalyticalMemberWithStatus(curve, out CurveValidForAnalyticalMemberStatus status);

			// These keys must match the names in MultiReturn, or Dynamo cannot map the outputs.
			return new Dictionary<string, object>()
			{
				{ "bool", Valid },
				{ "exceptionMessage" , status.Message },
			};
		}

		/// <summary>
		/// Check status
		/// </summary>
		internal enum CurveValidForAnalyticalMemberStatusEnum
		{
			Valid,
			CurveClosed,
			NotValidForRevit,
		}

		/// <summary>
		/// Status of validity for Analytical Member creation
		/// </summary>
		internal class CurveValidForAnalyticalMemberStatus
		{
			internal CurveValidForAnalyticalMemberStatusEnum Status { get; }

			internal string Message
			{
				get
				{
					switch (Status)
					{
						case CurveValidForAnalyticalMemberStatusEnum.CurveClosed:
							return Resources.R120;
						case CurveValidForAnalyticalMemberStatusEnum.NotValidForRevit:
							return Resources.R121;
						default:
							// Valid has no message, so a valid curve returns an empty
							// exceptionMessage.
							return "";
					}
				}
			}

			internal CurveValidForAnalyticalMemberStatus(CurveValidForAnalyticalMemberStatusEnum status)
			{
				Status = status;
			}
		}

		/// <summary>
		/// Checks if this curve is valid for Analytical Member creation
		/// </summary>
		/// <param name="curve"></param>
		/// <param name="status"></param>
		/// <returns></returns>
		/// <search>
		/// is,valid,curve,analytical member,isvalid
		/// </search>
		internal static bool IsValidForAnalyticalMemberWithStatus(this Autodesk.DesignScript.Geometry.Curve curve, out CurveValidForAnalyticalMemberStatus status)
		{
			// Closed curves are rejected before any Revit conversion is attempted, so they always
			// report CurveClosed and never NotValidForRevit.
			if (curve.IsClosed)
			{
				status = new CurveValidForAnalyticalMemberStatus(CurveValidForAnalyticalMemberStatusEnum.CurveClosed);
				return false;
			}
			else
			{
				try
				{
					Revit.GeometryConversion.ProtoToRevitCurve.ToRevitType(curve, true);   // just chekig if conversion could take place
				}
				catch (Exception e)
				{
					// The exception text is kept only in RevitShared.CurrentException, while the
					// returned status message is always the fixed R121 resource.
					RevitShared.CurrentException = e.Message;
					status = new CurveValidForAnalyticalMemberStatus(CurveValidForAnalyticalMemberStatusEnum.NotValidForRevit);
					return false;
				}

				// A failed conversion and a curve that Revit rejects both give the same
				// NotValidForRevit status.
				if (!Autodesk.Revit.DB.Structure.AnalyticalMember.IsValidCurve(Revit.GeometryConversion.ProtoToRevitCurve.ToRevitType(curve, true))) // If not valid for Revit, `IsValidCurve` returns false. 
				{
					status = new CurveValidForAnalyticalMemberStatus(CurveValidForAnalyticalMemberStatusEnum.NotValidForRevit);
					return false;
				}
				else
				{
					status = new CurveValidForAnalyticalMemberStatus(CurveValidForAnalyticalMemberStatusEnum.Valid);
					return true;
				}

			}
		}
	}
}
