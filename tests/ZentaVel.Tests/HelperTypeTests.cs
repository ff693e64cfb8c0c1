/*
 * Checks three helper types of the strategy. The first is AtmStrategyConverter, which lists
 * template names from a folder under Globals.UserDataDir. The second is
 * ButtonPanelPositionConverter and its fixed list of choices. The third is SerializableTrade,
 * which rebuilds an entry and exit execution pair. The first test changes the static
 * Globals.UserDataDir and does not restore it, so any code reading that setting afterwards sees a
 * deleted folder.
 */
using System;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.Strategies;
using Xunit;

namespace ZentaVel.Tests
{
    public class HelperTypeTests
    {
        [Fact]
        public void AtmStrategyConverterListsTheSavedTemplatesOrNoneWithoutTheFolder()
        {
            // A new unique folder ensures that the templates folder cannot exist yet when the
            // first assertion runs.
            string userDataDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The folder is set before the converter is built or called, so the converter uses the
            // temporary path whenever it reads the setting.
            Globals.UserDataDir = userDataDir;
            var converter = new AtmStrategyConverter();
            try
            {
                // When the templates\AtmStrategy folder is missing, the result is an empty list
                // rather than an exception.
                Assert.Empty(converter.GetStandardValues(null));

                string templates = Directory.CreateDirectory(Path.Combine(userDataDir, "templates", "AtmStrategy")).FullName;
                File.WriteAllText(Path.Combine(templates, "Scalp.xml"), "<AtmStrategy />");
                File.WriteAllText(Path.Combine(templates, "Swing.xml"), "<AtmStrategy />");
                // notes.txt must be left out, since only the .xml files appear, and they are
                // listed without their extension.
                File.WriteAllText(Path.Combine(templates, "notes.txt"), "");

                Assert.True(converter.GetStandardValuesExclusive(null));
                // The names are sorted before comparing, so the order in which files are listed is
                // not part of what is checked.
                Assert.Equal(new[] { "Scalp", "Swing" }, converter.GetStandardValues(null).Cast<string>().OrderBy(n => n));
            }
            finally
            {
                // The delete is recursive and sits in finally, so the files are removed even when
                // an assertion fails.
                Directory.Delete(userDataDir, true);
            }
        }

        [Fact]
        public void ButtonPanelPositionConverterOffersOnlyTheMappedPositions()
        {
            var converter = new ButtonPanelPositionConverter();

            Assert.True(converter.GetStandardValuesSupported(null));
            Assert.True(converter.GetStandardValuesExclusive(null));
            // Here the order is asserted, so the list must be exactly Top, Middle, Bottom.
            Assert.Equal(new[] { "Top", "Middle", "Bottom" }, converter.GetStandardValues(null).Cast<string>());
        }

        [Fact]
        public void SerializableTradeRebuildsBothExecutionsAndNeedsAnExitOrderId()
        {
            var instrument = new Instrument { FullName = "ES 12-26" };
            var trade = new NinjaTrader.NinjaScript.Strategies.ZentaVel.SerializableTrade
            {
                EntryOrderId = "E1", EntryTime = new DateTime(2026, 12, 1, 9, 30, 0), EntryPrice = 4500.25, EntryQuantity = 2, EntryAction = "Buy",
                ExitOrderId = "X1", ExitTime = new DateTime(2026, 12, 1, 9, 45, 0), ExitPrice = 4502.75, ExitQuantity = 2, ExitAction = "Sell"
            };

            // ToExecutionPair returns a nullable tuple, and Value throws InvalidOperationException
            // if the valid trade is rejected.
            var (entry, exit) = trade.ToExecutionPair(instrument).Value;

            // The action text "Buy" must come back as OrderAction.Buy, with the price, quantity
            // and time unchanged.
            Assert.Equal(("E1", 4500.25, 2, new DateTime(2026, 12, 1, 9, 30, 0), OrderAction.Buy),
                (entry.OrderId, entry.Price, entry.Quantity, entry.Time, entry.Order.OrderAction));
            Assert.Equal(("X1", 4502.75, 2, new DateTime(2026, 12, 1, 9, 45, 0), OrderAction.Sell),
                (exit.OrderId, exit.Price, exit.Quantity, exit.Time, exit.Order.OrderAction));
            // The same Instrument object that was passed in is attached to the execution.
            Assert.Same(instrument, exit.Instrument);

            // A trade with an empty exit order id gives null instead of a pair.
            trade.ExitOrderId = "";
            Assert.Null(trade.ToExecutionPair(instrument));
        }
    }
}
