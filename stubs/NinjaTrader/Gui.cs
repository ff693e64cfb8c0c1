// A stand-in for the trading platform's chart API (NinjaTrader.Gui), which can't be had here:
// only the members that src/ calls, with plain bodies. It lays out and draws nothing.
using System.Collections.Generic;
using System.Windows;

namespace NinjaTrader.Gui.Chart
{
    public class ChartControl : System.Windows.Controls.Control
    {
        public List<ChartPanel> ChartPanels { get; } = new List<ChartPanel>();
        public PresentationSource PresentationSource => PresentationSource.FromVisual(this);

        public int GetXByBarIndex(ChartBars chartBars, int barIndex)
        {
            return 0;
        }
    }

    public class ChartPanel
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
        public List<ChartScale> Scales { get; } = new List<ChartScale>();
    }

    public class ChartScale
    {
        public double GetValueByY(float y)
        {
            return double.NaN;
        }

        public int GetYByValue(double value)
        {
            return 0;
        }
    }

    public class ChartBars
    {
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }
    }
}

namespace NinjaTrader.Gui.NinjaScript
{
    public static class PixelExtensions
    {
        public static double ConvertToVerticalPixels(this double value, PresentationSource source)
        {
            return source?.CompositionTarget == null ? value : value * source.CompositionTarget.TransformToDevice.M22;
        }
    }
}
