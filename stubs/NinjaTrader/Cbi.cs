// A stand-in for the trading platform's account and order API (NinjaTrader.Cbi), which can't be
// had here: only the members that src/ calls, with plain bodies. It routes no orders.
using System;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
    public enum ConnectionStatus { Disconnected, Connected }

    public enum ErrorCode { NoError }

    public enum MarketPosition { Flat, Long, Short }

    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }

    public enum OrderType { Limit, Market, StopMarket }

    public enum TimeInForce { Day }

    public class Account
    {
        public string Name { get; set; }
        public Connection Connection { get; set; }
        public List<Position> Positions { get; } = new List<Position>();

        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;

        /// <summary>
        /// This does nothing, while the platform's Account.CancelAllOrders cancels the instrument's
        /// working orders.
        /// </summary>
        public void CancelAllOrders(Instrument instrument)
        {
        }

        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, TimeInForce timeInForce,
            int quantity, double limitPrice, double stopPrice, string name, string oco, object tag)
        {
            // Only the action is kept. The order type, quantity, prices, name and OCO id are
            // dropped, unlike in the platform's order.
            return new Order { OrderAction = action };
        }

        /// <summary>
        /// Nothing is sent here, while the platform routes the orders it is given.
        /// </summary>
        public void Submit(IEnumerable<Order> orders)
        {
        }

        public void RaiseExecutionUpdate(Execution execution)
        {
            ExecutionUpdate?.Invoke(this, new ExecutionEventArgs { Execution = execution });
        }
    }

    public class Connection
    {
        public ConnectionStatus Status { get; set; }

        public static event EventHandler<ConnectionStatusEventArgs> ConnectionStatusUpdate;
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
        public Connection Connection { get; set; }
        public ConnectionStatus Status { get; set; }
    }

    public class Execution
    {
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public Order Order { get; set; }
        public string OrderId { get; set; }
        public double Price { get; set; }
        public int Quantity { get; set; }
        public DateTime Time { get; set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; set; }
    }

    public class Order
    {
        public OrderAction OrderAction { get; set; }
    }

    public class Position
    {
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
        public Instrument Instrument { get; set; }
    }

    public class Instrument
    {
        public string FullName { get; set; }
        public MasterInstrument MasterInstrument { get; set; }
    }

    public class MasterInstrument
    {
        public double TickSize { get; set; }

        public double RoundToTickSize(double price)
        {
            return Math.Round(price / TickSize) * TickSize;
        }
    }
}
