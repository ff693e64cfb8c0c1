/*
 * Holds small support types for strategies and drawing tools: two type converters that give
 * property grids drop-down lists, a colour conversion for SharpDX drawing, an empty performance
 * metric and a few enums. The ATM template list is read from disk each time values are requested,
 * so new template files appear without a restart.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using NinjaTrader.Core;

#region Strategy helper types

namespace NinjaTrader.NinjaScript.Strategies
{
	#region AtmStrategyConverter

	/// <summary>
	/// Offers the names of the XML files in the user's ATM strategy template folder as the
	/// property's choices.
	/// </summary>
	public class AtmStrategyConverter : System.ComponentModel.TypeConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		/// <summary>
		/// Returning true means only listed values are accepted, so a typed name that matches no
		/// file is rejected.
		/// </summary>
		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return true;
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			// Subfolders are not searched, and an empty folder yields an empty list just like a
			// missing one.
			string atmXmlFilePath = Path.Combine(Globals.UserDataDir,"templates","AtmStrategy");

			// Return an empty list when the folder is missing
			if (!Directory.Exists(atmXmlFilePath))
				return new StandardValuesCollection(new string[0]);

			// Only files directly in the folder
			var templates = Directory.GetFiles(atmXmlFilePath, "*.xml")
									 .Select(Path.GetFileNameWithoutExtension)
									 .ToArray();

			// Return StandardValuesCollection containing the template names
			return new StandardValuesCollection(templates);
		}
	}
	#endregion

	#region ButtonPanelPositionConverter

	/// <summary>
	/// Offers the button panel's vertical positions as a fixed drop-down: the three names that
	/// CreateOrderButtons maps to an alignment.
	/// </summary>
	public class ButtonPanelPositionConverter : System.ComponentModel.TypeConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return true;
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return new StandardValuesCollection(new[] { "Top", "Middle", "Bottom" });
		}
	}
	#endregion

	#region Extension Method (Color to SharpDX.Color4)

	public static class Extensions
	{
		// for dxColor conversion
		public static SharpDX.Color4 ToDxColor(this System.Windows.Media.Color color, double opacity)
		{
			// Each channel is scaled from 0–255 to 0–1, e.g. R=128 gives about 0.502. The colour's
			// own alpha is ignored and opacity is used unchanged, so callers pass it in the 0–1
			// range.
			return new SharpDX.Color4(
				 color.R / 255f,
				 color.G / 255f,
				 color.B / 255f, 
				 (float)opacity
				 );
		}
	}
	#endregion
}

#endregion

#region Strategy Performance Metrics

#region PerformanceMetric

namespace NinjaTrader.NinjaScript.PerformanceMetrics
{
	/// <summary>
	/// Adds nothing to PerformanceMetricBase.
	/// </summary>
	public class PerformanceMetric : PerformanceMetricBase 
	{
		public PerformanceMetric()
		{ }
	}
}
#endregion

#endregion

#region Enums — DrawingTools namespace

namespace NinjaTrader.NinjaScript.DrawingTools
{
	#region RangeRect types

	[TypeConverter(typeof(NinjaTrader.Core.CoreEnumConverter))]
	public enum ChartMarkerSize { ExtraSmall = 0, Small = 1, Medium = 2, Large = 3, ExtraLarge = 4 }

	/// <summary>
	/// The converter is named by a string, so the type is looked up at run time rather than checked
	/// at compile time.
	/// </summary>
	[TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
	public enum TextPosition { BottomLeft, BottomRight, Center, TopLeft, TopRight }
	
	#endregion

	#region RegionHighlightX types

	internal enum RegionHighlightMode { Time, Price }

	#endregion
}
#endregion
