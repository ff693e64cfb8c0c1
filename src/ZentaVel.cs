/*
 * Runs as a NinjaTrader chart strategy with two jobs: it places ATM-managed orders from Buy, Sell
 * and Close buttons on the chart, and it draws this account's fills as entry/exit lines, triangles
 * and tick labels. Buy or Sell arms a placement mode: mouse moves draw a preview price line, and
 * the next left click submits a limit or stop-market order through the chosen ATM template.
 * Account execution events go through ProcessExecution into activeEntries (open lots keyed by
 * order id) and savedCompletedTrades (closed lots). Both collections are guarded by tradeLock,
 * read by OnRender under the same lock, saved to a per-instrument XML file on disconnect and
 * termination, and reloaded on realtime start and reconnect. The State.Realtime branch wires
 * events, loads history, runs a one-time version check and then builds the buttons, and
 * State.Terminated undoes those steps.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using SharpDX;
using System.Windows.Media;
using SharpDX.DirectWrite;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX.Direct2D1;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;
using NinjaTrader.Gui;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using System.Threading.Tasks;
using NinjaTrader.Gui.NinjaScript;
using System.Net.Http;
using Brush = System.Windows.Media.Brush;
#endregion

//This namespace holds Strategies in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Strategies
{
    public class ZentaVel : Strategy
    {
        /// <summary>
        /// Local version string; CheckForUpdateAsync compares it with the remote one, and the
        /// Version property shows it in the property grid.
        /// </summary>
        private string version = "1.0.6";
        /// <summary>
        /// Holds the trimmed text fetched by CheckForUpdateAsync and stays "0.0.0" until a fetch
        /// succeeds.
        /// </summary>
        private string remoteVersion = "0.0.0";
        /// <summary>
        /// Set in the finally block of CheckForUpdateAsync, so the check runs at most once per
        /// strategy instance whether it succeeded or failed.
        /// </summary>
        private bool updateCheckDone;
        /// <summary>
        /// Any non-empty text here makes OnRender draw a banner at the top of the chart; it holds
        /// either the update notice or the failure text from the check.
        /// </summary>
        private string updateMessage = "";
        private bool updateMessageShown = false;
        /// <summary>
        /// Direct2D resources for the banner. OnRender creates them lazily on first draw and reuses
        /// them while they are not disposed; State.Terminated disposes and nulls them.
        /// </summary>
        private SharpDX.DirectWrite.TextFormat updateTextFormat;
        private SharpDX.DirectWrite.TextLayout updateTextLayout;
        private SharpDX.Direct2D1.Brush updateTextBrush;
        private string updateTextColorSerialized = "#FFFF0000";
        /// <summary>
        /// Captured from the strategy's Account in State.DataLoaded; every handler that trades,
        /// filters executions or stamps account names checks it for null first.
        /// </summary>
        private Account tradingAccount;
        /// <summary>
        /// Regenerated on each SubmitOrderWithATM call together with atmOrderId, so both refer only
        /// to the most recent ATM order.
        /// </summary>
        private string atmStrategyId;
        private string atmOrderId;
        /// <summary>
        /// True from a Buy/Sell click until the next chart left click, or until the mouse re-enters
        /// the button panel; while true, mouse moves update the preview price.
        /// </summary>
        private bool isPlacingOrder;
        /// <summary>
        /// NaN means no preview. OnRender draws the preview line and price tag only when this holds
        /// a number.
        /// </summary>
        private double orderPreviewPrice = double.NaN;
        /// <summary>
        /// Buy or Sell, set by the last button click. It picks the preview colour, the order side,
        /// and whether the ask or the bid decides the order type.
        /// </summary>
        private OrderAction pendingOrderAction;
        private StackPanel buttonPanel;
        private Button buyButton;
        private Button sellButton;
        private Button closeButton;
        /// <summary>
        /// Guards activeEntries, savedCompletedTrades and isConnected, which account and connection
        /// event threads write and OnRender reads. Monitor locks are re-entrant, so the nested
        /// locks taken in OnExecutionUpdate→ProcessExecution and
        /// OnConnectionStatusUpdate→SaveExecutions do not block themselves.
        /// </summary>
        private object tradeLock = new object();
        private DateTime lastSaveDate = DateTime.MinValue; // Retained but unused
        /// <summary>
        /// Gates RenderTrades, so trades are drawn only while the monitored account's connection
        /// reports Connected.
        /// </summary>
        private bool isConnected;
        /// <summary>
        /// Fully closed lots in the order they closed or were loaded; RenderTrades draws their exit
        /// lines and SaveExecutions writes them to the file.
        /// </summary>
        private List<TradeEntry> savedCompletedTrades = new List<TradeEntry>();
        private Button showTradesButton;
        /// <summary>
        /// 0 hides trades, 1 draws lines and triangles, and 2 also adds tick labels. The
        /// show-trades button cycles the value, and it starts at 0 on every run.
        /// </summary>
        private int tradeDisplayState;
        /// <summary>
        /// Each colour is kept as "#AARRGGBB" text so it can be saved with the settings; the
        /// matching Brush property parses it on every read. SetDefaults overwrites these initial
        /// values.
        /// </summary>
        private string fontColorSerialized = "#FF000000";
        private string buyButtonColorSerialized = "#FF00FF00";
        private string sellButtonColorSerialized = "#FFFF0000";
        private string closeButtonColorSerialized = "#FF808080";
        private string showTradesButtonColorSerialized = "#FF1E90FF";
        private string panelButtonColorSerialized = "#00FFFFFF";
        private string winningTradeColorSerialized = "#FF0000FF";
        private string losingTradeColorSerialized = "#FFFF00FF";
        private string entryTriangleColorSerialized = "#FF0000FF";
        private string exitTriangleColorSerialized = "#FF696969";
        private string tradeLabelTextColorSerialized = "#FF000000";
        private string winningTradeLabelBackgroundColorSerialized = "#FF90EE90";
        private string losingTradeLabelBackgroundColorSerialized = "#FFFFB6C1";

        /// <summary>
        /// Open or partly closed lots, keyed by the order id of the fill that opened them; a later
        /// fill with the same order id is averaged into the same lot.
        /// </summary>
        private Dictionary<string, TradeEntry> activeEntries = new Dictionary<string, TradeEntry>(); // Track active trades

        /// <summary>
        /// One XML file per instrument under the user data folder. Trades from several accounts
        /// share the file and are told apart by TradeEntry.AccountName.
        /// </summary>
        private string ExecutionSavePath => System.IO.Path.Combine(Globals.UserDataDir, $"ZentaVel_Executions_{Instrument.FullName}.xml");

        /// <summary>
        /// The read-only properties in this group only show fixed text in the property grid; no
        /// code in this class reads them.
        /// </summary>
        [Display(Name = "Version", Order = 1, GroupName = "0. Mandatory read")]
        public string Version => version;

        [Display(Name = "Author", Order = 2, GroupName = "0. Mandatory read")]
        public string Author => "Alex Sample";

        [Display(Name = "Contact Email", Order = 3, GroupName = "0. Mandatory read")]
        public string ContactEmail => "alex.sample@mail.example";

        [Display(Name = "Donation", Order = 4, GroupName = "0. Mandatory read")]
        public string DonationText => "Donation is mandatory for usage";

        [Display(Name = "Risk Disclaimer", Order = 5, GroupName = "0. Mandatory read")]
        public string RiskText => "This strategy is for simulation purposes only.\nThe author is not responsible for any financial losses.\nUse at your own risk.";

        /// <summary>
        /// Read only when the banner's text format is first created, so a change shows after the
        /// strategy starts again.
        /// </summary>
        [NinjaScriptProperty]
        [Range(8, 36)]
        [Display(Name = "Update Text Font Size", Order = 10, GroupName = "Visual Settings")]
        public int UpdateTextFontSize { get; set; }

        /// <summary>
        /// Each Brush property is the editable face of a "…Serialized" string. The getter parses
        /// that string into a new frozen brush on every read, and the setter stores the colour as
        /// text. XmlIgnore keeps the Brush out of the saved settings, so only the string is
        /// written.
        /// </summary>
        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Update Text Color", Order = 11, GroupName = "Visual Settings")]
        public Brush UpdateTextColor
        {
            get { return BrushFromString(updateTextColorSerialized); }
            set { updateTextColorSerialized = BrushToString(value); }
        }

        /// <summary>
        /// Hidden from the grid; this string is the form in which the colour is saved and restored.
        /// </summary>
        [Browsable(false)]
        public string UpdateTextColorSerialized { get { return updateTextColorSerialized; } set { updateTextColorSerialized = value; } }

        /// <summary>
        /// Names the ATM template passed to AtmStrategyCreate; while it is empty,
        /// SubmitOrderWithATM returns without placing anything.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "ATM Strategy", Order = 1, GroupName = "ATM Settings")]
        [TypeConverter(typeof(AtmStrategyConverter))]
        public string SelectedAtmStrategy { get; set; }

        /// <summary>
        /// Share of the panel width, measured from the right edge, that the preview line covers.
        /// For example, 25 on an 800-pixel panel gives a 200-pixel line.
        /// </summary>
        [NinjaScriptProperty]
        [Range(10, 100)]
        [Display(Name = "Line length in %", Order = 1, GroupName = "Visual Settings")]
        public int LineWidthPercentage { get; set; }

        /// <summary>
        /// Font size of the preview price tag; it also sizes the tag box, whose height is this
        /// value plus 12 pixels.
        /// </summary>
        [NinjaScriptProperty]
        [Range(10, 30)]
        [Display(Name = "Font Size", Order = 2, GroupName = "Visual Settings")]
        public int FontSize { get; set; }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Font Color", Order = 3, GroupName = "Visual Settings")]
        public Brush FontColor
        {
            get { return BrushFromString(fontColorSerialized); }
            set { fontColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string FontColorSerialized { get { return fontColorSerialized; } set { fontColorSerialized = value; } }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Buy Button Color", Order = 1, GroupName = "Button Settings")]
        public Brush BuyButtonColor
        {
            get { return BrushFromString(buyButtonColorSerialized); }
            set { buyButtonColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string BuyButtonColorSerialized { get { return buyButtonColorSerialized; } set { buyButtonColorSerialized = value; } }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Sell Button Color", Order = 2, GroupName = "Button Settings")]
        public Brush SellButtonColor
        {
            get { return BrushFromString(sellButtonColorSerialized); }
            set { sellButtonColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string SellButtonColorSerialized { get { return sellButtonColorSerialized; } set { sellButtonColorSerialized = value; } }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Close Button Color", Order = 3, GroupName = "Button Settings")]
        public Brush CloseButtonColor
        {
            get { return BrushFromString(closeButtonColorSerialized); }
            set { closeButtonColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string CloseButtonColorSerialized { get { return closeButtonColorSerialized; } set { closeButtonColorSerialized = value; } }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Show Trades Button Color", Order = 4, GroupName = "Button Settings")]
        public Brush ShowTradesButtonColor
        {
            get { return BrushFromString(showTradesButtonColorSerialized); }
            set { showTradesButtonColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string ShowTradesButtonColorSerialized { get { return showTradesButtonColorSerialized; } set { showTradesButtonColorSerialized = value; } }

        /// <summary>
        /// Stacks the buttons top-to-bottom when true and left-to-right when false; read once when
        /// the panel is built.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Vertical layout", Order = 4, GroupName = "Button Settings")]
        public bool IsVerticalLayout { get; set; }

        /// <summary>
        /// Expected values are "Top", "Middle" or "Bottom"; any other text falls back to centred in
        /// CreateOrderButtons.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Button Panel Vertical Position", Order = 5, GroupName = "Button Settings")]
        [TypeConverter(typeof(ButtonPanelPositionConverter))]
        public string ButtonPanelVerticalPosition { get; set; }

        /// <summary>
        /// Used as the panel's right margin in pixels; together with the bottom offset below, it is
        /// applied once when the panel is built.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 500)]
        [Display(Name = "Pixel buffer from right", Order = 6, GroupName = "Button Settings")]
        public int ButtonPanelOffsetFromRight { get; set; }

        [NinjaScriptProperty]
        [Range(0, 500)]
        [Display(Name = "Pixel buffer from bottom", Order = 7, GroupName = "Button Settings")]
        public int ButtonPanelOffsetFromBottom { get; set; }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Button panel Color", Order = 8, GroupName = "Button Settings")]
        public Brush PanelButtonColor
        {
            get { return BrushFromString(panelButtonColorSerialized); }
            set { panelButtonColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string PanelButtonColorSerialized { get { return panelButtonColorSerialized; } set { panelButtonColorSerialized = value; } }

        /// <summary>
        /// When false, no show-trades button is built, so tradeDisplayState stays 0 and
        /// RenderTrades draws nothing.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Trades Button", Order = 9, GroupName = "Button Settings")]
        public bool ShowTradesButton { get; set; }

        /// <summary>
        /// StringToDashStyle reads this case-insensitively as "Dash", "Dot", "DashDot" or
        /// "DashDotDot"; any other text gives solid lines.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Execution Line Type", Order = 2, GroupName = "Trade Visuals")]
        public string ExecutionLineType { get; set; }

        /// <summary>
        /// Stroke width in pixels of each entry-to-exit line.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 10)]
        [Display(Name = "Execution Line Thickness", Order = 4, GroupName = "Trade Visuals")]
        public int ExecutionLineThickness { get; set; }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Winning Trade Color", Order = 5, GroupName = "Trade Visuals")]
        public Brush WinningTradeColor
        {
            get { return BrushFromString(winningTradeColorSerialized); }
            set { winningTradeColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string WinningTradeColorSerialized { get { return winningTradeColorSerialized; } set { winningTradeColorSerialized = value; } }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Losing Trade Color", Order = 6, GroupName = "Trade Visuals")]
        public Brush LosingTradeColor
        {
            get { return BrushFromString(losingTradeColorSerialized); }
            set { losingTradeColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string LosingTradeColorSerialized { get { return losingTradeColorSerialized; } set { losingTradeColorSerialized = value; } }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Entry Triangle Color", Order = 7, GroupName = "Trade Visuals")]
        public Brush EntryTriangleColor
        {
            get { return BrushFromString(entryTriangleColorSerialized); }
            set { entryTriangleColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string EntryTriangleColorSerialized { get { return entryTriangleColorSerialized; } set { entryTriangleColorSerialized = value; } }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Exit Triangle Color", Order = 8, GroupName = "Trade Visuals")]
        public Brush ExitTriangleColor
        {
            get { return BrushFromString(exitTriangleColorSerialized); }
            set { exitTriangleColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string ExitTriangleColorSerialized { get { return exitTriangleColorSerialized; } set { exitTriangleColorSerialized = value; } }

        /// <summary>
        /// Triangle length in pixels. It also offsets the tick label to the right of the exit
        /// triangle.
        /// </summary>
        [NinjaScriptProperty]
        [Range(5, 100)]
        [Display(Name = "Triangle Size", Order = 9, GroupName = "Trade Visuals")]
        public double TriangleSize { get; set; }

        [NinjaScriptProperty]
        [Range(8, 36)]
        [Display(Name = "Trade Label Font Size", Order = 12, GroupName = "Trade Visuals")]
        public double TradeLabelFontSize { get; set; }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Trade Label Text Color", Order = 13, GroupName = "Trade Visuals")]
        public Brush TradeLabelTextColor
        {
            get { return BrushFromString(tradeLabelTextColorSerialized); }
            set { tradeLabelTextColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string TradeLabelTextColorSerialized { get { return tradeLabelTextColorSerialized; } set { tradeLabelTextColorSerialized = value; } }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Winning Trade Label Background Color", Order = 14, GroupName = "Trade Visuals")]
        public Brush WinningTradeLabelBackgroundColor
        {
            get { return BrushFromString(winningTradeLabelBackgroundColorSerialized); }
            set { winningTradeLabelBackgroundColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string WinningTradeLabelBackgroundColorSerialized { get { return winningTradeLabelBackgroundColorSerialized; } set { winningTradeLabelBackgroundColorSerialized = value; } }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Losing Trade Label Background Color", Order = 15, GroupName = "Trade Visuals")]
        public Brush LosingTradeLabelBackgroundColor
        {
            get { return BrushFromString(losingTradeLabelBackgroundColorSerialized); }
            set { losingTradeLabelBackgroundColorSerialized = BrushToString(value); }
        }

        [Browsable(false)]
        public string LosingTradeLabelBackgroundColorSerialized { get { return losingTradeLabelBackgroundColorSerialized; } set { losingTradeLabelBackgroundColorSerialized = value; } }

        [NinjaScriptProperty]
        [Range(0.0, 1.0)]
        [Display(Name = "Trade Label Background Opacity", Order = 15, GroupName = "Trade Visuals")]
        public double TradeLabelBackgroundOpacity { get; set; }

        /// <summary>
        /// Caps how many of this account's trades LoadTradeHistory keeps, dropping the oldest in
        /// file order; 0 loads every stored trade for the account.
        /// </summary>
        [Range(0, int.MaxValue)]
        [NinjaScriptProperty]
        [Display(Name = "Max Trades to Load", Description = "Maximum number of trades to load from file (0 for all)", Order = 5, GroupName = "Parameters")]
        public int MaxTradesToLoad { get; set; }

        /// <summary>
        /// The Realtime and Terminated branches mirror each other: every event added in Realtime is
        /// removed in Terminated, so a new subscription needs a matching removal.
        /// </summary>
        protected override void OnStateChange()
        {
            // These values replace the field initializers above, which is why the buy button
            // default here (#FF008000) differs from its initializer.
            if (State == State.SetDefaults)
            {
                Description = @"ATM strategy with trade visualization";
                Name = "ZentaVel";
                Calculate = Calculate.OnEachTick;
                IsOverlay = true;
                IsAdoptAccountPositionAware = true;
                SelectedAtmStrategy = "";
                tradeDisplayState = 0;
                UpdateTextFontSize = 14;
                updateTextColorSerialized = "#FFFF0000";
                LineWidthPercentage = 25;
                FontSize = 18;
                fontColorSerialized = "#FF000000";
                buyButtonColorSerialized = "#FF008000";
                sellButtonColorSerialized = "#FFFF0000";
                closeButtonColorSerialized = "#FF808080";
                showTradesButtonColorSerialized = "#FF1E90FF";
                IsVerticalLayout = true;
                ButtonPanelVerticalPosition = "Middle";
                ButtonPanelOffsetFromRight = 52;
                ButtonPanelOffsetFromBottom = 40;
                panelButtonColorSerialized = "#00FFFFFF";
                ShowTradesButton = false;
                ExecutionLineType = "Solid";
                ExecutionLineThickness = 3;
                winningTradeColorSerialized = "#FF0000FF";
                losingTradeColorSerialized = "#FFFF00FF";
                entryTriangleColorSerialized = "#FF0000FF";
                exitTriangleColorSerialized = "#FF696969";
                TriangleSize = 14.0;
                TradeLabelFontSize = 16.0;
                tradeLabelTextColorSerialized = "#FF000000";
                winningTradeLabelBackgroundColorSerialized = "#FF90EE90";
                losingTradeLabelBackgroundColorSerialized = "#FFFFB6C1";
                TradeLabelBackgroundOpacity = 0.7;
                MaxTradesToLoad = 500;
            }
            else if (State == State.DataLoaded)
            {
                // Only the strategy's configured account is monitored. When none is set this
                // branch prints and returns, and later handlers skip their work because
                // tradingAccount stays null.
                tradingAccount = Account;
                if (tradingAccount == null)
                {
                    Print("No account selected in strategy properties. Please set the Account property.");
                    return;
                }
                Print($"Monitoring account: {tradingAccount.Name}");
            }
            else if (State == State.Historical)
            {
                Name = "";
            }
            else if (State == State.Realtime)
            {
                // Seeds isConnected from the account's current connection so trades can be drawn
                // before any status event arrives; a null account or connection gives false.
                isConnected = tradingAccount?.Connection?.Status == ConnectionStatus.Connected;
                if (tradingAccount != null)
                {
                    tradingAccount.ExecutionUpdate += OnExecutionUpdate;
                }
                // Runs synchronously before the dispatcher work below is queued, so the
                // collections are already filled when the buttons appear.
                LoadTradeHistory(); // Only load saved trades
                // UI work is queued on the dispatcher. The update check is awaited first, so the
                // mouse handlers and buttons appear only after the check finishes or hits its
                // 5-second timeout.
                Dispatcher.InvokeAsync(async () =>
                {
                    if (!updateCheckDone)
                        await CheckForUpdateAsync();
                    if (ChartControl != null)
                    {
                        ChartControl.MouseLeftButtonDown += Chart_MouseLeftButtonDown;
                        ChartControl.MouseMove += Chart_MouseMove;
                    }
                    CreateOrderButtons();
                    if (ChartControl != null)
                    {
                        ChartControl.InvalidateVisual();
                    }
                });
                // ConnectionStatusUpdate fires for every connection; OnConnectionStatusUpdate
                // compares e.Connection with the account's own connection and ignores the rest.
                Connection.ConnectionStatusUpdate += OnConnectionStatusUpdate;
            }
            else if (State == State.Terminated)
            {
                if (tradingAccount != null)
                {
                    tradingAccount.ExecutionUpdate -= OnExecutionUpdate;
                }
                Connection.ConnectionStatusUpdate -= OnConnectionStatusUpdate;
                if (Instrument != null)
                {
                    // Saves before activeEntries is cleared just below, so open lots reach the
                    // file.
                    SaveExecutions();
                }
                // Cleared under the lock so that RenderTrades, which draws under the same lock,
                // never enumerates the dictionary while it is being cleared.
                lock (tradeLock)
                {
                    activeEntries.Clear();
                    isConnected = false;
                }
                // Handler removal and button removal touch WPF objects, so they run on the UI
                // dispatcher instead of the calling thread.
                Dispatcher.InvokeAsync(() =>
                {
                    if (ChartControl != null)
                    {
                        ChartControl.MouseLeftButtonDown -= Chart_MouseLeftButtonDown;
                        ChartControl.MouseMove -= Chart_MouseMove;
                    }
                    RemoveOrderButtons();
                });
                if (ChartControl != null)
                {
                    ChartControl.Dispatcher.InvokeAsync(() =>
                    {
                        ChartControl.InvalidateVisual();
                    });
                }
                // Banner resources are released here; OnRender would only create new ones if it
                // ran again with a message set.
                if (updateTextFormat != null)
                {
                    updateTextFormat.Dispose();
                    updateTextFormat = null;
                }
                if (updateTextLayout != null)
                {
                    updateTextLayout.Dispose();
                    updateTextLayout = null;
                }
                if (updateTextBrush != null)
                {
                    updateTextBrush.Dispose();
                    updateTextBrush = null;
                }
            }
        }

        /// <summary>
        /// Only a solid brush keeps its colour; WPF's Color.ToString gives "#AARRGGBB", so opaque
        /// red becomes "#FFFF0000". Any other brush type is stored as opaque black text.
        /// </summary>
        private string BrushToString(System.Windows.Media.Brush brush)
        {
            if (brush is System.Windows.Media.SolidColorBrush solidBrush)
            {
                return solidBrush.Color.ToString();
            }
            return "#FF000000";
        }

        /// <summary>
        /// Parses "#AARRGGBB" or a colour name with BrushConverter. The result is always a
        /// SolidColorBrush, either the parsed one or Brushes.Black, and RenderTrades relies on this
        /// when it casts the label background. Freezing lets the same brush be read from render and
        /// event threads. Null or unparsable text yields black.
        /// </summary>
        private System.Windows.Media.Brush BrushFromString(string colorString)
        {
            try
            {
                var converter = new System.Windows.Media.BrushConverter();
                var brush = converter.ConvertFromString(colorString) as System.Windows.Media.SolidColorBrush ?? System.Windows.Media.Brushes.Black;
                if (brush.CanFreeze)
                    brush.Freeze();
                return brush;
            }
            catch
            {
                return System.Windows.Media.Brushes.Black;
            }
        }

        /// <summary>
        /// Fetches one line of text with a 5-second timeout, trims it and compares it with
        /// IsUpdateAvailable. A timeout, network error or HTTP error reaches the catch, which puts
        /// the failure text in updateMessage, so the chart banner shows that instead. Both paths
        /// queue a redraw so OnRender picks up the message.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            if (updateCheckDone) return;

            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    string versionFileUrl = "https://updates.example/ZentaVel/version.txt";
                    remoteVersion = (await client.GetStringAsync(versionFileUrl)).Trim();

                    // updateMessageShown makes sure the notice text is set at most once.
                    if (IsUpdateAvailable(version, remoteVersion) && !updateMessageShown)
                    {
                        updateMessage = $"ZentaVel: Update Available: Version {remoteVersion} (Current: {version})";
                        updateMessageShown = true;
                        Dispatcher.InvokeAsync(() =>
                        {
                            if (ChartControl != null)
                                ChartControl.InvalidateVisual();
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure text is also shown as a banner, because OnRender draws any non-empty
                // updateMessage.
                updateMessage = "Failed to check update: " + ex.Message;
                Dispatcher.InvokeAsync(() =>
                {
                    if (ChartControl != null)
                        ChartControl.InvalidateVisual();
                });
            }
            finally
            {
                // Runs on success and on failure, so a failed check is never retried within this
                // run.
                updateCheckDone = true;
            }
        }

        /// <summary>
        /// Receives every execution on the account. Only executions for this chart's instrument,
        /// matched by full name, and for the monitored account reach ProcessExecution, which runs
        /// under tradeLock. The redraw is queued on the chart's dispatcher after the lock is
        /// released.
        /// </summary>
        private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
        {
            if (e?.Execution == null) return;
            if (e.Execution.Instrument?.FullName != Instrument.FullName) return;
            if (e.Execution.Account != tradingAccount) return;

            lock (tradeLock)
            {
                ProcessExecution(e.Execution);
            }

            if (ChartControl != null)
            {
                ChartControl.Dispatcher.InvokeAsync(() =>
                {
                    ChartControl.InvalidateVisual();
                });
            }
        }

        /// <summary>
        /// Compares with System.Version, which orders each component numerically, so "1.0.10"
        /// counts as newer than "1.0.6" even though a string comparison says otherwise. A missing
        /// component counts as lower, so "1.0.0" is newer than "1.0". Text that Version cannot
        /// parse, such as "v1.2", returns false.
        /// </summary>
        private bool IsUpdateAvailable(string currentVersion, string remoteVersion)
        {
            try
            {
                Version current = new Version(currentVersion);
                Version remote = new Version(remoteVersion);
                return remote > current;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A disconnect of the monitored account saves, then clears all in-memory trades. A
        /// reconnect reloads from the file.
        /// </summary>
        private void OnConnectionStatusUpdate(object sender, ConnectionStatusEventArgs e)
        {
            // The lock covers the status flag, the save and both clears, so RenderTrades never
            // sees a half-emptied state.
            lock (tradeLock)
            {
                if (tradingAccount != null && tradingAccount.Connection == e.Connection)
                {
                    // Any status other than Connected, including intermediate ones, counts as
                    // disconnected and triggers the save-and-clear path below.
                    isConnected = e.Status == ConnectionStatus.Connected;

                    if (!isConnected)
                    {
                        // Saving first matters because the two clears below empty the only
                        // in-memory copies of this session's lots.
                        SaveExecutions();
                        activeEntries.Clear();
                        savedCompletedTrades.Clear();
                    }
                    else
                    {
                        // Refills both collections from the file for this account, so trades saved
                        // at the disconnect come back.
                        LoadTradeHistory();
                    }
                }
            }

            if (ChartControl != null)
            {
                ChartControl.Dispatcher.InvokeAsync(() =>
                {
                    ChartControl.InvalidateVisual();
                });
            }
        }

        /// <summary>
        /// Classifies each fill by order action: Buy and BuyToCover go to the long side, and every
        /// other action, such as Sell or SellShort, goes to the short side. A fill that meets open
        /// lots on the other side closes them first. Example: with a 2-lot short open, a buy of 3
        /// closes the short and opens a 1-lot long.
        /// </summary>
        private void ProcessExecution(Execution execution)
        {
            // When the execution carries no order, the sign of the quantity picks the side:
            // positive means Buy.
            var action = execution.Order?.OrderAction ?? (execution.Quantity > 0 ? OrderAction.Buy : OrderAction.Sell);
            bool isEntry = action == OrderAction.Buy || action == OrderAction.BuyToCover;

            lock (tradeLock)
            {
                // Handle entry
                if (isEntry)
                {
                    // Any open short means this buy closes shorts rather than adding to a long;
                    // closed lots are removed from activeEntries, so they do not count here.
                    if (activeEntries.Any(e => !e.Value.IsLong))
                    {
                        CloseOppositePosition(false, execution, execution.Quantity);
                    }
                    else
                    {
                        AddOrUpdateEntry(execution, true);
                    }
                }
                // Handle exit
                else
                {
                    // Mirror of the buy case: an open long means this sell closes longs; otherwise
                    // it opens or adds to a short.
                    if (activeEntries.Any(e => e.Value.IsLong))
                    {
                        CloseOppositePosition(true, execution, execution.Quantity);
                    }
                    else
                    {
                        AddOrUpdateEntry(execution, false); // Short entry
                    }
                }
            }
        }

        /// <summary>
        /// Merges a fill into the lot with the same order id, or starts a new lot. Each further
        /// fill raises the counts and moves EntryTime to that fill's time, so the entry triangle is
        /// drawn at the latest fill's bar.
        /// </summary>
        private void AddOrUpdateEntry(Execution execution, bool isLong)
        {
            string orderId = execution.OrderId;
            if (activeEntries.TryGetValue(orderId, out var existing))
            {
                // The average of fill prices weighted by quantity. Example: fills at 100 (qty 1)
                // then 102 (qty 3) give 101.5.
                existing.EntryPrice = (existing.EntryPrice * existing.TotalEntryQuantity + execution.Price * execution.Quantity) / (existing.TotalEntryQuantity + execution.Quantity);
                existing.EntryCount++;
                existing.TotalEntryQuantity += execution.Quantity;
                existing.RemainingQuantity += execution.Quantity;
                existing.EntryTime = execution.Time;
            }
            else
            {
                // A new lot starts with the remaining quantity equal to the filled quantity and is
                // stamped with the account name so the save/load filter can find it.
                activeEntries[orderId] = new TradeEntry
                {
                    EntryPrice = execution.Price,
                    TotalEntryQuantity = execution.Quantity,
                    RemainingQuantity = execution.Quantity,
                    EntryTime = execution.Time,
                    OrderId = orderId,
                    IsLong = isLong,
                    IsClosed = false,
                    EntryCount = 1,
                    AccountName = tradingAccount?.Name ?? "Unknown"
                };
            }
        }

        /// <summary>
        /// Closes lots on the given side, taking from each lot up to its RemainingQuantity until
        /// the fill is used up, in the order the dictionary enumerates them. Each partial close
        /// records an ExitInfo. Example: lots of 2 and 3 with a fill of 4 close the first lot and
        /// leave the second with 1 open.
        /// </summary>
        private void CloseOppositePosition(bool isLong, Execution execution, int qtyToClose)
        {
            // ToList copies the matches, so lots can be removed from activeEntries inside the loop
            // without breaking the enumeration.
            var oppositeEntries = activeEntries.Values.Where(e => e.IsLong == isLong && !e.IsClosed).ToList();
            // Returns without recording the fill when no open lot is on that side.
            if (!oppositeEntries.Any()) return;

            int remaining = qtyToClose;
            foreach (var trade in oppositeEntries)
            {
                if (remaining <= 0) break;
                int closeQty = Math.Min(trade.RemainingQuantity, remaining);
                trade.Exits.Add(new ExitInfo { Price = execution.Price, Time = execution.Time, Quantity = closeQty });
                trade.RemainingQuantity -= closeQty;
                remaining -= closeQty;
                if (trade.RemainingQuantity == 0)
                {
                    trade.IsClosed = true;
                    // A fully closed lot moves from activeEntries to savedCompletedTrades, so it
                    // is drawn with exit lines and saved with IsClosed true.
                    savedCompletedTrades.Add(trade);
                    activeEntries.Remove(trade.OrderId);
                }
            }

            if (remaining > 0)
            {
                // Leftover quantity opens a lot on the other side, built from an Execution
                // carrying the same order id, price and time. For example, 1 left from a buy of 3
                // against a 2-lot short becomes a 1-lot long.
                AddOrUpdateEntry(new Execution { OrderId = execution.OrderId, Price = execution.Price, Quantity = remaining, Time = execution.Time, Instrument = Instrument, Order = new Order { OrderAction = isLong ? OrderAction.Sell : OrderAction.Buy } }, !isLong);
            }
        }

        /// <summary>
        /// Merges the file's existing trades with this session's trades and rewrites the whole
        /// file. A trade whose OrderId is already in the file replaces the stored copy in place, so
        /// a lot saved while open and closed in a later session is stored closed.
        /// </summary>
        private void SaveExecutions()
        {
            try
            {
                lock (tradeLock)
                {
                    string filePath = ExecutionSavePath;
                    List<TradeEntry> allTrades = new List<TradeEntry>();

                    // The existing file is read first so trades from other accounts and earlier
                    // sessions are kept. A file that fails to parse throws here; the catch prints
                    // the error, and the file is not rewritten.
                    if (File.Exists(filePath))
                    {
                        var existingSerializer = new XmlSerializer(typeof(List<TradeEntry>));
                        using (var reader = new StreamReader(filePath))
                        {
                            var existingTrades = (List<TradeEntry>)existingSerializer.Deserialize(reader);
                            allTrades.AddRange(existingTrades);
                        }
                    }

                    foreach (var trade in savedCompletedTrades)
                    {
                        // Restamped with the current account name so that LoadTradeHistory, which
                        // filters by account, finds it.
                        trade.AccountName = tradingAccount?.Name ?? "Unknown";
                        int stored = allTrades.FindIndex(t => t.OrderId == trade.OrderId);
                        if (stored >= 0)
                            allTrades[stored] = trade;
                        else
                            allTrades.Add(trade);
                    }

                    // Open lots are stored too, with IsClosed false, so they reload into
                    // activeEntries rather than savedCompletedTrades.
                    foreach (var trade in activeEntries.Values.Where(e => !e.IsClosed))
                    {
                        trade.AccountName = tradingAccount?.Name ?? "Unknown";
                        int stored = allTrades.FindIndex(t => t.OrderId == trade.OrderId);
                        if (stored >= 0)
                            allTrades[stored] = trade;
                        else
                            allTrades.Add(trade);
                    }

                    // Returns when neither the file nor memory holds a trade; in that case the
                    // file on disk is left as it was.
                    if (!allTrades.Any()) return;

                    var serializer = new XmlSerializer(typeof(List<TradeEntry>));
                    // StreamWriter replaces the file's contents with the merged list in one pass.
                    using (var writer = new StreamWriter(filePath))
                    {
                        serializer.Serialize(writer, allTrades);
                    }
                }
            }
            catch (Exception ex)
            {
                Print($"Error saving executions: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces both in-memory collections with the file's contents for the current account. If
        /// the file is missing, the current collections stay unchanged. A read or parse error is
        /// printed, and the chart then shows whatever was already in memory.
        /// </summary>
        private void LoadTradeHistory()
        {
            try
            {
                string filePath = ExecutionSavePath;
                if (File.Exists(filePath))
                {
                    var serializer = new XmlSerializer(typeof(List<TradeEntry>));
                    using (var reader = new StreamReader(filePath))
                    {
                        var trades = (List<TradeEntry>)serializer.Deserialize(reader);
                        savedCompletedTrades.Clear();
                        activeEntries.Clear();

                        string currentAccountName = tradingAccount?.Name ?? "Unknown";
                        // The limit keeps this account's newest trades, the last ones in the file,
                        // and 0 loads all.
                        int skipCount = MaxTradesToLoad > 0 ? trades.Count(t => t.AccountName == currentAccountName) - MaxTradesToLoad : 0;
                        // Example: 600 stored trades for this account with a limit of 500 give a
                        // skipCount of 100, so the first 100 in file order are dropped. With 300
                        // trades, skipCount is −200 and the test below never skips.
                        foreach (var trade in trades)
                        {
                            // Other accounts' trades stay in the file but are not loaded, and they
                            // do not affect skipCount.
                            if (trade.AccountName == currentAccountName)
                            {
                                if (skipCount-- > 0)
                                    continue;
                                if (trade.IsClosed)
                                {
                                    savedCompletedTrades.Add(trade);
                                }
                                else
                                {
                                    // Keyed by OrderId, the same key AddOrUpdateEntry uses, so
                                    // later fills with that id merge into the loaded lot; if the
                                    // file holds duplicate ids, the later record wins.
                                    activeEntries[trade.OrderId] = trade;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Print($"Error loading executions: {ex.Message}");
            }
        }

        /// <summary>
        /// XmlSerializer stores each public read-write property. AverageExitPrice and
        /// LatestExitTime are get-only, so they are recomputed from Exits after loading rather than
        /// stored.
        /// </summary>
        [Serializable]
        public class TradeEntry
        {
            /// <summary>
            /// Quantity-weighted average of all entry fills merged into this lot.
            /// </summary>
            public double EntryPrice { get; set; }
            /// <summary>
            /// Time of the most recent entry fill, not the first one.
            /// </summary>
            public DateTime EntryTime { get; set; }
            public string OrderId { get; set; }
            public bool IsLong { get; set; }
            public bool IsClosed { get; set; }
            /// <summary>
            /// TotalEntryQuantity is the sum of all entry fills. RemainingQuantity drops with each
            /// exit, and reaching 0 closes the lot.
            /// </summary>
            public int TotalEntryQuantity { get; set; }
            public int RemainingQuantity { get; set; }
            public int EntryCount { get; set; }
            public string AccountName { get; set; }
            [XmlArray("Exits")]
            [XmlArrayItem("Exit")]
            public List<ExitInfo> Exits { get; set; } = new List<ExitInfo>();
            /// <summary>
            /// A plain average of exit prices, ignoring quantity: exits at 100 (qty 1) and 104 (qty
            /// 3) give 102. NaN when there are no exits.
            /// </summary>
            public double AverageExitPrice { get { return Exits.Any() ? Exits.Average(e => e.Price) : double.NaN; } }
            /// <summary>
            /// DateTime.MinValue when there are no exits.
            /// </summary>
            public DateTime LatestExitTime { get { return Exits.Any() ? Exits.Max(e => e.Time) : DateTime.MinValue; } }
        }

        /// <summary>
        /// One partial or full close of a lot, appended by CloseOppositePosition.
        /// </summary>
        [Serializable]
        public class ExitInfo
        {
            public double Price { get; set; }
            public DateTime Time { get; set; }
            public int Quantity { get; set; }
        }

        /// <summary>
        /// A flat record of one entry and one exit; ToExecutionPair turns it back into two
        /// Execution objects for the given instrument.
        /// </summary>
        [Serializable]
        public class SerializableTrade
        {
            public string EntryOrderId { get; set; }
            public DateTime EntryTime { get; set; }
            public double EntryPrice { get; set; }
            public int EntryQuantity { get; set; }
            public string EntryAction { get; set; }
            public string ExitOrderId { get; set; }
            public DateTime ExitTime { get; set; }
            public double ExitPrice { get; set; }
            public int ExitQuantity { get; set; }
            public string ExitAction { get; set; }
            public string Instrument { get; set; }
            public string AccountName { get; set; }

            /// <summary>
            /// The entry is built, and EntryAction parsed, before the exit check, so an unknown
            /// EntryAction throws even for a record without an exit. An empty ExitOrderId returns
            /// null. Enum.Parse here is case-sensitive and throws on names OrderAction does not
            /// define.
            /// </summary>
            public (Execution Entry, Execution Exit)? ToExecutionPair(Instrument instrument)
            {
                var entryExecution = new Execution
                {
                    OrderId = EntryOrderId,
                    Time = EntryTime,
                    Price = EntryPrice,
                    Quantity = EntryQuantity,
                    Instrument = instrument,
                    Order = new Order { OrderAction = (OrderAction)Enum.Parse(typeof(OrderAction), EntryAction) }
                };

                if (string.IsNullOrEmpty(ExitOrderId))
                    return null;

                var exitExecution = new Execution
                {
                    OrderId = ExitOrderId,
                    Time = ExitTime,
                    Price = ExitPrice,
                    Quantity = ExitQuantity,
                    Instrument = instrument,
                    Order = new Order { OrderAction = (OrderAction)Enum.Parse(typeof(OrderAction), ExitAction) }
                };

                return (entryExecution, exitExecution);
            }
        }

        /// <summary>
        /// Draws three layers in order: the order preview line and tag, the update banner, then the
        /// trades. It returns when the render target, panel or bars are not ready yet. Drawing
        /// exceptions are caught and dropped, so one failed frame does not stop later renders.
        /// </summary>
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            base.OnRender(chartControl, chartScale);

            if (RenderTarget == null || ChartPanel == null || Bars == null || Bars.Count == 0 || ChartBars == null)
                return;

            try
            {
                RenderTarget.AntialiasMode = SharpDX.Direct2D1.AntialiasMode.PerPrimitive;

                if (!double.IsNaN(orderPreviewPrice))
                {
                    // Example: X 0, W 800 and LineWidthPercentage 25 give xRight 800 and xLeft
                    // 600, so the line spans the rightmost quarter of the panel at the preview
                    // price's Y.
                    float y = chartScale.GetYByValue(orderPreviewPrice);
                    float xRight = ChartPanel.W + ChartPanel.X;
                    float xLeft = xRight - ChartPanel.W * (LineWidthPercentage / 100f);

                    Brush lineBrush = (pendingOrderAction == OrderAction.Buy) ? BuyButtonColor : SellButtonColor;
                    // A Direct2D brush is created per frame from the WPF colour and disposed by
                    // the using block.
                    using (var dxBrush = ConvertToDxBrush(lineBrush, RenderTarget))
                    {
                        RenderTarget.DrawLine(new Vector2(xLeft, y), new Vector2(xRight, y), dxBrush, 2f);
                    }

                    // "F2" always shows two decimals, whatever the instrument's tick size.
                    string priceText = orderPreviewPrice.ToString("F2");
                    float fontSize = FontSize;
                    float padding = 6f;
                    float arrowWidth = 10f;
                    // Example: FontSize 18 and a 7-character price such as "4500.25" give a box 30
                    // pixels high and 7×18×0.6+12 = 87.6 pixels wide.
                    float rectHeight = fontSize + 2 * padding;
                    float rectWidth = priceText.Length * fontSize * 0.6f + 2 * padding;

                    float arrowLeftX = xLeft;
                    float arrowTopY = y - rectHeight / 2f;

                    using (var dxBrush = ConvertToDxBrush(lineBrush, RenderTarget))
                    {
                        var geometry = new SharpDX.Direct2D1.PathGeometry(RenderTarget.Factory);
                        using (var sink = geometry.Open())
                        {
                            // The outline is a box with a point on its right side: top edge, tip
                            // arrowWidth past the box at the line's Y, then bottom edge, then back
                            // to the start.
                            sink.BeginFigure(new Vector2(arrowLeftX, arrowTopY), FigureBegin.Filled);
                            sink.AddLine(new Vector2(arrowLeftX + rectWidth, arrowTopY));
                            sink.AddLine(new Vector2(arrowLeftX + rectWidth + arrowWidth, y));
                            sink.AddLine(new Vector2(arrowLeftX + rectWidth, arrowTopY + rectHeight));
                            sink.AddLine(new Vector2(arrowLeftX, arrowTopY + rectHeight));
                            sink.EndFigure(FigureEnd.Closed);
                            sink.Close();
                        }
                        RenderTarget.FillGeometry(geometry, dxBrush);
                        geometry.Dispose();
                    }

                    // The text is inset by the padding and laid out within the tag box's size.
                    using (var textFormat = new SharpDX.DirectWrite.TextFormat(Globals.DirectWriteFactory, "Arial", fontSize))
                    using (var textBrush = ConvertToDxBrush(FontColor, RenderTarget))
                    {
                        var textLayout = new SharpDX.DirectWrite.TextLayout(
                            Globals.DirectWriteFactory,
                            priceText,
                            textFormat,
                            rectWidth,
                            rectHeight
                        );
                        RenderTarget.DrawTextLayout(
                            new Vector2(arrowLeftX + padding, arrowTopY + padding),
                            textLayout,
                            textBrush
                        );
                        textLayout.Dispose();
                    }
                }

                // Render update notification if active
                if (!string.IsNullOrEmpty(updateMessage))
                {
                    // Each banner resource is created only when missing or disposed, so every
                    // later frame reuses the same objects.
                    if (updateTextFormat == null || updateTextFormat.IsDisposed)
                    {
                        updateTextFormat = new SharpDX.DirectWrite.TextFormat(
                            Globals.DirectWriteFactory,
                            "Arial",
                            UpdateTextFontSize
                        );
                    }

                    if (updateTextLayout == null || updateTextLayout.IsDisposed)
                    {
                        // The layout is capped at 500×50 pixels, so a longer message wraps; its
                        // text is fixed at creation and reused while the layout lives.
                        updateTextLayout = new SharpDX.DirectWrite.TextLayout(
                            Globals.DirectWriteFactory,
                            updateMessage,
                            updateTextFormat,
                            500f,
                            50f
                        );
                    }

                    if (updateTextBrush == null || updateTextBrush.IsDisposed)
                    {
                        updateTextBrush = ConvertToDxBrush(UpdateTextColor, RenderTarget);
                    }

                    float panelWidth = ChartPanel.W;
                    float textWidth = updateTextLayout.Metrics.Width;
                    // Centres the banner horizontally in the panel, 10 pixels below its top.
                    float left = ChartPanel.X + (panelWidth - textWidth) / 2f;
                    float top = ChartPanel.Y + 10;

                    RenderTarget.DrawTextLayout(
                        new Vector2(left, top),
                        updateTextLayout,
                        updateTextBrush
                    );
                }

                // Render trade lines, triangles, and labels. The lock keeps the account thread from
                // changing the trades while they are drawn.
                lock (tradeLock)
                {
                    // RenderTrades relies on the caller holding tradeLock while it enumerates both
                    // collections.
                    RenderTrades(chartControl, chartScale);
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Draws nothing when the display state is 0 or the account is disconnected. For each
        /// closed lot it draws a right-pointing entry triangle, then a line, a left-pointing
        /// triangle and, in state 2, a tick label for each exit. Open lots get only the entry
        /// triangle.
        /// </summary>
        private void RenderTrades(ChartControl chartControl, ChartScale chartScale)
        {
            if (tradeDisplayState == 0 || !isConnected)
                return;

            try
            {
                float panelTop = ChartPanel.Y;
                float panelBottom = ChartPanel.Y + ChartPanel.H;

                foreach (var trade in savedCompletedTrades)
                {
                    int entryBarIndex = Bars.GetBar(trade.EntryTime);
                    // Skips entries whose time maps to no bar or falls after the last visible bar.
                    // Entries before the first visible bar are still drawn, pinned to the left
                    // edge by the index clamp below.
                    if (entryBarIndex < 0 || entryBarIndex > ChartBars.ToIndex) continue;

                    float entryX = chartControl.GetXByBarIndex(ChartBars, Math.Max(ChartBars.FromIndex, Math.Min(ChartBars.ToIndex, entryBarIndex)));
                    float entryY = chartScale.GetYByValue(trade.EntryPrice);
                    // Clamps Y into the panel so off-scale prices are drawn on the top or bottom
                    // edge instead of outside it.
                    entryY = Math.Max(panelTop, Math.Min(panelBottom, entryY));

                    // Render entry triangle
                    using (var entryBrush = ConvertToDxBrush(EntryTriangleColor, RenderTarget))
                    {
                        // The triangle's tip sits on the entry point, with a base TriangleSize
                        // pixels to the left and TriangleSize pixels tall.
                        float triangleSize = (float)TriangleSize;
                        var geometry = new SharpDX.Direct2D1.PathGeometry(Globals.D2DFactory);
                        using (var sink = geometry.Open())
                        {
                            sink.BeginFigure(new Vector2(entryX - triangleSize, entryY - triangleSize / 2), FigureBegin.Filled);
                            sink.AddLine(new Vector2(entryX, entryY));
                            sink.AddLine(new Vector2(entryX - triangleSize, entryY + triangleSize / 2));
                            sink.EndFigure(FigureEnd.Closed);
                            sink.Close();
                        }
                        RenderTarget.FillGeometry(geometry, entryBrush);
                        geometry.Dispose();
                    }

                    foreach (var exit in trade.Exits)
                    {
                        int exitBarIndex = Bars.GetBar(exit.Time);
                        // Skips exits that map to no bar or lie before the first visible bar;
                        // exits after the last visible bar are clamped to the right edge.
                        if (exitBarIndex < 0 || exitBarIndex < ChartBars.FromIndex) continue;

                        float exitX = chartControl.GetXByBarIndex(ChartBars, Math.Max(ChartBars.FromIndex, Math.Min(ChartBars.ToIndex, exitBarIndex)));
                        float exitY = chartScale.GetYByValue(exit.Price);
                        exitY = Math.Max(panelTop, Math.Min(panelBottom, exitY));

                        // An exit at the entry price counts as losing. Each exit is coloured on
                        // its own, so a lot scaled out in several fills can show both colours.
                        bool isProfitable = trade.IsLong ? exit.Price > trade.EntryPrice : exit.Price < trade.EntryPrice;
                        Brush lineBrush = isProfitable ? WinningTradeColor : LosingTradeColor;
                        Brush labelBg = isProfitable ? WinningTradeLabelBackgroundColor : LosingTradeLabelBackgroundColor;

                        // Render exit line
                        using (var dxLineBrush = ConvertToDxBrush(lineBrush, RenderTarget))
                        using (var strokeStyle = new StrokeStyle(Globals.D2DFactory, new StrokeStyleProperties { DashStyle = StringToDashStyle(ExecutionLineType) }))
                        {
                            // The line runs from the clamped entry point to this exit, so several
                            // exits fan out from one entry.
                            RenderTarget.DrawLine(new Vector2(entryX, entryY), new Vector2(exitX, exitY), dxLineBrush, ExecutionLineThickness, strokeStyle);

                            // Render exit triangle
                            using (var exitBrush = ConvertToDxBrush(ExitTriangleColor, RenderTarget))
                            {
                                // Mirror of the entry triangle: the tip sits on the exit point and
                                // the base lies TriangleSize pixels to the right.
                                float triangleSize = (float)TriangleSize;
                                var geometry = new SharpDX.Direct2D1.PathGeometry(Globals.D2DFactory);
                                using (var sink = geometry.Open())
                                {
                                    sink.BeginFigure(new Vector2(exitX + triangleSize, exitY - triangleSize / 2), FigureBegin.Filled);
                                    sink.AddLine(new Vector2(exitX, exitY));
                                    sink.AddLine(new Vector2(exitX + triangleSize, exitY + triangleSize / 2));
                                    sink.EndFigure(FigureEnd.Closed);
                                    sink.Close();
                                }
                                RenderTarget.FillGeometry(geometry, exitBrush);
                                geometry.Dispose();
                            }

                            // Render trade label if ticks mode is enabled
                            if (tradeDisplayState == 2)
                            {
                                // Profit in ticks, with the sign flipped for shorts. Example: a
                                // long from 100.00 exiting at 100.75 with tick size 0.25 gives +3
                                // ticks.
                                float triangleSize = (float)TriangleSize;
                                double tickSize = Instrument.MasterInstrument.TickSize;
                                double priceDiff = exit.Price - trade.EntryPrice;
                                if (!trade.IsLong) priceDiff = -priceDiff;
                                double ticks = priceDiff / tickSize;
                                // The first format section also serves zero, so 3 prints "+3
                                // ticks", −1.5 prints "-1.5 ticks" and 0 prints "+0 ticks".
                                string labelText = $"{ticks:+0.##;-0.##} ticks";

                                using (var labelTextFormat = new SharpDX.DirectWrite.TextFormat(Globals.DirectWriteFactory, "Arial", (float)TradeLabelFontSize))
                                using (var labelTextBrush = ConvertToDxBrush(TradeLabelTextColor, RenderTarget))
                                using (var labelBgBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, ((System.Windows.Media.SolidColorBrush)labelBg).Color.ToDxColor(TradeLabelBackgroundOpacity)))
                                {
                                    // The cast to SolidColorBrush just above holds because
                                    // BrushFromString only ever returns solid brushes. The layout
                                    // width limit of 1000 keeps short labels on one line.
                                    var textLayout = new SharpDX.DirectWrite.TextLayout(Globals.DirectWriteFactory, labelText, labelTextFormat, 1000f, 100f);
                                    float labelY = exitY - textLayout.Metrics.Height / 2;
                                    // Centres the label on the exit's Y, then keeps it fully
                                    // inside the panel vertically.
                                    labelY = Math.Max(panelTop, Math.Min(labelY, panelBottom - textLayout.Metrics.Height));
                                    // The background extends 1 pixel past the text on each side;
                                    // the label starts 5 pixels right of the exit triangle's base.
                                    RenderTarget.FillRectangle(new RectangleF(exitX + triangleSize + 5 - 1, labelY - 1, textLayout.Metrics.Width + 2, textLayout.Metrics.Height + 2), labelBgBrush);
                                    RenderTarget.DrawTextLayout(new Vector2(exitX + triangleSize + 5, labelY), textLayout, labelTextBrush);
                                    textLayout.Dispose();
                                }
                            }
                        }
                    }
                }

                // Render active entries
                foreach (var trade in activeEntries.Values.Where(e => !e.IsClosed))
                {
                    // Open lots use the same visibility rule and clamping as closed ones but get
                    // only an entry triangle, since they have no exit yet.
                    int entryBarIndex = Bars.GetBar(trade.EntryTime);
                    if (entryBarIndex < 0 || entryBarIndex > ChartBars.ToIndex) continue;

                    float entryX = chartControl.GetXByBarIndex(ChartBars, Math.Max(ChartBars.FromIndex, Math.Min(ChartBars.ToIndex, entryBarIndex)));
                    float entryY = chartScale.GetYByValue(trade.EntryPrice);
                    entryY = Math.Max(panelTop, Math.Min(panelBottom, entryY));

                    using (var entryBrush = ConvertToDxBrush(EntryTriangleColor, RenderTarget))
                    {
                        float triangleSize = (float)TriangleSize;
                        var geometry = new SharpDX.Direct2D1.PathGeometry(Globals.D2DFactory);
                        using (var sink = geometry.Open())
                        {
                            sink.BeginFigure(new Vector2(entryX - triangleSize, entryY - triangleSize / 2), FigureBegin.Filled);
                            sink.AddLine(new Vector2(entryX, entryY));
                            sink.AddLine(new Vector2(entryX - triangleSize, entryY + triangleSize / 2));
                            sink.EndFigure(FigureEnd.Closed);
                            sink.Close();
                        }
                        RenderTarget.FillGeometry(geometry, entryBrush);
                        geometry.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Returns early when a panel already exists, so repeated calls do not add a second set of
        /// buttons. Colours, margins and layout are read once here, so later setting changes need a
        /// rebuild. The panel is attached to the chart's parent Grid in a queued dispatcher call.
        /// </summary>
        private void CreateOrderButtons()
        {
            if (ChartControl == null || buttonPanel != null) return;

            buttonPanel = new StackPanel
            {
                Background = PanelButtonColor,
                Margin = new System.Windows.Thickness(10, 0, ButtonPanelOffsetFromRight, ButtonPanelOffsetFromBottom),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = ButtonPanelVerticalPosition switch
                {
                    "Top" => System.Windows.VerticalAlignment.Top,
                    "Middle" => System.Windows.VerticalAlignment.Center,
                    "Bottom" => System.Windows.VerticalAlignment.Bottom,
                    _ => System.Windows.VerticalAlignment.Center
                },
                Orientation = IsVerticalLayout ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal
            };

            buyButton = new Button
            {
                Content = "Buy",
                Background = BuyButtonColor,
                Foreground = System.Windows.Media.Brushes.White,
                Width = 40,
                Height = 30,
                Margin = new System.Windows.Thickness(5)
            };
            buyButton.Click += BuyButton_Click;

            sellButton = new Button
            {
                Content = "Sell",
                Background = SellButtonColor,
                Foreground = System.Windows.Media.Brushes.White,
                Width = 40,
                Height = 30,
                Margin = new System.Windows.Thickness(5)
            };
            sellButton.Click += SellButton_Click;

            closeButton = new Button
            {
                Content = "Close",
                Background = CloseButtonColor,
                Foreground = System.Windows.Media.Brushes.White,
                Width = 40,
                Height = 30,
                Margin = new System.Windows.Thickness(5)
            };
            closeButton.Click += CloseButton_Click;

            buttonPanel.Children.Add(buyButton);
            buttonPanel.Children.Add(sellButton);
            buttonPanel.Children.Add(closeButton);

            if (ShowTradesButton)
            {
                showTradesButton = new Button
                {
                    Background = ShowTradesButtonColor,
                    Width = 40,
                    Height = 30,
                    Margin = new System.Windows.Thickness(5),
                    Content = CreateIcon(tradeDisplayState)
                };
                showTradesButton.Click += ShowTradesButton_Click;
                buttonPanel.Children.Add(showTradesButton);
            }

            // Entering the panel while a placement is armed disarms it and clears the preview.
            // Because Buy and Sell are clicked inside the panel, this fires only after the mouse
            // leaves the panel and comes back.
            buttonPanel.MouseEnter += (s, e) =>
            {
                // Only clear preview if order placement is active
                if (isPlacingOrder)
                {
                    isPlacingOrder = false;
                    orderPreviewPrice = double.NaN;
                    ChartControl?.InvalidateVisual();
                }
            };

            Dispatcher.InvokeAsync(() =>
            {
                // The panel is shown only when the chart's parent is a Grid; it goes in row 0,
                // column 2 of that grid.
                if (ChartControl?.Parent is System.Windows.Controls.Grid chartGrid)
                {
                    System.Windows.Controls.Grid.SetRow(buttonPanel, 0);
                    System.Windows.Controls.Grid.SetColumn(buttonPanel, 2);
                    chartGrid.Children.Add(buttonPanel);
                }
            });
        }

        private void ShowTradesButton_Click(object sender, RoutedEventArgs e)
        {
            // Cycles 0→1→2→0 and swaps the icon to match, then redraws so RenderTrades uses the
            // new state.
            tradeDisplayState = (tradeDisplayState + 1) % 3;
            showTradesButton.Content = CreateIcon(tradeDisplayState);
            ChartControl?.InvalidateVisual();
        }

        /// <summary>
        /// Removal runs in a queued dispatcher call that also nulls buttonPanel, after which
        /// CreateOrderButtons would build a fresh panel. Nothing happens unless the chart's parent
        /// is a Panel.
        /// </summary>
        private void RemoveOrderButtons()
        {
            if (buttonPanel != null)
            {
                var parentPanel = ChartControl?.Parent as System.Windows.Controls.Panel;
                if (parentPanel != null)
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        parentPanel.Children.Remove(buttonPanel);
                        buttonPanel = null;
                        showTradesButton = null;
                    });
                }
            }
        }

        /// <summary>
        /// Arms placement on the buy side. The click is ignored while a placement is armed, so
        /// clicking Sell after Buy does not switch sides.
        /// </summary>
        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            if (!isPlacingOrder)
            {
                pendingOrderAction = OrderAction.Buy;
                isPlacingOrder = true;
            }
        }

        private void SellButton_Click(object sender, RoutedEventArgs e)
        {
            if (!isPlacingOrder)
            {
                pendingOrderAction = OrderAction.Sell;
                isPlacingOrder = true;
            }
        }

        /// <summary>
        /// Unlike Buy and Sell, Close acts at once without arming a placement.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseAllPositionsAndOrders();
        }

        /// <summary>
        /// Cancels orders on this chart's instrument and on each instrument it flattens, and
        /// flattens every non-flat position on the account, including other instruments.
        /// </summary>
        private void CloseAllPositionsAndOrders()
        {
            if (tradingAccount == null)
                return;

            // Orders on this chart's instrument are cancelled even when the account holds no
            // position.
            tradingAccount.CancelAllOrders(Instrument);
            foreach (var position in tradingAccount.Positions.Where(p => p.MarketPosition != MarketPosition.Flat))
            {
                tradingAccount.CancelAllOrders(position.Instrument);
                if (position.MarketPosition == MarketPosition.Long)
                {
                    SubmitMarketOrder(OrderAction.Sell, position.Quantity, position.Instrument);
                }
                else if (position.MarketPosition == MarketPosition.Short)
                {
                    SubmitMarketOrder(OrderAction.Buy, position.Quantity, position.Instrument);
                }
            }
            if (ChartControl != null)
            {
                ChartControl.InvalidateVisual();
            }
        }

        /// <summary>
        /// Builds a 20×20 white vector icon for the given display state; Stretch.Uniform scales
        /// each path into that box. States outside 0–2 reuse state 1's geometry.
        /// </summary>
        private UIElement CreateIcon(int state)
        {
            var icon = new System.Windows.Shapes.Path
            {
                Fill = System.Windows.Media.Brushes.White,
                Width = 20,
                Height = 20,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            switch (state)
            {
                case 0:
                    icon.Data = System.Windows.Media.Geometry.Parse("M18.606,5.631c0.122,-0.215 0.395,-0.29 0.609,-0.168c0.215,0.122 0.289,0.395 0.168,0.609c-0.378,0.664-0.823,1.285-1.328,1.852l1.366,1.347c0.175,0.173 0.178,0.456 0.005,0.632c-0.173,0.176-0.456,0.178-0.631,0.005l-1.36,-1.341c-0.608,0.58-1.284,1.088-2.015,1.514c-0.243,0.143-0.493,0.274-0.748,0.397l0.839,1.888c0.1,0.226-0.002,0.488-0.228,0.588c-0.225,0.1-0.488,-0.002-0.588,-0.228l-0.842,-1.895c-1.064,0.409-2.21,0.652-3.405,0.701l0,1.876c0,0.248-0.2,0.448-0.448,0.448c-0.248,0-0.448,-0.2-0.448,-0.448l0,-1.876c-1.195,-0.049-2.341,-0.293-3.405,-0.701l-0.842,1.895c-0.1,0.226-0.363,0.327-0.588,0.228c-0.226,-0.1-0.327,-0.362-0.228,-0.588l0.839,-1.888c-0.255,-0.123-0.505,-0.256-0.748,-0.397c-0.731,-0.426-1.406,-0.934-2.015,-1.514l-1.36,1.341c-0.175,0.173-0.458,0.171-0.631,-0.005c-0.173,-0.176-0.17,-0.459 0.005,-0.632l1.366,-1.347c-0.505,-0.567-0.95,-1.187-1.328,-1.852c-0.121,-0.215-0.046,-0.488 0.168,-0.609c0.215,-0.122 0.488,-0.046 0.609,0.168c1.346,2.152 4.991,3.345 8.605,3.455c3.613,-0.109 7.259,-1.303 8.604,-3.455l0.003,0");
                    break;
                case 1:
                    icon.Data = System.Windows.Media.Geometry.Parse("M12,4.5C7,4.5,2.73,7.61,1,12c1.73,4.39,6,7.5,11,7.5s9.27-3.11,11-7.5c-1.73-4.39-6-7.5-11-7.5zM12,17c-2.76,0-5-2.24-5-5s2.24-5,5-5s5,2.24,5,5S14.76,17,12,17zM12,9c-1.66,0-3,1.34-3,3s1.34,3,3,3s3-1.34,3-3S13.66,9,12,9z");
                    break;
                case 2:
                    icon.Data = System.Windows.Media.Geometry.Parse("M19.338,11.096l-2.068,-1.804c-0.142,-0.122-0.304,-0.183-0.487,-0.203l-2.898,-0.142c-0.203,-0.628-0.467,-1.277-0.771,-1.865l2.919,0c0.223,0,0.446,-0.101,0.588,-0.264c0.142,-0.162,0.223,-0.405,0.203,-0.628l-0.385,-3.365c-0.061,-0.446-0.446,-0.75-0.892,-0.71c-0.446,0.061-0.75,0.446-0.71,0.892l0.284,2.473H4.761l0.284,-2.473c0.061,-0.446-0.263,-0.831-0.709,-0.892c-0.446,-0.06-0.831,0.264-0.892,0.71l-0.385,3.365c-0.021,0.223,0.04,0.446,0.202,0.628c0.163,0.183,0.365,0.264,0.588,0.264l2.919,0c-0.304,0.588-0.547,1.216-0.77,1.865l-2.899,0.142c-0.182,0-0.344,0.081-0.486,0.203l-1.987,1.804c-0.324,0.284-0.365,0.79-0.081,1.135c0.162,0.182,0.385,0.284,0.608,0.284c0.183,0,0.365,-0.061,0.527,-0.203l1.865,-1.622l2.109,-0.101c-0.163,0.791-0.244,1.5-0.244,2.007c0,0.182,0.021,0.365,0.041,0.547l-1.967,0.649c-0.344,0.101-0.567,0.426-0.547,0.79l0.081,3.062c0.021,0.425,0.365,0.77,0.791,0.77h0.02c0.446,-0.02,0.791,-0.385,0.77,-0.811l-0.06,-2.473l1.5,-0.487c0.811,1.176,2.27,1.946,3.933,1.946c1.682,0,3.142,-0.79,3.932,-1.946l1.5,0.487l-0.06,2.473c-0.021,0.446,0.344,0.811,0.77,0.811h0.02c0.426,0,0.791,-0.345,0.791,-0.77l0.081,-3.062c0,-0.344-0.223,-0.669-0.547,-0.79l-1.967,-0.649c0.02,-0.182,0.041,-0.365,0.041,-0.547c0,-0.507-0.081,-1.216-0.244,-2.007l2.109,0.101l1.865,1.622c0.142,0.122,0.344,0.203,0.527,0.203c0.223,0,0.446,-0.102,0.608,-0.284c0.304,-0.345,0.263,-0.851-0.081,-1.135M7.58,4.568h4.845c0.081,-0.709-0.142,-1.378-0.568,-1.865l0.446,-1.176c0.163,-0.405-0.04,-0.871-0.466,-1.033c-0.405,-0.163-0.872,0.04-1.034,0.466l-0.365,0.932c-0.162,-0.04-0.304,-0.04-0.466,-0.04c-0.162,0-0.324,0.02-0.466,0.04l-0.365,-0.932c-0.162,-0.426-0.608,-0.629-1.034,-0.466c-0.406,0.162-0.608,0.608-0.466,1.033l0.446,1.176c-0.385,0.487-0.608,1.156-0.507,1.865");
                    break;
                default:
                    icon.Data = System.Windows.Media.Geometry.Parse("M12,4.5C7,4.5,2.73,7.61,1,12c1.73,4.39,6,7.5,11,7.5s9.27-3.11,11-7.5c-1.73-4.39-6-7.5-11-7.5zM12,17c-2.76,0-5-2.24-5-5s2.24-5,5-5s5,2.24,5,5S14.76,17,12,17zM12,9c-1.66,0-3,1.34-3,3s1.34,3,3,3s3-1.34,3-3S13.66,9,12,9z");
                    break;
            }
            return icon;
        }

        /// <summary>
        /// Submits one Day market order on the account for the given instrument, with both prices 0
        /// because a market order uses neither. The call is skipped with no account or a quantity
        /// of zero or less. The name joins the action, "MarketClose_" and a 32-digit GUID, so each
        /// order name is unique.
        /// </summary>
        private void SubmitMarketOrder(OrderAction action, int quantity, Instrument instrument)
        {
            if (tradingAccount == null || quantity <= 0)
                return;

            string orderName = $"{action}MarketClose_{Guid.NewGuid().ToString("N")}";
            var order = tradingAccount.CreateOrder(
                instrument,
                action,
                OrderType.Market,
                TimeInForce.Day,
                quantity,
                0,
                0,
                orderName,
                null,
                null);
            tradingAccount.Submit(new[] { order });
        }

        /// <summary>
        /// While a placement is armed, converts the mouse Y from WPF units to device pixels, reads
        /// the price at that Y and rounds it to the tick size. Example: with tick 0.25, a reading
        /// of 100.13 rounds to 100.25.
        /// </summary>
        private void Chart_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!isPlacingOrder || ChartControl == null || ChartControl.ChartPanels.Count == 0)
                return;

            // The price always comes from the first panel's first scale, whichever panel the mouse
            // is over.
            var chartScale = ChartControl.ChartPanels[0].Scales.First();
            if (chartScale == null)
                return;

            double price = Instrument.MasterInstrument.RoundToTickSize(
                chartScale.GetValueByY((float)e.GetPosition(ChartControl).Y.ConvertToVerticalPixels(ChartControl.PresentationSource))
            );

            if (!double.IsNaN(price))
            {
                orderPreviewPrice = price;
                ChartControl.InvalidateVisual();
            }
        }

        /// <summary>
        /// Disarms before anything else, so each arming allows one order and a failed scale lookup
        /// still ends the placement.
        /// </summary>
        private void Chart_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!isPlacingOrder || ChartControl == null || ChartControl.ChartPanels.Count == 0)
                return;

            isPlacingOrder = false;

            var chartScale = ChartControl.ChartPanels[0].Scales.First();
            if (chartScale == null)
                return;

            double price = Instrument.MasterInstrument.RoundToTickSize(
                chartScale.GetValueByY((float)e.GetPosition(ChartControl).Y.ConvertToVerticalPixels(ChartControl.PresentationSource))
            );

            if (!double.IsNaN(price))
            {
                // The price is already tick-rounded here; SubmitOrderWithATM decides the order
                // type from it.
                SubmitOrderWithATM(price);
            }

            // Clears the preview whether or not an order went out, then redraws so the line
            // disappears.
            orderPreviewPrice = double.NaN;
            ChartControl.InvalidateVisual();
        }

        /// <summary>
        /// Needs an account, an instrument, a price, a template name and State.Realtime; when any
        /// of these is missing it returns without a message. The order type is chosen by where the
        /// clicked price sits against the current market.
        /// </summary>
        private void SubmitOrderWithATM(double price)
        {
            if (tradingAccount == null || Instrument == null || double.IsNaN(price) || string.IsNullOrEmpty(SelectedAtmStrategy))
                return;

            if (State != State.Realtime)
            {
                return;
            }

            // Buys compare against the ask and sells against the bid.
            double marketPrice = pendingOrderAction == OrderAction.Buy ? GetCurrentAsk() : GetCurrentBid();
            OrderType orderType;
            double atmStopPrice = 0.0;
            double atmLimitPrice = 0.0;

            if (pendingOrderAction == OrderAction.Buy)
            {
                // A buy above the ask becomes a stop-market order, and at or below it a limit
                // order. Example with ask 100.50: a click at 101.00 gives a stop at 101.00, while
                // clicks at 100.00 or 100.50 give limits at those prices.
                if (price > marketPrice)
                {
                    orderType = OrderType.StopMarket;
                    atmStopPrice = price;
                    atmLimitPrice = price;
                }
                else
                {
                    orderType = OrderType.Limit;
                    atmLimitPrice = price;
                    atmStopPrice = 0.0;
                }
            }
            else
            {
                // A sell below the bid becomes a stop-market order, and at or above it a limit
                // order. Example with bid 100.25: 100.00 gives a stop and 100.50 gives a limit.
                if (price < marketPrice)
                {
                    orderType = OrderType.StopMarket;
                    atmStopPrice = price;
                    atmLimitPrice = price;
                }
                else
                {
                    orderType = OrderType.Limit;
                    atmLimitPrice = price;
                    atmStopPrice = 0.0;
                }
            }

            // Fresh ids on every call, so each click creates a separate ATM strategy instance.
            atmStrategyId = GetAtmStrategyUniqueId();
            atmOrderId = GetAtmStrategyUniqueId();

            AtmStrategyCreate(
                pendingOrderAction,
                orderType,
                atmLimitPrice,
                atmStopPrice,
                TimeInForce.Day,
                atmStrategyId,
                SelectedAtmStrategy,
                atmOrderId,
                (errorCode, errorMessage) =>
                {
                    // The callback only reports failures; success leaves no trace here, and the
                    // fills arrive through OnExecutionUpdate.
                    if (errorCode != ErrorCode.NoError)
                    {
                        Print($"❌ ATM Error: {errorMessage}");
                    }
                });
        }

        /// <summary>
        /// Scales each 0–255 channel to 0–1, so an alpha of 128 becomes about 0.502. Non-solid
        /// brushes become black. Each call returns a new Direct2D brush that the caller must
        /// dispose; most callers use a using block, and the banner brush is kept until
        /// State.Terminated.
        /// </summary>
        private SharpDX.Direct2D1.Brush ConvertToDxBrush(Brush brush, RenderTarget target)
        {
            if (brush is System.Windows.Media.SolidColorBrush solidBrush)
            {
                SharpDX.Color4 color = new SharpDX.Color4(
                    solidBrush.Color.R / 255f,
                    solidBrush.Color.G / 255f,
                    solidBrush.Color.B / 255f,
                    solidBrush.Color.A / 255f
                );

                return new SharpDX.Direct2D1.SolidColorBrush(target, color);
            }

            return new SharpDX.Direct2D1.SolidColorBrush(target, SharpDX.Color.Black);
        }

        /// <summary>
        /// ToLower makes the match case-insensitive, so "DASH" and "dash" give the same style.
        /// </summary>
        private SharpDX.Direct2D1.DashStyle StringToDashStyle(string style)
        {
            switch (style.ToLower())
            {
                case "dash": return SharpDX.Direct2D1.DashStyle.Dash;
                case "dot": return SharpDX.Direct2D1.DashStyle.Dot;
                case "dashdot": return SharpDX.Direct2D1.DashStyle.DashDot;
                case "dashdotdot": return SharpDX.Direct2D1.DashStyle.DashDotDot;
                default: return SharpDX.Direct2D1.DashStyle.Solid;
            }
        }
    }
}
