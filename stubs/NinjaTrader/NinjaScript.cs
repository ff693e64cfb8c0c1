// A stand-in for the trading platform's script API (NinjaTrader.NinjaScript), which can't be had
// here: only the members that src/ calls, with plain bodies. It creates no ATM strategies and has
// no market data.
using System;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Configure, DataLoaded, Historical, Transition, Realtime, Terminated }

    public enum Calculate { OnEachTick }

    [AttributeUsage(AttributeTargets.Property)]
    public class NinjaScriptPropertyAttribute : Attribute
    {
    }

    public class PerformanceMetricBase
    {
    }
}

namespace NinjaTrader.NinjaScript.Strategies
{
    public class Strategy
    {
        public State State { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool IsAdoptAccountPositionAware { get; set; }
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public Bars Bars { get; set; }
        public ChartControl ChartControl { get; set; }
        public ChartPanel ChartPanel { get; set; }
        public ChartBars ChartBars { get; set; }
        public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }
        public Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;

        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        protected virtual void OnStateChange()
        {
        }

        protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
        }

        public void Print(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Here no ATM strategy is created and the callback is never called, while the platform
        /// reports the result through that callback.
        /// </summary>
        public void AtmStrategyCreate(OrderAction action, OrderType orderType, double limitPrice, double stopPrice,
            TimeInForce timeInForce, string strategyId, string templateName, string orderId, Action<ErrorCode, string> callback)
        {
        }

        public string GetAtmStrategyUniqueId()
        {
            return Guid.NewGuid().ToString("N");
        }

        public double GetCurrentAsk()
        {
            // Both quotes are fixed at 0 here, not the platform's current ask and bid.
            return 0;
        }

        public double GetCurrentBid()
        {
            return 0;
        }
    }
}
