// Does the platform's part, to start ZentaVel here: a stand-in account and instrument, the
// strategy's states, three fills, then the file that the strategy saved. Needs WPF (.NET
// Framework on Windows).
using System;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Strategies;

namespace ChartHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // args[0] is required, because the strategy's data folder and the folder the result is
            // read back from are both taken from it. Running the host with no argument throws
            // IndexOutOfRangeException here.
            Globals.UserDataDir = args[0];
            var account = new Account { Name = "Sim101", Connection = new Connection { Status = ConnectionStatus.Connected } };
            // The stub's MasterInstrument.RoundToTickSize divides by TickSize, so it must not be
            // zero. With 0.25, for example, 4500.30 rounds to 4500.25.
            var instrument = new Instrument { FullName = "ES 12-26", MasterInstrument = new MasterInstrument { TickSize = 0.25 } };

            var strategy = new ZentaVel();
            // The stub's SetState only records the state and calls OnStateChange, so this sequence
            // is the only order the strategy sees. Configure and Transition are never entered.
            // Account and Instrument are assigned after SetDefaults and before DataLoaded.
            strategy.SetState(State.SetDefaults);
            strategy.Account = account;
            strategy.Instrument = instrument;
            strategy.SetState(State.DataLoaded);
            strategy.SetState(State.Historical);
            strategy.SetState(State.Realtime);

            // Each fill raises the account's ExecutionUpdate event synchronously, so every handler
            // finishes before the next fill arrives. Buying 2 at 4500.00 and then selling 1 at
            // 4501.00 and 1 at 4499.50 leaves the position flat.
            Fill(account, instrument, "Entry1", OrderAction.Buy, 2, 4500.00);
            Fill(account, instrument, "Exit1", OrderAction.Sell, 1, 4501.00);
            Fill(account, instrument, "Exit2", OrderAction.Sell, 1, 4499.50);

            // The file is read only after Terminated. Its name is "ZentaVel_Executions_" followed
            // by the instrument's FullName from above, and ReadAllText throws
            // FileNotFoundException if it is absent.
            strategy.SetState(State.Terminated);
            Console.WriteLine(File.ReadAllText(Path.Combine(args[0], "ZentaVel_Executions_ES 12-26.xml")));
        }

        private static void Fill(Account account, Instrument instrument, string orderId, OrderAction action, int quantity, double price)
        {
            // Time comes from DateTime.Now, so the printed times differ on each run. The Order
            // carries only its action.
            account.RaiseExecutionUpdate(new Execution { Account = account, Instrument = instrument, Order = new Order { OrderAction = action }, OrderId = orderId, Price = price, Quantity = quantity, Time = DateTime.Now });
        }
    }
}
