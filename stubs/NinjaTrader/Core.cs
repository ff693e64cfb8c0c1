// A stand-in for the trading platform's core and data API (NinjaTrader.Core, NinjaTrader.Data),
// which can't be had here: only the members that src/ calls, with plain bodies. It holds no
// market data, and the renderer's factories are left to the platform.
using System;
using System.ComponentModel;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static string UserDataDir { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        public static SharpDX.DirectWrite.Factory DirectWriteFactory { get; set; }
        public static SharpDX.Direct2D1.Factory D2DFactory { get; set; }
    }

    public class CoreEnumConverter : EnumConverter
    {
        public CoreEnumConverter(Type type) : base(type)
        {
        }
    }
}

namespace NinjaTrader.Data
{
    public class Bars
    {
        public int Count { get; set; }

        public int GetBar(DateTime time)
        {
            return -1;
        }
    }
}
