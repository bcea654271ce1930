/*
 * A Windows Forms test bench for the PayExplorerConnect SDK: the Operations tab starts
 * asynchronous financial, device and system exchanges, and the Discovery & Settings tab drives the
 * RetailerSettingManager calls. A button handler logs its parameters with TryBeginOperation,
 * starts the exchange and passes the returned Exchange ID to RecordExchangeStarted, which records
 * it in DemoState and opens an activity row. Result, intermediate and error callbacks are
 * marshalled by RunOnUiThread. Each is matched to its row by Exchange ID, or else to the newest
 * active row of the same operation, and RenderActivity then rebuilds the grid. DemoState, the
 * activity lists and the log buffers are shared by these paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PayExplorerConnect;

namespace SaleSystemDemo {
    /// <summary>
    /// Reusable WinForms playground for testing every SDK feature quickly.
    /// Settings and Operations are separated so the default transaction window remains stretchable and readable.
    /// </summary>
    public class MainForm : Form {
        private TabControl _mainTabs;
        private TabPage _operationsPage;
        private TabPage _settingsPage;
        /// <summary>
        /// SetCurrentDestination writes this label without a null check, so BuildHeader must have
        /// created it before any destination is applied.
        /// </summary>
        private Label _destinationLabel;
        private Label _runningStatusLabel;
        private Label _lastExchangeLabel;
        private Label _eventRegistrationLabel;
        private Label _latestEventLabel;
        private Label _activityCountLabel;
        private DataGridView _activityGrid;
        /// <summary>
        /// Null until BuildActivityPanel runs; AppendActivityFlow still buffers text into
        /// _activityFlowLog while it is null, so nothing written earlier is lost from the buffer.
        /// </summary>
        private RichTextBox _activityFlowText;
        private GroupBox _globalOperationsGroup;
        private GroupBox _changingInformationGroup;
        private GroupBox _paymentAuthorizationGroup;
        private GroupBox _inquiryMaintenanceGroup;
        private GroupBox _deviceServicesGroup;
        private Panel _activityPanel;
        /// <summary>
        /// Enabled and disabled only by UpdateOperationButtons, from the latest business exchange
        /// in DemoState.
        /// </summary>
        private Button _messageStatusButton;
        private Button _abortButton;
        private Button _clearActivityButton;
        private Button _copyDetailButton;
        /// <summary>
        /// The single DemoState shared by every operation path. It holds the exchange records and
        /// their counts, the current destination text, the latest business exchange and the latest
        /// successful financial and PreAuth references. Callback paths reach it only inside
        /// RunOnUiThread, and the Start methods run from button clicks, so the form reads and
        /// writes it from the UI thread.
        /// </summary>
        private readonly DemoState _state = new DemoState();
        /// <summary>
        /// Formatted parameter text per operation name. It is held between TryBeginOperation and
        /// either RecordExchangeStarted or HandleOperationError, both of which remove it. The key
        /// is the operation name alone, so starting the same operation twice before the first start
        /// is recorded overwrites the earlier text.
        /// </summary>
        private readonly Dictionary<string, string> _pendingOperationDetails = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an Abort exchange's own ID to the ID of the exchange it targets. StartAbort adds a
        /// pair only after the abort start was recorded, and HandleAbortResult and HandleAbortError
        /// remove it. Keys compare ignoring case, like _transactionEntries.
        /// </summary>
        private readonly Dictionary<string, string> _abortTargetsByExchangeId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every grid entry, transaction or event, in the order it was created. RenderActivity
        /// shows them newest first by Sequence, and ClearActivity prunes them.
        /// </summary>
        private readonly List<ActivityEntry> _activityEntries = new List<ActivityEntry>();
        /// <summary>
        /// Index from Exchange ID to its transaction entry, so later intermediate, result and abort
        /// text lands on the same row. Entries without an ID are never indexed. ClearActivity
        /// rebuilds it from the rows it keeps.
        /// </summary>
        private readonly Dictionary<string, ActivityEntry> _transactionEntries = new Dictionary<string, ActivityEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full diagnostic text gathered by AppendResultCore, including correlation notes that
        /// never reach the activity flow; ClearActivity empties it.
        /// </summary>
        private readonly StringBuilder _diagnosticLog = new StringBuilder();
        /// <summary>
        /// Copy of every block written to the Activity Flow box, filled even before that box
        /// exists.
        /// </summary>
        private readonly StringBuilder _activityFlowLog = new StringBuilder();
        /// <summary>
        /// Pre-incremented when an entry is created, so the first entry gets 1 and each later one a
        /// larger number; RenderActivity sorts and reselects rows by this value.
        /// </summary>
        private long _nextActivitySequence;
        /// <summary>
        /// Sequence of the entry the next RenderActivity should select; -1 means keep the user's
        /// selection. Each new entry sets it and RenderActivity resets it at once, so a new row is
        /// selected once and later renders leave the user's choice alone.
        /// </summary>
        private long _preferredActivitySelectionSequence = -1;
        /// <summary>
        /// Target Exchange ID of the most recent StartAbort. HandleAbortResult falls back to it
        /// when no map entry matches, and both abort callbacks reset it to null.
        /// </summary>
        private string _latestAbortTargetId;
        /// <summary>
        /// Set first thing in FormClosing. From then on RunOnUiThread drops every action, including
        /// actions that were queued before the flag was set.
        /// </summary>
        private bool _closing;
        private GroupBox _commonSettingsGroup;
        private TabControl _settingsTabs;
        private CheckBox _usbConnectionCheck;
        private CheckBox _lanConnectionCheck;
        private CheckBox _uartConnectionCheck;
        private ComboBox _rememberStrategyCombo;
        private Label _enabledMethodsLabel;
        private Label _settingsDestinationLabel;
        private Label _settingsStatusLabel;
        private Label _discoveryStatusLabel;
        private Label _discoveryMessageLabel;
        private Label _selectedTerminalLabel;
        private Label _filteredServiceLabel;
        private DataGridView _terminalGrid;
        private DataGridView _serviceGrid;
        private DataGridView _accessDiscoveredGrid;
        private DataGridView _accessGrid;
        private TextBox _terminalSnText;
        private TextBox _serviceIdText;
        private TextBox _serviceSnText;
        private TextBox _lanIpText;
        private TextBox _lanPortText;
        private TextBox _usbComText;
        private TextBox _uartComText;
        private TextBox _accessSnText;
        private readonly List<DiscoveredTerminalInfo> _discoveredTerminals = new List<DiscoveredTerminalInfo>();
        private readonly List<TerminalServiceInfo> _terminalServices = new List<TerminalServiceInfo>();
        /// <summary>
        /// Methods last accepted by EnableConnectMethod. It starts empty even though two boxes
        /// start checked, so any route-specific destination warns until Apply methods succeeds.
        /// </summary>
        private readonly HashSet<ConnectionMethod> _enabledConnectionMethods = new HashSet<ConnectionMethod>();
        /// <summary>
        /// SN of the terminal chosen in the discovery grid. It is kept so a new discovery snapshot
        /// can reselect the same terminal and so the service grid can be filtered to it.
        /// </summary>
        private string _selectedTerminalSn;
        /// <summary>
        /// True only while HandleDiscoveredTerminals rebuilds the terminal grid, so the
        /// SelectionChanged events raised by clearing and adding rows neither change the selection
        /// nor request services.
        /// </summary>
        private bool _suppressTerminalSelectionChanged;
        /// <summary>
        /// True after StartDiscoverServices accepted and no accepted stop followed; closing the
        /// form stops discovery only when it is set.
        /// </summary>
        private bool _discoveryStarted;

        /// <summary>
        /// Order matters: BuildShell creates the tabs and labels that ShowPage and
        /// RegisterEventNotifications write to. Both guard against null, so calling them earlier
        /// would silently skip the page switch and the registration status text.
        /// </summary>
        public MainForm() {
            InitializeWindow();
            BuildShell();
            ShowPage("Operations");
            RegisterEventNotifications();
        }

        private void InitializeWindow() {
            Text = "SaleSystemDemo - C#";
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Font;
            MinimumSize = new Size(1180, 780);
            Size = new Size(1360, 900);
            FormClosing += OnMainFormClosing;
        }

        /// <summary>
        /// _closing is set before anything else, so callbacks already queued with BeginInvoke are
        /// dropped when they come to run. Discovery is stopped only if this form started it, and
        /// any exception is swallowed so it cannot block the close.
        /// </summary>
        private void OnMainFormClosing(object sender, FormClosingEventArgs e) {
            _closing = true;
            if (_discoveryStarted) {
                try { RetailerSettingManager.StopDiscoverServices(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Turns any value into display text with the invariant culture, so a decimal amount prints
        /// with a dot in every locale. Null becomes an empty string, an enum prints its name and
        /// true prints as True.
        /// </summary>
        private static KeyValuePair<string, string> Parameter(string name, object value) {
            return new KeyValuePair<string, string>(name, value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Joins the parameters as 'Key: Value' pairs separated by ' | '; for example Amount 10 and
        /// Count 3 give 'Amount: 10 | Count: 3'. The text is stored under the operation name for
        /// RecordExchangeStarted, and the begin record goes to the diagnostic log with the current
        /// destination. Every path shown returns true.
        /// </summary>
        private bool TryBeginOperation(string operation, params KeyValuePair<string, string>[] parameters) {
            var details = new StringBuilder();
            foreach (KeyValuePair<string, string> parameter in parameters) {
                if (details.Length > 0) { details.Append(" | "); }
                details.Append(parameter.Key).Append(": ").Append(parameter.Value);
            }
            _pendingOperationDetails[operation] = details.ToString();
            AppendResult(DemoLogFormatter.BeginRecord(operation, _state.CurrentDestination, parameters));
            return true;
        }

        /// <summary>
        /// Called right after StartAsyncExchange returns. The pending parameter text is consumed
        /// whether or not the start succeeded, so it cannot leak into a later start of the same
        /// operation. An empty or blank ID counts as an untracked failure and returns false;
        /// StartAbort relies on that result before adding its target mapping.
        /// </summary>
        private bool RecordExchangeStarted(string operation, string exchangeId, bool isBusiness = true) {
            string details;
            if (!_pendingOperationDetails.TryGetValue(operation, out details)) { details = string.Empty; }
            _pendingOperationDetails.Remove(operation);

            if (string.IsNullOrWhiteSpace(exchangeId)) {
                _state.RecordUntrackedFailure();
                AppendResult(DemoLogFormatter.Error(-1, "StartAsyncExchange returned an empty exchange identifier."));
                UpdateOperationButtons();
                return false;
            }

            // With no logged parameters the row still shows where the request was sent.
            string activityDetail = string.IsNullOrWhiteSpace(details) ? "Destination: " + _state.CurrentDestination : details;
            // The isBusiness flag goes to DemoState; Message Status and Abort pass false, which
            // matches what IsBusinessOperation gives for them.
            ExchangeActivity activity = _state.RecordStarted(operation, exchangeId, activityDetail, isBusiness);
            EnsureTransactionEntry(activity);
            AppendTransactionDetail(exchangeId, "Started:\r\n  Exchange ID: " + exchangeId);
            AppendResult("Started:\r\n  Exchange ID: " + exchangeId + "\r\n");
            UpdateOperationButtons();
            return true;
        }

        /// <summary>
        /// Final step for non-financial results, run on the UI thread. Success needs a non-null
        /// result whose Response is SUCCEED. The success action runs before FinishActivity, so work
        /// such as RecordAcceptedAbortTarget happens before the Abort row itself is closed. The
        /// additional text goes to the diagnostic log and, appended after the formatted result, to
        /// the transaction's detail.
        /// </summary>
        private void CompleteOperation(string operation, BaseRetailerResult result, Action successfulResultAction = null, string additionalResult = null) {
            RunOnUiThread(delegate {
                string exchangeId = result == null ? string.Empty : result.ExchangeIdentification;
                // Keep the diagnostic log complete while the GUI activity flow remains readable.
                string diagnosticResult = ResultHeading("Result", exchangeId) + DemoLogFormatter.FormatRetailerResult(result);
                AppendResultCore(diagnosticResult);
                if (!string.IsNullOrWhiteSpace(additionalResult)) {
                    AppendResultCore(additionalResult);
                    diagnosticResult += additionalResult;
                }
                bool success = result != null && result.Response == ResponseCode.SUCCEED;
                if (success && successfulResultAction != null) { successfulResultAction(); }
                // A null result is recorded as Failed with 'No result object' as its detail.
                ExchangeActivity activity = FinishActivity(operation, exchangeId, success, result == null ? "No result object" : "Response: " + result.Response.ToString());
                if (activity != null) { AppendTransactionDetail(activity.ExchangeId, diagnosticResult); }
            });
        }

        /// <summary>
        /// Same sequence as CompleteOperation for financial results, using the financial formatter
        /// and no extra text; Payment and PreAuth pass RememberFinancialReference as the success
        /// action.
        /// </summary>
        private void CompleteFinancialOperation(string operation, BaseFinancialResult result, Action successfulResultAction = null) {
            RunOnUiThread(delegate {
                string exchangeId = result == null ? string.Empty : result.ExchangeIdentification;
                string diagnosticResult = ResultHeading("Result", exchangeId) + DemoLogFormatter.FormatFinancialResult(result);
                AppendResultCore(diagnosticResult);
                bool success = result != null && result.Response == ResponseCode.SUCCEED;
                if (success && successfulResultAction != null) { successfulResultAction(); }
                ExchangeActivity activity = FinishActivity(operation, exchangeId, success, result == null ? "No result object" : "Response: " + result.Response.ToString());
                if (activity != null) { AppendTransactionDetail(activity.ExchangeId, diagnosticResult); }
            });
        }

        /// <summary>
        /// Handles a callback that is not the last one for its exchange; in the shown code only the
        /// Payment handler sends them here. An Exchange ID that DemoState does not know yet gets a
        /// row first, so the intermediate text is not lost. A false return from MarkIntermediate
        /// only adds a correlation note; the row is still refreshed.
        /// </summary>
        private void RecordIntermediateOperation(string operation, BaseRetailerResult result, string formattedResult) {
            RunOnUiThread(delegate {
                string exchangeId = result == null ? string.Empty : result.ExchangeIdentification;
                AppendResultCore(ResultHeading("Intermediate result", exchangeId) + formattedResult);
                ExchangeActivity activity = _state.FindById(exchangeId);
                if (!string.IsNullOrWhiteSpace(exchangeId) && activity == null) {
                    activity = _state.RecordStarted(operation, exchangeId, "Intermediate callback arrived before start was recorded", IsBusinessOperation(operation));
                }
                if (!_state.MarkIntermediate(exchangeId, "Intermediate callback received")) {
                    AppendResultCore("Correlation note: no active row matched this intermediate callback.\r\n");
                }
                if (activity != null) {
                    EnsureTransactionEntry(activity);
                    AppendTransactionDetail(activity.ExchangeId, ResultHeading("Intermediate result", exchangeId) + formattedResult);
                }
                UpdateOperationButtons();
            });
        }

        /// <summary>
        /// Closes the row for a final result and returns it, or null. With an Exchange ID, an
        /// unknown ID gets a new row that is marked at once, and a known row that MarkFinished
        /// declines keeps its state with a note. Without an ID the newest active row of the same
        /// operation is chosen; with Payment rows A then B both active, B is marked. When nothing
        /// matches, the failure is counted as untracked.
        /// </summary>
        private ExchangeActivity FinishActivity(string operation, string exchangeId, bool success, string detail) {
            string state = success ? "Completed" : "Failed";
            if (!string.IsNullOrWhiteSpace(exchangeId)) {
                ExchangeActivity known = _state.FindById(exchangeId);
                if (known == null) {
                    _state.RecordStarted(operation, exchangeId, "Result callback arrived before start was recorded", IsBusinessOperation(operation));
                    _state.MarkFinished(exchangeId, state, detail);
                    AppendResultCore("Correlation note: the activity row was created from the result callback Exchange ID.\r\n");
                    known = _state.FindById(exchangeId);
                } else if (!_state.MarkFinished(exchangeId, state, detail)) {
                    AppendResultCore("Correlation note: this Exchange ID was already in state " + known.State + "; no other active row was changed.\r\n");
                }
                if (known != null) { EnsureTransactionEntry(known); }
                UpdateOperationButtons();
                return known;
            }

            // The suffix makes the row detail show that the match was made by operation name, not
            // by ID.
            ExchangeActivity active = _state.MarkLatestActiveByOperation(operation, state, detail + " (result omitted Exchange ID)");
            if (active == null) {
                _state.RecordUntrackedFailure();
            } else {
                AppendResultCore("Correlation note: result was associated with the latest active " + operation + " row because no Exchange ID was available.\r\n");
            }
            if (active != null) { EnsureTransactionEntry(active); }
            UpdateOperationButtons();
            return active;
        }

        /// <summary>
        /// Exact, case-sensitive names; any other operation name, including a misspelled one,
        /// counts as business.
        /// </summary>
        private static bool IsBusinessOperation(string operation) {
            return !string.Equals(operation, "Message Status", StringComparison.Ordinal)
                && !string.Equals(operation, "Abort", StringComparison.Ordinal);
        }

        /// <summary>
        /// Takes both SDK error callbacks and local exceptions from the Start methods, and marshals
        /// to the UI thread. The pending parameter text is dropped in either case. When no row
        /// takes the error it is counted as untracked and shown as a standalone Failed row with no
        /// Exchange ID, which ClearActivity later removes.
        /// </summary>
        private void HandleOperationError(string operation, int code, string message, bool fromCallback = true) {
            RunOnUiThread(delegate {
                _pendingOperationDetails.Remove(operation);
                // An SDK error callback carries no Exchange ID. The newest active row of this
                // operation is assumed to be the one that failed. A start that threw locally made
                // no exchange, so it leaves every active row running.
                ExchangeActivity active = fromCallback ? _state.MarkLatestActiveByOperation(operation, "Failed", "SDK error " + code.ToString() + " (callback omitted Exchange ID)") : null;
                if (active == null) { _state.RecordUntrackedFailure(); }
                if (active == null) {
                    AppendResultCore("Error for " + operation + " (no Exchange ID available):\r\n");
                } else {
                    AppendResultCore("Error for " + operation + " (SDK callback omitted Exchange ID; associated with latest active row " + active.ExchangeId + "):\r\n");
                }
                // The same formatted error text goes to the diagnostic log here and, below, to the
                // matched row's detail.
                AppendResultCore(DemoLogFormatter.Error(code, message));
                if (active == null) {
                    AddStandaloneTransaction(operation, "Failed", "SDK error " + code.ToString() + ": " + message);
                } else {
                    EnsureTransactionEntry(active);
                    AppendTransactionDetail(active.ExchangeId, DemoLogFormatter.Error(code, message));
                }
                UpdateOperationButtons();
            });
        }

        /// <summary>
        /// For example ('Result', 'E1') gives 'Result [Exchange ID: E1]:' and a blank ID gives
        /// 'Result:', each ending in CRLF.
        /// </summary>
        private static string ResultHeading(string title, string exchangeId) {
            return string.IsNullOrWhiteSpace(exchangeId) ? title + ":\r\n" : title + " [Exchange ID: " + exchangeId + "]:\r\n";
        }

        /// <summary>
        /// Refreshes the global buttons, the counters and the grid. It is reached from
        /// worker-thread paths too, so it reposts itself to the UI thread when needed.
        /// </summary>
        private void UpdateOperationButtons() {
            if (InvokeRequired) {
                RunOnUiThread(() => UpdateOperationButtons());
                return;
            }
            // Message Status needs some business exchange to ask about. Abort also needs no Abort
            // still active, which limits this button to one Abort in flight at a time.
            if (_messageStatusButton != null) { _messageStatusButton.Enabled = !string.IsNullOrWhiteSpace(_state.LatestBusinessExchangeId); }
            if (_abortButton != null) { _abortButton.Enabled = !string.IsNullOrWhiteSpace(_state.LatestBusinessExchangeId) && _state.FindLatestActive("Abort", false) == null; }
            if (_runningStatusLabel != null) {
                _runningStatusLabel.Text = string.Format(CultureInfo.InvariantCulture, "Active {0}  |  Completed {1}  |  Failed {2}",
                    _state.ActiveCount, _state.CompletedCount, _state.FailedCount);
                // Red wins over orange: any failure so far colours the counter red even while
                // exchanges are active; green needs none active and none failed.
                _runningStatusLabel.ForeColor = _state.FailedCount > 0 ? Color.Firebrick : (_state.ActiveCount > 0 ? Color.DarkOrange : Color.DarkGreen);
            }
            if (_lastExchangeLabel != null) {
                _lastExchangeLabel.Text = string.IsNullOrWhiteSpace(_state.LatestBusinessExchangeId)
                    ? "Last business exchange: None"
                    : "Last business exchange: " + _state.LatestBusinessOperation + " / " + _state.LatestBusinessExchangeId;
            }
            RenderActivity();
        }

        /// <summary>
        /// Returns the single activity entry for an exchange, creating it on first use. An existing
        /// entry only picks up the current state. A new one captures the destination text as it is
        /// now, so a later destination change does not rewrite it; it also becomes the row the next
        /// render selects and is echoed to the activity flow. An activity without an ID gets no
        /// entry and null is returned.
        /// </summary>
        private ActivityEntry EnsureTransactionEntry(ExchangeActivity activity) {
            if (activity == null || string.IsNullOrWhiteSpace(activity.ExchangeId)) { return null; }
            ActivityEntry entry;
            if (_transactionEntries.TryGetValue(activity.ExchangeId, out entry)) {
                entry.State = activity.State;
                return entry;
            }
            string detail = string.Format(
                CultureInfo.InvariantCulture,
                "Operation: {0}\r\nDestination: {1}\r\nExchange ID: {2}\r\nParameters: {3}",
                activity.Operation,
                _state.CurrentDestination,
                activity.ExchangeId,
                string.IsNullOrWhiteSpace(activity.Detail) ? "(defaults)" : activity.Detail);
            entry = new ActivityEntry(++_nextActivitySequence, "Transaction", activity.Operation, activity.ExchangeId, activity.State, detail);
            _activityEntries.Add(entry);
            _transactionEntries.Add(activity.ExchangeId, entry);
            _preferredActivitySelectionSequence = entry.Sequence;
            AppendActivityFlow(entry, entry.Detail);
            return entry;
        }

        /// <summary>
        /// Appends text to an exchange's row and to the flow, then redraws. Text for an ID that
        /// DemoState does not know is dropped, because EnsureTransactionEntry returns null for it.
        /// </summary>
        private void AppendTransactionDetail(string exchangeId, string detail) {
            if (string.IsNullOrWhiteSpace(exchangeId)) { return; }
            ExchangeActivity activity = _state.FindById(exchangeId);
            ActivityEntry entry = EnsureTransactionEntry(activity);
            if (entry == null) { return; }
            entry.State = activity.State;
            entry.AppendDetail(detail);
            AppendActivityFlow(entry, detail);
            RenderActivity();
        }

        /// <summary>
        /// Row for a request that never got an Exchange ID, such as a prerequisite failure or an
        /// unmatched error. It is not indexed in _transactionEntries, so nothing later can append
        /// to it, and ClearActivity always removes it.
        /// </summary>
        private void AddStandaloneTransaction(string operation, string state, string detail) {
            ActivityEntry entry = new ActivityEntry(
                ++_nextActivitySequence,
                "Transaction",
                operation,
                string.Empty,
                state,
                string.Format(CultureInfo.InvariantCulture, "Operation: {0}\r\nDestination: {1}\r\n{2}", operation, _state.CurrentDestination, detail));
            _activityEntries.Add(entry);
            _preferredActivitySelectionSequence = entry.Sequence;
            AppendActivityFlow(entry, entry.Detail);
            RenderActivity();
        }

        /// <summary>
        /// Event rows have no Exchange ID and the fixed state 'Received'; like standalone rows they
        /// are removed by ClearActivity.
        /// </summary>
        private void AddEventActivity(string source, string detail) {
            ActivityEntry entry = new ActivityEntry(++_nextActivitySequence, "Event", source, string.Empty, "Received", detail);
            _activityEntries.Add(entry);
            _preferredActivitySelectionSequence = entry.Sequence;
            AppendActivityFlow(entry, entry.Detail);
            RenderActivity();
        }

        /// <summary>
        /// Writes one block to the flow: a header such as '[14:03:22] Transaction | Payment |
        /// Exchange ID: E1 | State: Active', then the trimmed detail and a blank line. The clock
        /// time is taken now rather than from the entry, so a later append shows when that text
        /// arrived. Blank detail writes nothing.
        /// </summary>
        private void AppendActivityFlow(ActivityEntry entry, string detail) {
            if (entry == null || string.IsNullOrWhiteSpace(detail)) { return; }
            var flow = new StringBuilder();
            flow.AppendFormat(CultureInfo.InvariantCulture, "[{0:HH:mm:ss}] {1} | {2}", DateTime.Now, entry.Type, entry.Source);
            if (!string.IsNullOrWhiteSpace(entry.ExchangeId)) { flow.Append(" | Exchange ID: ").Append(entry.ExchangeId); }
            flow.Append(" | State: ").Append(entry.State).Append("\r\n");
            flow.Append(detail.TrimEnd()).Append("\r\n\r\n");
            string appended = flow.ToString();
            _activityFlowLog.Append(appended);
            if (_activityFlowText != null) {
                _activityFlowText.AppendText(appended);
                ScrollActivityFlowToEnd();
            }
        }

        /// <summary>
        /// Moving the caret to the end and scrolling to it keeps the newest block visible after
        /// AppendText.
        /// </summary>
        private void ScrollActivityFlowToEnd() {
            if (_activityFlowText == null) { return; }
            _activityFlowText.SelectionStart = _activityFlowText.TextLength;
            _activityFlowText.SelectionLength = 0;
            _activityFlowText.ScrollToCaret();
        }

        /// <summary>
        /// Rebuilds the whole grid from _activityEntries on each call. The row to select is the
        /// pending new entry if one was set, otherwise the entry selected before the rebuild; if
        /// neither is found, the top row, which is the newest, is selected. For example, with
        /// entries 1 to 5 and entry 3 selected, a redraw keeps 3; after entry 6 is added, it
        /// selects 6.
        /// </summary>
        private void RenderActivity() {
            if (_activityGrid == null) { return; }
            ActivityEntry selected = GetSelectedActivityEntry();
            // Sequences start at 1, so a value above 0 means a selection is pending; it is reset
            // at once so only this render honours it.
            long selectionSequence = _preferredActivitySelectionSequence > 0 ? _preferredActivitySelectionSequence : (selected == null ? -1 : selected.Sequence);
            _preferredActivitySelectionSequence = -1;
            // Transaction rows first copy the current state from DemoState, so a state changed by
            // any path shows before the rows are drawn.
            foreach (ActivityEntry entry in _activityEntries.Where(item => item.IsTransaction)) {
                ExchangeActivity activity = _state.FindById(entry.ExchangeId);
                if (activity != null) { entry.State = activity.State; }
            }

            // Clearing the rows also clears the selection; the selection to restore was already
            // read above.
            _activityGrid.Rows.Clear();
            int selectedRow = -1;
            foreach (ActivityEntry entry in _activityEntries.OrderByDescending(item => item.Sequence)) {
                int rowIndex = _activityGrid.Rows.Add(
                    entry.OccurredAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    entry.Type,
                    entry.Source,
                    entry.ExchangeId,
                    entry.State);
                DataGridViewRow row = _activityGrid.Rows[rowIndex];
                row.Tag = entry;
                // Only Active, Failed and Aborted get a tint; Completed, Received, Not started and
                // any other state keep the default background.
                if (string.Equals(entry.State, "Active", StringComparison.Ordinal)) {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(255, 248, 225);
                } else if (string.Equals(entry.State, "Failed", StringComparison.Ordinal)) {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(255, 235, 238);
                } else if (string.Equals(entry.State, "Aborted", StringComparison.Ordinal)) {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(238, 238, 238);
                }
                if (entry.Sequence == selectionSequence) { selectedRow = rowIndex; }
            }
            if (_activityCountLabel != null) { _activityCountLabel.Text = _activityEntries.Count.ToString(CultureInfo.InvariantCulture) + " entries"; }
            // ClearSelection drops any row the grid selected on its own while rows were added, so
            // exactly one row ends up selected below.
            _activityGrid.ClearSelection();
            if (_activityGrid.Rows.Count > 0) {
                if (selectedRow < 0) { selectedRow = 0; }
                _activityGrid.Rows[selectedRow].Selected = true;
                _activityGrid.CurrentCell = _activityGrid.Rows[selectedRow].Cells[0];
            }
            UpdateActivitySelectionActions();
        }

        /// <summary>
        /// MultiSelect is off, so at most one row is selected, and its Tag holds the entry that
        /// RenderActivity attached.
        /// </summary>
        private ActivityEntry GetSelectedActivityEntry() {
            if (_activityGrid == null || _activityGrid.SelectedRows.Count == 0) { return null; }
            return _activityGrid.SelectedRows[0].Tag as ActivityEntry;
        }

        private void UpdateActivitySelectionActions() {
            ActivityEntry selected = GetSelectedActivityEntry();
            // Copy Detail is enabled only while the selected row has detail text.
            if (_copyDetailButton != null) { _copyDetailButton.Enabled = selected != null && !string.IsNullOrWhiteSpace(selected.Detail); }
        }

        private void ClearActivity() {
            // Clear removes ended audit records, but active rows remain correlatable until result or error.
            _activityEntries.RemoveAll(entry => {
                // Events, standalone rows and any row without an ID always go; a transaction row
                // stays only while DemoState has its exchange and reports it active.
                if (!entry.IsTransaction || string.IsNullOrWhiteSpace(entry.ExchangeId)) { return true; }
                ExchangeActivity activity = _state.FindById(entry.ExchangeId);
                return activity == null || !activity.IsActive;
            });
            // The index is rebuilt from the rows that stay, so later callbacks for still-active
            // exchanges find them again.
            _transactionEntries.Clear();
            foreach (ActivityEntry entry in _activityEntries.Where(item => item.IsTransaction)) { _transactionEntries[entry.ExchangeId] = entry; }
            // Both text logs are emptied entirely, including the earlier history of the rows that
            // stay.
            _diagnosticLog.Clear();
            _activityFlowLog.Clear();
            if (_activityFlowText != null) { _activityFlowText.Clear(); }
            RenderActivity();
        }

        /// <summary>
        /// Clipboard.SetText rejects null or empty text, which is why the blank check comes first.
        /// </summary>
        private void CopySelectedActivityDetail() {
            ActivityEntry selected = GetSelectedActivityEntry();
            if (selected != null && !string.IsNullOrWhiteSpace(selected.Detail)) { Clipboard.SetText(selected.Detail); }
        }

        /// <summary>
        /// Used when a financial or global operation cannot start. Unlike LogSettingsPrerequisite,
        /// it also adds a 'Not started' row to the grid.
        /// </summary>
        private void LogPrerequisite(string operation, string message, params KeyValuePair<string, string>[] parameters) {
            string text = DemoLogFormatter.BeginRecord(operation, _state.CurrentDestination, parameters) + "Not started: " + message + "\r\n";
            AppendResult(text);
            AddStandaloneTransaction(operation, "Not started", text);
        }

        /// <summary>
        /// Settings calls report only to the diagnostic log and the settings status line; they
        /// create no activity row.
        /// </summary>
        private void LogManagementResult(string operation, bool success, params KeyValuePair<string, string>[] parameters) {
            string text = DemoLogFormatter.BeginRecord(operation, _state.CurrentDestination, parameters) + (success ? "Result: Applied successfully.\r\n" : "Result: SDK rejected the setting.\r\n");
            AppendResult(text);
            SetSettingsStatus(operation + (success ? ": applied successfully." : ": rejected by SDK."), success ? Color.DarkGreen : Color.Firebrick);
        }

        /// <summary>
        /// The error is logged with code -1, the value this form uses for failures that carry no
        /// SDK code.
        /// </summary>
        private void LogManagementError(string operation, Exception error, params KeyValuePair<string, string>[] parameters) {
            string text = DemoLogFormatter.BeginRecord(operation, _state.CurrentDestination, parameters) + DemoLogFormatter.Error(-1, error.Message);
            AppendResult(text);
            SetSettingsStatus(operation + ": " + error.Message, Color.Firebrick);
        }

        /// <summary>
        /// Called only after the SDK accepted a destination, so both labels, and the text captured
        /// by new rows, follow the accepted destination.
        /// </summary>
        private void SetCurrentDestination(string description) {
            _state.CurrentDestination = description;
            _destinationLabel.Text = "Destination: " + description;
            if (_settingsDestinationLabel != null) { _settingsDestinationLabel.Text = "Current destination: " + description; }
        }

        /// <summary>
        /// Safe to call from any thread because it goes through RunOnUiThread. Code already running
        /// on the UI thread calls AppendResultCore directly instead, so its text keeps its place
        /// among the surrounding updates rather than being queued after them.
        /// </summary>
        private void AppendResult(string text) {
            RunOnUiThread(() => AppendResultCore(text));
        }

        private void AppendResultCore(string text) {
            if (string.IsNullOrWhiteSpace(text)) { return; }
            // Each chunk ends with CRLF, so consecutive records never run together; blank text is
            // ignored.
            _diagnosticLog.Append(text.EndsWith("\r\n", StringComparison.Ordinal) ? text : text + "\r\n");
        }

        /// <summary>
        /// Event text becomes an event row in the grid and flow, not diagnostic log text.
        /// </summary>
        private void AppendEvent(string text) {
            RunOnUiThread(() => AddEventActivity("Event Notification", text));
        }

        /// <summary>
        /// Called from settings handlers; the full text also goes to the diagnostic log, while the
        /// label shows it on one line.
        /// </summary>
        private void AppendDiscovery(string text) {
            RunOnUiThread(delegate {
                // The full discovery report stays in Activity Details; the compact top row shows the latest sanitized message.
                SetDiscoveryMessage(text, Color.DimGray);
                AppendResultCore(text);
            });
        }

        /// <summary>
        /// Runs the action on the UI thread: directly when already there, otherwise queued with
        /// BeginInvoke, which returns at once. Queued actions run in the order they were posted,
        /// after the current UI handler finishes. Work is dropped once closing starts, and the
        /// check is repeated when the queued action runs, because the form may have closed in
        /// between.
        /// </summary>
        private void RunOnUiThread(Action action) {
            if (_closing || IsDisposed || Disposing) { return; }
            if (InvokeRequired) {
                // Callbacks may outlive a CloseOperation race; never touch a disposed Form.
                try { BeginInvoke(new MethodInvoker(() => { if (!_closing && !IsDisposed && !Disposing) { action(); } })); }
                catch (InvalidOperationException) { }
            } else {
                // On the UI thread the action runs synchronously, so callers nested inside another
                // marshalled action see its effects immediately.
                action();
            }
        }

        /// <summary>
        /// Called from the constructor after the labels exist. The callback may fire on any thread;
        /// HandleEventNotification marshals its own UI work.
        /// </summary>
        private void RegisterEventNotifications() {
            SetEventRegistrationStatus("Event: Registering...", Color.DarkOrange);
            try {
                RetailerManager.SetOnEventNotificationCallback(HandleEventNotification);
                SetEventRegistrationStatus("Event: Registered", Color.DarkGreen);
            } catch (Exception error) {
                SetEventRegistrationStatus("Event: Registration failed", Color.Firebrick);
                AppendResult("Event notification registration failed: " + error.Message + "\r\n");
            }
        }

        private void SetEventRegistrationStatus(string text, Color color) {
            if (_eventRegistrationLabel == null) { return; }
            _eventRegistrationLabel.Text = text;
            _eventRegistrationLabel.ForeColor = color;
        }

        /// <summary>
        /// The message and its timestamp are built on the calling thread when the event arrives;
        /// the label time is taken later, when the queued action runs, so the two times can differ
        /// by the queue delay. Null notifications are ignored.
        /// </summary>
        private void HandleEventNotification(EventNotificationParam notification) {
            if (notification == null) { return; }
            string message = string.Format(
                CultureInfo.InvariantCulture,
                "[{0:yyyy-MM-dd HH:mm:ss}] Event Notification\r\n  Event: {1}\r\n  Event Time: {2}\r\n  Initiating Party: {3}\r\n",
                DateTime.Now,
                notification.Event,
                notification.EventTime,
                notification.InitiatingPartyIdentification);
            RunOnUiThread(() => {
                if (_latestEventLabel != null) {
                    _latestEventLabel.Text = "Latest event: " + notification.Event.ToString() + " @ " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                }
                AddEventActivity(Convert.ToString(notification.Event, CultureInfo.InvariantCulture), message);
            });
        }

        // Shell construction, operation panel, and exchange record panel.
        private void BuildShell() {
            var shell = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(8),
                BackColor = Color.FromArgb(235, 239, 244)
            };
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Controls.Add(shell);

            shell.Controls.Add(BuildHeader(), 0, 0);
            _mainTabs = new TabControl {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 8, 0, 0),
                Padding = new Point(18, 6)
            };
            _operationsPage = new TabPage("Operations") { BackColor = Color.White, Padding = new Padding(3) };
            _settingsPage = new TabPage("Discovery & Settings") { BackColor = Color.White, Padding = new Padding(3) };
            _operationsPage.Controls.Add(BuildOperationsPage());
            _settingsPage.Controls.Add(BuildSettingsPage());
            _mainTabs.TabPages.Add(_operationsPage);
            _mainTabs.TabPages.Add(_settingsPage);
            shell.Controls.Add(_mainTabs, 0, 1);
            UpdateOperationButtons();
        }

        /// <summary>
        /// Two-by-two header split 60/40: title and SDK details on top, destination and caption
        /// below.
        /// </summary>
        private Control BuildHeader() {
            var header = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(14, 5, 14, 5),
                Margin = new Padding(0),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 60F), new ColumnStyle(SizeType.Percent, 40F) },
                RowStyles = { new RowStyle(SizeType.Percent, 58F), new RowStyle(SizeType.Percent, 42F) }
            };
            header.Controls.Add(new Label {
                Text = "SaleSystemDemo",
                Dock = DockStyle.Fill,
                Font = new Font(Font.FontFamily, 13F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59),
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);
            // The SDK version comes from the metadata of the assembly that defines
            // RetailerManager, with a fixed string when it has none; the last part shows whether
            // the process runs as 64-bit.
            Version sdkVersion = typeof(RetailerManager).Assembly.GetName().Version;
            header.Controls.Add(new Label {
                Text = "SDK " + (sdkVersion == null ? "4.7.2.1" : sdkVersion.ToString()) + "  |  C#  |  " + (Environment.Is64BitProcess ? "x64" : "x86"),
                Dock = DockStyle.Fill,
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleRight
            }, 1, 0);
            _destinationLabel = new Label { Text = "Destination: " + _state.CurrentDestination, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(55, 65, 81), AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            header.Controls.Add(_destinationLabel, 0, 1);
            header.Controls.Add(new Label { Text = "Feature calls and manual testing", Dock = DockStyle.Fill, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleRight }, 1, 1);
            return header;
        }

        /// <summary>
        /// Status strip and operation buttons have fixed heights and the activity panel takes the
        /// remaining space, so resizing the window only grows the activity area.
        /// </summary>
        private Control BuildOperationsPage() {
            return new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(7),
                Margin = Padding.Empty,
                BackColor = Color.White,
                RowStyles = { new RowStyle(SizeType.Absolute, 88F), new RowStyle(SizeType.Absolute, 154F), new RowStyle(SizeType.Percent, 100F) },
                Controls = { { BuildOperationStatusRow(), 0, 0 }, { BuildOperationGroups(), 0, 1 }, { BuildActivityPanel(), 0, 2 } }
            };
        }

        /// <summary>
        /// The left cell is a fixed 330-pixel group with the global buttons; the right cell holds
        /// the four status labels that UpdateOperationButtons and the event handlers rewrite.
        /// </summary>
        private Control BuildOperationStatusRow() {
            var statusRow = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 6),
                ColumnStyles = { new ColumnStyle(SizeType.Absolute, 330F), new ColumnStyle(SizeType.Percent, 100F) }
            };
            _globalOperationsGroup = new GroupBox { Text = "Global Operations", Dock = DockStyle.Fill, Padding = new Padding(9, 5, 9, 5), Margin = new Padding(0, 0, 4, 0) };
            var globalLayout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty
            };
            globalLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            globalLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var globalButtonRow = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty
            };
            // Message Status and Abort act on the latest business exchange from DemoState, not on
            // the row selected in the grid.
            _messageStatusButton = CreateGlobalActionButton("Message Status", StartMessageStatus);
            _abortButton = CreateGlobalActionButton("Abort", StartAbort);
            globalButtonRow.Controls.Add(_messageStatusButton);
            globalButtonRow.Controls.Add(_abortButton);
            globalLayout.Controls.Add(globalButtonRow, 0, 0);
            globalLayout.Controls.Add(new Label {
                Text = "Default target: latest business exchange",
                Dock = DockStyle.Fill,
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 1);
            _globalOperationsGroup.Controls.Add(globalLayout);
            statusRow.Controls.Add(_globalOperationsGroup, 0, 0);
            _changingInformationGroup = new GroupBox { Text = "Changing Information", Dock = DockStyle.Fill, Padding = new Padding(10, 5, 10, 5), Margin = new Padding(4, 0, 0, 0) };
            var changingLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
            changingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            changingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            changingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            changingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            _lastExchangeLabel = CreateStatusLabel("Last business exchange: None", true);
            _runningStatusLabel = CreateStatusLabel("Active 0  |  Completed 0  |  Failed 0", false);
            _eventRegistrationLabel = CreateStatusLabel("Event: Waiting", true);
            _latestEventLabel = CreateStatusLabel("Latest event: None", false);
            changingLayout.Controls.Add(_lastExchangeLabel, 0, 0);
            changingLayout.Controls.Add(_runningStatusLabel, 1, 0);
            changingLayout.Controls.Add(_eventRegistrationLabel, 0, 1);
            changingLayout.Controls.Add(_latestEventLabel, 1, 1);
            _changingInformationGroup.Controls.Add(changingLayout);
            statusRow.Controls.Add(_changingInformationGroup, 1, 0);
            return statusRow;
        }

        private Label CreateStatusLabel(string text, bool leftAligned) {
            return new Label { Text = text, Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Color.FromArgb(51, 65, 85), Font = new Font(Font, FontStyle.Bold), TextAlign = leftAligned ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight };
        }

        /// <summary>
        /// Three groups side by side at 46/27/27 percent; the first gets more room because it lays
        /// six buttons out in three columns.
        /// </summary>
        private Control BuildOperationGroups() {
            var groups = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 0, 0, 6) };
            groups.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46F));
            groups.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27F));
            groups.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27F));

            _paymentAuthorizationGroup = CreateOperationGroup("Financial · Payment & Authorization", new[] {
                CreateOperationButton("Payment", StartPayment),
                CreateOperationButton("PreAuth", StartPreAuth),
                CreateOperationButton("PreAuth Completion", StartPreAuthCompletion),
                CreateOperationButton("Refund", StartRefund),
                CreateOperationButton("Reversal", StartReversal),
                CreateOperationButton("Auth Adjustment", StartAuthAdjustment)
            }, 3);
            _paymentAuthorizationGroup.Margin = new Padding(0, 0, 4, 0);
            _inquiryMaintenanceGroup = CreateOperationGroup("Financial · Inquiry & Maintenance", new[] {
                CreateOperationButton("Balance Inquiry", StartBalanceInquiry),
                CreateOperationButton("Card Acquisition", StartCardAcquisition),
                CreateOperationButton("Reconciliation", StartReconciliation)
            }, 2);
            _inquiryMaintenanceGroup.Margin = new Padding(4, 0, 4, 0);
            _deviceServicesGroup = CreateOperationGroup("Device Services", new[] {
                CreateOperationButton("Transmission", StartTransmission),
                CreateOperationButton("Print", StartPrint),
                CreateOperationButton("Display", StartDisplay),
                CreateOperationButton("NFC Tag", StartNfcTag)
            }, 2);
            _deviceServicesGroup.Margin = new Padding(4, 0, 0, 0);
            groups.Controls.Add(_paymentAuthorizationGroup, 0, 0);
            groups.Controls.Add(_inquiryMaintenanceGroup, 1, 0);
            groups.Controls.Add(_deviceServicesGroup, 2, 0);
            return groups;
        }

        /// <summary>
        /// Lays the buttons out row by row. The row count is a ceiling division: 6 buttons in 3
        /// columns need (6+3-1)/3 = 2 rows, and 3 buttons in 2 columns need (3+2-1)/2 = 2 rows,
        /// with the third button at column 0, row 1. columns must be at least 1, and every row and
        /// column gets an equal percentage.
        /// </summary>
        private GroupBox CreateOperationGroup(string title, Button[] buttons, int columns) {
            var group = new GroupBox { Text = title, Dock = DockStyle.Fill, Padding = new Padding(8, 5, 8, 5) };
            int rows = (buttons.Length + columns - 1) / columns;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Margin = Padding.Empty, Padding = new Padding(0, 2, 0, 0) };
            for (int column = 0; column < columns; column++) { layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / columns)); }
            for (int row = 0; row < rows; row++) { layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / rows)); }
            for (int index = 0; index < buttons.Length; index++) { layout.Controls.Add(buttons[index], index % columns, index / columns); }
            group.Controls.Add(layout);
            return group;
        }

        /// <summary>
        /// A header bar with caption, entry count, Clear and Copy Detail sits above a body split
        /// 64/36 between the grid and the flow text.
        /// </summary>
        private Control BuildActivityPanel() {
            _activityPanel = new Panel {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = Padding.Empty,
                Padding = new Padding(1)
            };
            var panelLayout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty
            };
            panelLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            panelLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var header = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = Color.FromArgb(248, 250, 252),
                Padding = new Padding(8, 5, 8, 4),
                Margin = Padding.Empty
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));
            header.Controls.Add(new Label { Text = "Activity    Transactions and Event notifications · check Response and Reason", Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59), AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            _activityCountLabel = new Label { Text = "0 entries", Dock = DockStyle.Fill, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleCenter };
            header.Controls.Add(_activityCountLabel, 1, 0);
            _clearActivityButton = CreateActivityHeaderButton("Clear", ClearActivity);
            _copyDetailButton = CreateActivityHeaderButton("Copy Detail", CopySelectedActivityDetail);
            // Starts disabled; UpdateActivitySelectionActions enables it once a row with detail is
            // selected.
            _copyDetailButton.Enabled = false;
            header.Controls.Add(_clearActivityButton, 2, 0);
            header.Controls.Add(_copyDetailButton, 3, 0);
            panelLayout.Controls.Add(header, 0, 0);

            var body = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(6),
                Margin = Padding.Empty
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F));
            _activityGrid = CreateActivityGrid();
            body.Controls.Add(_activityGrid, 0, 0);
            var detailGroup = new GroupBox { Text = "Activity Flow (all entries, non-sensitive)", Dock = DockStyle.Fill, Padding = new Padding(6), Margin = new Padding(8, 0, 0, 0) };
            // Read-only box that AppendActivityFlow fills; text appended before this line runs
            // exists only in _activityFlowLog.
            _activityFlowText = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.FromArgb(226, 232, 240), BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9F) };
            detailGroup.Controls.Add(_activityFlowText);
            body.Controls.Add(detailGroup, 1, 0);
            panelLayout.Controls.Add(body, 0, 1);
            _activityPanel.Controls.Add(panelLayout);
            return _activityPanel;
        }

        /// <summary>
        /// Columns cannot be sorted, so rows stay in the newest-first order RenderActivity writes.
        /// </summary>
        private DataGridView CreateActivityGrid() {
            var grid = new DataGridView {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            AddActivityColumn(grid, "Time", 11F, 72);
            AddActivityColumn(grid, "Type", 12F, 82);
            AddActivityColumn(grid, "Operation / Source", 24F, 150);
            AddActivityColumn(grid, "Exchange ID", 38F, 220);
            AddActivityColumn(grid, "State", 15F, 86);
            // Keeps Copy Detail in step with the selection, including the selection changes
            // RenderActivity makes itself.
            grid.SelectionChanged += delegate { UpdateActivitySelectionActions(); };
            return grid;
        }

        /// <summary>
        /// FillWeight shares the free width between columns in proportion, and MinimumWidth stops a
        /// column shrinking below a readable size.
        /// </summary>
        private static void AddActivityColumn(DataGridView grid, string title, float fillWeight, int minimumWidth) {
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                HeaderText = title,
                FillWeight = fillWeight,
                MinimumWidth = minimumWidth,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }

        /// <summary>
        /// The Action is wrapped in a Click delegate; the other button factories below follow the
        /// same pattern.
        /// </summary>
        private static Button CreateGlobalActionButton(string text, Action action) {
            var button = new Button { Text = text, Size = new Size(142, 30), Margin = new Padding(0, 0, 8, 0), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(241, 245, 249), FlatAppearance = { BorderColor = Color.FromArgb(148, 163, 184) } };
            button.Click += delegate { action(); };
            return button;
        }

        private static Button CreateOperationButton(string text, Action action) {
            var button = new Button { Text = text, Dock = DockStyle.Fill, Margin = new Padding(3), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(248, 250, 252), ForeColor = Color.FromArgb(30, 41, 59), FlatAppearance = { BorderColor = Color.FromArgb(203, 213, 225) } };
            button.Click += delegate { action(); };
            return button;
        }

        private static Button CreateActivityHeaderButton(string text, Action action) {
            var button = new Button { Text = text, Dock = DockStyle.Fill, Margin = new Padding(3, 0, 0, 0), FlatStyle = FlatStyle.Flat, BackColor = Color.White, FlatAppearance = { BorderColor = Color.FromArgb(203, 213, 225) } };
            button.Click += delegate { action(); };
            return button;
        }

        /// <summary>
        /// 'Financial' and 'Device' are accepted as names for the Operations tab. An unknown name
        /// leaves the selected tab unchanged, and nothing happens before the tabs exist.
        /// </summary>
        private void ShowPage(string name) {
            if (_mainTabs == null) { return; }
            if (string.Equals(name, "Operations", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Financial", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Device", StringComparison.OrdinalIgnoreCase)) {
                _mainTabs.SelectedTab = _operationsPage;
            } else if (string.Equals(name, "Discovery & Settings", StringComparison.OrdinalIgnoreCase)) {
                _mainTabs.SelectedTab = _settingsPage;
            }
        }

        // Separate Discovery, Destination, and Device Access pages. These correspond to RetailerSettingManager APIs.
        private Control BuildSettingsPage() {
            var settings = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(6),
                BackColor = Color.White,
                RowStyles = { new RowStyle(SizeType.Absolute, 126F), new RowStyle(SizeType.Percent, 100F) }
            };
            _commonSettingsGroup = BuildCommonSettingsPanel();
            settings.Controls.Add(_commonSettingsGroup, 0, 0);
            _settingsTabs = new TabControl { Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
            _settingsTabs.TabPages.Add(CreateSettingsTab("Device Discovery", BuildDiscoveryPanel()));
            _settingsTabs.TabPages.Add(CreateSettingsTab("Manual Destination", BuildDestinationPanel()));
            _settingsTabs.TabPages.Add(CreateSettingsTab("Device Access List", BuildDeviceAccessPanel()));
            settings.Controls.Add(_settingsTabs, 0, 1);
            return settings;
        }

        /// <summary>
        /// Three rows: connection methods, remember strategy with the current destination, and a
        /// status line that SetSettingsStatus writes.
        /// </summary>
        private GroupBox BuildCommonSettingsPanel() {
            var group = new GroupBox { Text = "Common Settings (process-wide)", Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 6) };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var connectionRow = CreateScrollableActionRow();
            connectionRow.Controls.Add(CreateRowLabel("Connection methods:"));
            // USB and LAN start checked, but nothing reaches the SDK until Apply methods is
            // clicked, which the label beside the button states.
            _usbConnectionCheck = new CheckBox { Text = "USB", Checked = true, AutoSize = true };
            _lanConnectionCheck = new CheckBox { Text = "LAN", Checked = true, AutoSize = true };
            _uartConnectionCheck = new CheckBox { Text = "UART", AutoSize = true };
            connectionRow.Controls.Add(_usbConnectionCheck);
            connectionRow.Controls.Add(_lanConnectionCheck);
            connectionRow.Controls.Add(_uartConnectionCheck);
            connectionRow.Controls.Add(CreateSmallButton("Apply methods", ApplyConnectionMethods));
            _enabledMethodsLabel = new Label { Text = "Enabled: not applied by this demo", AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(18, 7, 4, 0) };
            connectionRow.Controls.Add(_enabledMethodsLabel);
            layout.Controls.Add(connectionRow, 0, 0);

            var rememberRow = CreateScrollableActionRow();
            rememberRow.Controls.Add(CreateRowLabel("Remember strategy:"));
            _rememberStrategyCombo = new ComboBox { Width = 190, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 3, 4, 0) };
            // The item order has to follow the RememberStrategy values, because
            // ApplyRememberStrategy casts SelectedIndex straight to that enum; reordering the
            // items would send a different strategy.
            _rememberStrategyCombo.Items.AddRange(new object[] { "Choose Every Time", "Remember This Service", "Remember This Terminal" });
            _rememberStrategyCombo.SelectedIndex = 0;
            rememberRow.Controls.Add(_rememberStrategyCombo);
            rememberRow.Controls.Add(CreateSmallButton("Apply strategy", ApplyRememberStrategy));
            rememberRow.Controls.Add(CreateSmallButton("Clear all remembered options", ClearRememberedOptions));
            _settingsDestinationLabel = new Label { Text = "Current destination: " + _state.CurrentDestination, AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(18, 7, 4, 0) };
            rememberRow.Controls.Add(_settingsDestinationLabel);
            layout.Controls.Add(rememberRow, 0, 1);

            _settingsStatusLabel = new Label {
                Text = "Settings status: Ready",
                Dock = DockStyle.Fill,
                ForeColor = Color.DimGray,
                AutoEllipsis = true,
                Padding = new Padding(0, 3, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
            layout.Controls.Add(_settingsStatusLabel, 0, 2);
            group.Controls.Add(layout);
            return group;
        }

        /// <summary>
        /// A button row and a one-line message label sit above the terminal and service grids,
        /// shown side by side.
        /// </summary>
        private Control BuildDiscoveryPanel() {
            var layout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(6),
                RowStyles = { new RowStyle(SizeType.Absolute, 36F), new RowStyle(SizeType.Absolute, 26F), new RowStyle(SizeType.Percent, 100F) }
            };
            var buttons = CreateScrollableActionRow();
            buttons.Controls.Add(CreateSmallButton("Start discovery", StartDiscovery));
            buttons.Controls.Add(CreateSmallButton("Stop discovery", StopDiscovery));
            buttons.Controls.Add(CreateSmallButton("Refresh selected services", RefreshServices));
            _discoveryStatusLabel = new Label { Text = "Status: Stopped", AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(16, 7, 4, 0) };
            buttons.Controls.Add(_discoveryStatusLabel);
            layout.Controls.Add(buttons, 0, 0);
            _discoveryMessageLabel = new Label {
                Text = "Discovery details: no snapshot received.",
                Dock = DockStyle.Fill,
                ForeColor = Color.DimGray,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            layout.Controls.Add(_discoveryMessageLabel, 0, 1);

            var area = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            area.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            area.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            area.Controls.Add(BuildTerminalSnapshotPanel(), 0, 0);
            area.Controls.Add(BuildServiceSnapshotPanel(), 1, 0);
            layout.Controls.Add(area, 0, 2);
            return layout;
        }

        /// <summary>
        /// Selecting a row here drives the service grid through HandleTerminalSelectionChanged; the
        /// buttons below turn the selected terminal into a destination.
        /// </summary>
        private Control BuildTerminalSnapshotPanel() {
            var panel = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(6),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 4, 0),
                RowStyles = { new RowStyle(SizeType.Absolute, 24F), new RowStyle(SizeType.Percent, 100F), new RowStyle(SizeType.Absolute, 38F) }
            };
            _selectedTerminalLabel = new Label { Text = "1. Selected terminal: none", Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold), ForeColor = Color.DimGray, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            panel.Controls.Add(_selectedTerminalLabel, 0, 0);
            _terminalGrid = CreateGrid();
            AddTextColumn(_terminalGrid, "Type", 62);
            AddTextColumn(_terminalGrid, "SN", 90);
            AddTextColumn(_terminalGrid, "Address", 110);
            AddTextColumn(_terminalGrid, "COM", 62);
            AddTextColumn(_terminalGrid, "Model", 78);
            _terminalGrid.SelectionChanged += HandleTerminalSelectionChanged;
            panel.Controls.Add(_terminalGrid, 0, 1);
            var actions = CreateScrollableActionRow();
            actions.Controls.Add(CreateSmallButton("Apply Terminal SN", ApplySelectedTerminalDestination));
            actions.Controls.Add(CreateSmallButton("Apply LAN", ApplySelectedLanDestination));
            actions.Controls.Add(CreateSmallButton("Apply as USB", ApplySelectedUsbDestination));
            actions.Controls.Add(CreateSmallButton("Apply as UART", ApplySelectedUartDestination));
            panel.Controls.Add(actions, 0, 2);
            return panel;
        }

        /// <summary>
        /// Shows only the services whose SN matches the selected terminal, as filtered by
        /// RenderFilteredServices.
        /// </summary>
        private Control BuildServiceSnapshotPanel() {
            var panel = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(6),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(4, 0, 0, 0),
                RowStyles = { new RowStyle(SizeType.Absolute, 24F), new RowStyle(SizeType.Percent, 100F), new RowStyle(SizeType.Absolute, 38F) }
            };
            _filteredServiceLabel = new Label { Text = "2. Select a terminal to view its services.", Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold), ForeColor = Color.DimGray, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            panel.Controls.Add(_filteredServiceLabel, 0, 0);
            _serviceGrid = CreateGrid();
            AddTextColumn(_serviceGrid, "Service ID", 128);
            AddTextColumn(_serviceGrid, "Type", 100);
            AddTextColumn(_serviceGrid, "Name", 110);
            panel.Controls.Add(_serviceGrid, 0, 1);
            var actions = CreateScrollableActionRow();
            actions.Controls.Add(CreateSmallButton("Apply selected service", ApplySelectedServiceDestination));
            panel.Controls.Add(actions, 0, 2);
            return panel;
        }

        /// <summary>
        /// The inner table sizes to its content inside a scrolling panel, so the rows keep their
        /// fixed heights and a short window scrolls. The text boxes start with sample values that
        /// take effect only when Apply is clicked.
        /// </summary>
        private Control BuildDestinationPanel() {
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(6) };
            var layout = new TableLayoutPanel {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(0, 0, 8, 0)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            _terminalSnText = new TextBox { Width = 190 };
            layout.Controls.Add(BuildDestinationRow("Terminal", new Control[] { CreateField("SN", _terminalSnText), CreateSmallButton("Apply", ApplyTerminalDestination) }), 0, 0);
            _serviceIdText = new TextBox { Width = 170 };
            _serviceSnText = new TextBox { Width = 150 };
            layout.Controls.Add(BuildDestinationRow("Service", new Control[] { CreateField("Service ID", _serviceIdText), CreateField("SN (optional)", _serviceSnText), CreateSmallButton("Apply", ApplyServiceDestination) }), 0, 1);
            _lanIpText = new TextBox { Width = 170, Text = "192.168.1.10" };
            _lanPortText = new TextBox { Width = 78, Text = "10009" };
            layout.Controls.Add(BuildDestinationRow("LAN", new Control[] { CreateField("IP", _lanIpText), CreateField("Port", _lanPortText), CreateSmallButton("Apply", ApplyLanDestination) }), 0, 2);
            _usbComText = new TextBox { Width = 110, Text = "COM3" };
            layout.Controls.Add(BuildDestinationRow("USB", new Control[] { CreateField("COM", _usbComText), CreateSmallButton("Apply COM", ApplyUsbDestination), CreateSmallButton("Automatic USB", ApplyAutomaticUsbDestination) }), 0, 3);
            _uartComText = new TextBox { Width = 110, Text = "COM4" };
            layout.Controls.Add(BuildDestinationRow("UART", new Control[] { CreateField("COM", _uartComText), CreateSmallButton("Apply", ApplyUartDestination) }), 0, 4);
            layout.Controls.Add(new Label { Text = "Discovery is optional and never changes these values. Each Apply action changes only the process-wide destination. A disabled route is reported but is not enabled automatically.", Dock = DockStyle.Fill, ForeColor = Color.DimGray, Padding = new Padding(8, 8, 8, 0), AutoEllipsis = true }, 0, 5);
            scroll.Controls.Add(layout);
            return scroll;
        }

        /// <summary>
        /// Left: the cached discovery snapshot to pick from. Right: the access list as last
        /// returned by GetDeviceAccessList.
        /// </summary>
        private Control BuildDeviceAccessPanel() {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(6), ColumnStyles = { new ColumnStyle(SizeType.Percent, 45F), new ColumnStyle(SizeType.Percent, 55F) } };
            var discoveredGroup = new GroupBox { Text = "Cached discovered terminals", Dock = DockStyle.Fill, Padding = new Padding(8), Margin = new Padding(0, 0, 4, 0) };
            var discoveredLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            discoveredLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            discoveredLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            discoveredLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            discoveredLayout.Controls.Add(new Label { Text = "Discovery is optional; this list uses the latest cached snapshot.", Dock = DockStyle.Fill, ForeColor = Color.DimGray, AutoEllipsis = true }, 0, 0);
            _accessDiscoveredGrid = CreateGrid();
            AddTextColumn(_accessDiscoveredGrid, "SN", 120);
            AddTextColumn(_accessDiscoveredGrid, "Type", 80);
            AddTextColumn(_accessDiscoveredGrid, "Endpoint", 150);
            discoveredLayout.Controls.Add(_accessDiscoveredGrid, 0, 1);
            var discoveredActions = CreateScrollableActionRow();
            discoveredActions.Controls.Add(CreateSmallButton("Add selected terminal", AddSelectedDiscoveredAccessDevice));
            discoveredLayout.Controls.Add(discoveredActions, 0, 2);
            discoveredGroup.Controls.Add(discoveredLayout);
            layout.Controls.Add(discoveredGroup, 0, 0);

            var accessGroup = new GroupBox { Text = "Current Device Access List", Dock = DockStyle.Fill, Padding = new Padding(8), Margin = new Padding(4, 0, 0, 0) };
            var accessLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            accessLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            accessLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var buttons = CreateScrollableActionRow();
            _accessSnText = new TextBox { Width = 155 };
            buttons.Controls.Add(CreateField("Manual SN", _accessSnText));
            buttons.Controls.Add(CreateSmallButton("Add", AddAccessDevice));
            buttons.Controls.Add(CreateSmallButton("Refresh", RefreshAccessList));
            buttons.Controls.Add(CreateSmallButton("Remove selected", RemoveSelectedAccessDevice));
            accessLayout.Controls.Add(buttons, 0, 0);
            _accessGrid = CreateGrid();
            AddTextColumn(_accessGrid, "Terminal SN", 240);
            accessLayout.Controls.Add(_accessGrid, 0, 1);
            accessGroup.Controls.Add(accessLayout);
            layout.Controls.Add(accessGroup, 1, 0);
            return layout;
        }


        /// <summary>
        /// Forces the content to fill the tab, whatever Dock it was built with.
        /// </summary>
        private static TabPage CreateSettingsTab(string title, Control content) {
            var page = new TabPage(title) { Padding = new Padding(3) };
            content.Dock = DockStyle.Fill;
            page.Controls.Add(content);
            return page;
        }

        /// <summary>
        /// No wrapping and AutoScroll, so controls that do not fit scroll horizontally instead of
        /// moving to a hidden second line.
        /// </summary>
        private static FlowLayoutPanel CreateScrollableActionRow() {
            return new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = true, Margin = Padding.Empty };
        }

        private static Label CreateRowLabel(string text) {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 7, 8, 0) };
        }

        private static Control BuildDestinationRow(string title, Control[] controls) {
            var group = new GroupBox { Text = title, Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 2, 0, 2) };
            FlowLayoutPanel row = CreateScrollableActionRow();
            foreach (Control control in controls) { row.Controls.Add(control); }
            group.Controls.Add(row);
            return group;
        }

        /// <summary>
        /// Overwrites the input's Margin so it lines up with its label.
        /// </summary>
        private static Control CreateField(string label, Control input) {
            var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 10, 0) };
            panel.Controls.Add(new Label { Text = label + ":", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
            input.Margin = new Padding(0, 3, 0, 0);
            panel.Controls.Add(input);
            return panel;
        }

        private static Button CreateSmallButton(string text, Action action) {
            var button = new Button { Text = text, AutoSize = true, MinimumSize = new Size(0, 28), Margin = new Padding(4, 2, 4, 2) };
            button.Click += delegate { action(); };
            return button;
        }

        /// <summary>
        /// Read-only grid with single full-row selection. SelectedTerminal, SelectedService and the
        /// access actions read SelectedRows[0].Tag from grids made here.
        /// </summary>
        private static DataGridView CreateGrid() {
            return new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, ReadOnly = true, MultiSelect = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        }

        /// <summary>
        /// No FillWeight is set, so in Fill mode these columns share the width equally, unlike the
        /// weighted activity columns.
        /// </summary>
        private static void AddTextColumn(DataGridView grid, string title, int minimumWidth) {
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = title, MinimumWidth = minimumWidth, SortMode = DataGridViewColumnSortMode.NotSortable });
        }

        private void SetSettingsStatus(string text, Color color) {
            if (_settingsStatusLabel == null) { return; }
            _settingsStatusLabel.Text = "Settings status: " + text;
            _settingsStatusLabel.ForeColor = color;
        }

        /// <summary>
        /// Shows the text on one line: CR and LF become spaces and the ends are trimmed, so
        /// 'Discovery started.\r\n' shows as 'Discovery details: Discovery started.'. Blank text
        /// leaves the previous message in place.
        /// </summary>
        private void SetDiscoveryMessage(string text, Color color) {
            if (_discoveryMessageLabel == null || string.IsNullOrWhiteSpace(text)) { return; }
            _discoveryMessageLabel.Text = "Discovery details: " + text.Replace("\r", " ").Replace("\n", " ").Trim();
            _discoveryMessageLabel.ForeColor = color;
        }

        /// <summary>
        /// Settings variant of LogPrerequisite: log text and red status only, no grid row.
        /// </summary>
        private void LogSettingsPrerequisite(string operation, string message, params KeyValuePair<string, string>[] parameters) {
            AppendResult(DemoLogFormatter.BeginRecord(operation, _state.CurrentDestination, parameters) + "Not started: " + message + "\r\n");
            SetSettingsStatus(operation + ": " + message, Color.Firebrick);
        }

        /// <summary>
        /// Collects the checked methods in the fixed order USB, LAN, UART; with none checked the
        /// SDK is not called. The local set and the label change only when the SDK accepts, so
        /// after a rejection the warning check keeps using the previous set. string.Join prints
        /// enum names, such as 'USB, LAN'.
        /// </summary>
        private void ApplyConnectionMethods() {
            var methods = new List<ConnectionMethod>();
            if (_usbConnectionCheck.Checked) { methods.Add(ConnectionMethod.USB); }
            if (_lanConnectionCheck.Checked) { methods.Add(ConnectionMethod.LAN); }
            if (_uartConnectionCheck.Checked) { methods.Add(ConnectionMethod.UART); }
            if (methods.Count == 0) {
                LogSettingsPrerequisite("Apply Connection Methods", "Select at least one method.");
                return;
            }
            try {
                bool accepted = RetailerSettingManager.EnableConnectMethod(methods.ToArray());
                if (accepted) {
                    _enabledConnectionMethods.Clear();
                    foreach (ConnectionMethod method in methods) { _enabledConnectionMethods.Add(method); }
                    _enabledMethodsLabel.Text = "Enabled: " + string.Join(", ", methods);
                    _enabledMethodsLabel.ForeColor = Color.DarkGreen;
                }
                LogManagementResult("Apply Connection Methods", accepted, Parameter("Methods", string.Join(", ", methods)));
                AppendDiscovery("Connection methods: " + string.Join(", ", methods) + (accepted ? " applied." : " rejected.") + "\r\n");
            } catch (Exception error) {
                LogManagementError("Apply Connection Methods", error);
            }
        }

        private void StartDiscovery() {
            try {
                // HandleDiscoveredTerminals receives each snapshot. _discoveryStarted follows the
                // accepted flag, is cleared on an exception, and decides whether closing the form
                // stops discovery.
                bool accepted = RetailerSettingManager.StartDiscoverServices(HandleDiscoveredTerminals);
                _discoveryStarted = accepted;
                _discoveryStatusLabel.Text = accepted ? "Status: Running" : "Status: Start rejected";
                _discoveryStatusLabel.ForeColor = accepted ? Color.DarkGreen : Color.Firebrick;
                LogManagementResult("Start Discovery", accepted);
                AppendDiscovery(accepted ? "Discovery started.\r\n" : "Discovery start rejected.\r\n");
            } catch (Exception error) {
                _discoveryStarted = false;
                _discoveryStatusLabel.Text = "Status: Start failed";
                _discoveryStatusLabel.ForeColor = Color.Firebrick;
                LogManagementError("Start Discovery", error);
            }
        }

        private void StopDiscovery() {
            try {
                bool accepted = RetailerSettingManager.StopDiscoverServices();
                // The flag is cleared only when the stop is accepted; after a rejected or failed
                // stop it stays set, so closing the form tries again.
                if (accepted) { _discoveryStarted = false; }
                _discoveryStatusLabel.Text = accepted ? "Status: Stopped" : "Status: Stop rejected";
                _discoveryStatusLabel.ForeColor = accepted ? Color.DimGray : Color.Firebrick;
                LogManagementResult("Stop Discovery", accepted);
                AppendDiscovery(accepted ? "Discovery stopped.\r\n" : "Discovery stop rejected.\r\n");
            } catch (Exception error) {
                LogManagementError("Stop Discovery", error);
            }
        }

        /// <summary>
        /// Needs a selected terminal, even though ShowAllService takes no terminal.
        /// HandleTerminalServices stores the whole list, and the grid is filtered by
        /// _selectedTerminalSn.
        /// </summary>
        private void RefreshServices() {
            if (SelectedTerminal() == null) {
                LogSettingsPrerequisite("Refresh Services", "Select a discovered terminal first.");
                return;
            }
            try {
                bool accepted = RetailerSettingManager.ShowAllService(HandleTerminalServices);
                LogManagementResult("Refresh Services", accepted, Parameter("Terminal SN", _selectedTerminalSn));
                AppendDiscovery(accepted ? "Service refresh requested for terminal " + _selectedTerminalSn + ".\r\n" : "Service refresh rejected.\r\n");
            } catch (Exception error) {
                LogManagementError("Refresh Services", error, Parameter("Terminal SN", _selectedTerminalSn));
            }
        }

        /// <summary>
        /// Replaces the cached snapshot and refills both the terminal grid and the access-list
        /// source grid. The previous selection is found again by SN, ignoring case; if that
        /// terminal is gone, the selection is cleared. The suppress flag is reset in finally, so an
        /// exception during the rebuild cannot leave selection handling switched off.
        /// </summary>
        private void HandleDiscoveredTerminals(IReadOnlyList<DiscoveredTerminalInfo> terminals) {
            RunOnUiThread(delegate {
                string previousSelection = _selectedTerminalSn;
                _discoveredTerminals.Clear();
                if (terminals != null) { _discoveredTerminals.AddRange(terminals); }
                _suppressTerminalSelectionChanged = true;
                try {
                    _terminalGrid.Rows.Clear();
                    _accessDiscoveredGrid.Rows.Clear();
                    int selectedRow = -1;
                    foreach (DiscoveredTerminalInfo terminal in _discoveredTerminals) {
                        int rowIndex = _terminalGrid.Rows.Add(terminal.CommunicationType, terminal.Sn, terminal.Address, terminal.SerialPort, terminal.Model);
                        _terminalGrid.Rows[rowIndex].Tag = terminal;
                        if (!string.IsNullOrWhiteSpace(previousSelection) && string.Equals(terminal.Sn, previousSelection, StringComparison.OrdinalIgnoreCase)) { selectedRow = rowIndex; }
                        int accessRow = _accessDiscoveredGrid.Rows.Add(terminal.Sn, terminal.CommunicationType, DiscoveryEndpoint(terminal));
                        _accessDiscoveredGrid.Rows[accessRow].Tag = terminal;
                    }
                    _terminalGrid.ClearSelection();
                    if (selectedRow >= 0) {
                        _terminalGrid.Rows[selectedRow].Selected = true;
                        _terminalGrid.CurrentCell = _terminalGrid.Rows[selectedRow].Cells[0];
                    } else {
                        // The terminal left the snapshot, so the filtered service grid below
                        // empties as well.
                        _selectedTerminalSn = null;
                    }
                } finally { _suppressTerminalSelectionChanged = false; }
                UpdateSelectedTerminalDisplay();
                RenderFilteredServices();
                SetDiscoveryMessage(string.Format(CultureInfo.InvariantCulture, "[{0:yyyy-MM-dd HH:mm:ss}] Discovery snapshot: {1} terminal(s).\r\n", DateTime.Now, _discoveredTerminals.Count), Color.DimGray);
            });
        }

        /// <summary>
        /// Stores every service and shows only those for the selected terminal; the message gives
        /// both counts, for example 5 total and 2 shown.
        /// </summary>
        private void HandleTerminalServices(IReadOnlyList<TerminalServiceInfo> services) {
            RunOnUiThread(delegate {
                _terminalServices.Clear();
                if (services != null) { _terminalServices.AddRange(services); }
                int shown = RenderFilteredServices();
                SetDiscoveryMessage(string.Format(CultureInfo.InvariantCulture, "[{0:yyyy-MM-dd HH:mm:ss}] Service snapshot: {1} total, {2} shown for terminal {3}.\r\n", DateTime.Now, _terminalServices.Count, shown, string.IsNullOrWhiteSpace(_selectedTerminalSn) ? "none" : _selectedTerminalSn), Color.DimGray);
            });
        }

        /// <summary>
        /// Ignores changes that keep the same SN, compared ignoring case. A new selection first
        /// shows that terminal's cached services and then asks the SDK for a fresh list;
        /// deselecting only clears the grid.
        /// </summary>
        private void HandleTerminalSelectionChanged(object sender, EventArgs e) {
            if (_suppressTerminalSelectionChanged) { return; }
            DiscoveredTerminalInfo selected = SelectedTerminal();
            string newSelection = selected == null ? null : selected.Sn;
            if (string.Equals(_selectedTerminalSn, newSelection, StringComparison.OrdinalIgnoreCase)) { return; }
            _selectedTerminalSn = newSelection;
            UpdateSelectedTerminalDisplay();
            RenderFilteredServices();
            if (selected != null) { RefreshServices(); }
        }

        private void UpdateSelectedTerminalDisplay() {
            DiscoveredTerminalInfo terminal = SelectedTerminal();
            if (terminal == null) {
                _selectedTerminalLabel.Text = "1. Selected terminal: none";
                _selectedTerminalLabel.ForeColor = Color.DimGray;
            } else {
                _selectedTerminalLabel.Text = "1. Selected: " + terminal.Sn + "  |  " + terminal.CommunicationType + "  |  " + DiscoveryEndpoint(terminal);
                _selectedTerminalLabel.ForeColor = Color.DarkGreen;
            }
        }

        /// <summary>
        /// Clears and refills the service grid and returns how many rows it shows. A service
        /// without a type name shows its type code instead. No row is left selected, so Apply
        /// selected service needs an explicit click.
        /// </summary>
        private int RenderFilteredServices() {
            _serviceGrid.Rows.Clear();
            if (string.IsNullOrWhiteSpace(_selectedTerminalSn)) {
                _filteredServiceLabel.Text = "2. Select a terminal to view its services.";
                return 0;
            }
            List<TerminalServiceInfo> matches = _terminalServices.Where(service => string.Equals(service.Sn, _selectedTerminalSn, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (TerminalServiceInfo service in matches) {
                int row = _serviceGrid.Rows.Add(service.ServiceId, string.IsNullOrWhiteSpace(service.ServiceTypeName) ? service.ServiceTypeCode : service.ServiceTypeName, service.ServiceName);
                _serviceGrid.Rows[row].Tag = service;
            }
            _serviceGrid.ClearSelection();
            _filteredServiceLabel.Text = "2. " + matches.Count + " service(s) for " + _selectedTerminalSn;
            return matches.Count;
        }

        private DiscoveredTerminalInfo SelectedTerminal() {
            return _terminalGrid == null || _terminalGrid.SelectedRows.Count == 0 ? null : _terminalGrid.SelectedRows[0].Tag as DiscoveredTerminalInfo;
        }

        private TerminalServiceInfo SelectedService() {
            return _serviceGrid == null || _serviceGrid.SelectedRows.Count == 0 ? null : _serviceGrid.SelectedRows[0].Tag as TerminalServiceInfo;
        }

        /// <summary>
        /// LAN terminals are reached by Address and all others by SerialPort; a missing value
        /// becomes an empty string.
        /// </summary>
        private static string DiscoveryEndpoint(DiscoveredTerminalInfo terminal) {
            if (terminal == null) { return string.Empty; }
            return terminal.CommunicationType == TerminalCommunicationType.LAN ? terminal.Address ?? string.Empty : terminal.SerialPort ?? string.Empty;
        }

        /// <summary>
        /// SN-based destinations need no particular connection method, so requiredMethod is null
        /// and no warning is given.
        /// </summary>
        private void ApplySelectedTerminalDestination() {
            DiscoveredTerminalInfo terminal = SelectedTerminal();
            if (terminal == null || string.IsNullOrWhiteSpace(terminal.Sn)) {
                LogSettingsPrerequisite("Apply Discovered Terminal", "Select a terminal with an SN first.");
                return;
            }
            // The destination is built lazily inside ApplyGlobalDestination's try block, so an
            // exception from the factory is logged like any other failed call.
            ApplyGlobalDestination("Apply Discovered Terminal", "Terminal SN " + terminal.Sn, delegate { return Destinations.Terminal(terminal.Sn); }, null, Parameter("SN", terminal.Sn));
        }

        private void ApplySelectedServiceDestination() {
            TerminalServiceInfo service = SelectedService();
            if (service == null || string.IsNullOrWhiteSpace(service.ServiceId)) {
                LogSettingsPrerequisite("Apply Discovered Service", "Select a service first.");
                return;
            }
            ApplyGlobalDestination("Apply Discovered Service", "Service " + service.ServiceId + " on SN " + service.Sn, delegate { return Destinations.ServiceDestination(service.ServiceId, service.Sn); }, null, Parameter("Service ID", service.ServiceId), Parameter("SN", service.Sn));
        }

        /// <summary>
        /// Needs a LAN terminal whose Address splits into an IP and a port; other terminal types
        /// are refused here.
        /// </summary>
        private void ApplySelectedLanDestination() {
            DiscoveredTerminalInfo terminal = SelectedTerminal();
            string ip;
            string port;
            if (terminal == null || terminal.CommunicationType != TerminalCommunicationType.LAN || !TrySplitLanEndpoint(terminal.Address, out ip, out port)) {
                LogSettingsPrerequisite("Apply Discovered LAN", "Select a LAN terminal with an IP and port first.");
                return;
            }
            ApplyGlobalDestination("Apply Discovered LAN", "LAN " + ip + ":" + port, delegate { return Destinations.TerminalOnLan(ip, port); }, ConnectionMethod.LAN, Parameter("IP", ip), Parameter("Port", port), Parameter("SN", terminal.Sn));
        }

        private void ApplySelectedUsbDestination() {
            ApplySelectedSerialDestination(ConnectionMethod.USB);
        }

        private void ApplySelectedUartDestination() {
            ApplySelectedSerialDestination(ConnectionMethod.UART);
        }

        /// <summary>
        /// The USB and UART buttons both accept only terminals reported as Serial with a COM port;
        /// the method argument alone decides which destination is built and which route is checked.
        /// </summary>
        private void ApplySelectedSerialDestination(ConnectionMethod method) {
            DiscoveredTerminalInfo terminal = SelectedTerminal();
            if (terminal == null || terminal.CommunicationType != TerminalCommunicationType.Serial || string.IsNullOrWhiteSpace(terminal.SerialPort)) {
                LogSettingsPrerequisite("Apply Discovered " + method, "Select a Serial terminal with a COM port first.");
                return;
            }
            string com = terminal.SerialPort.Trim();
            ApplyGlobalDestination("Apply Discovered " + method, method + " " + com, delegate { return method == ConnectionMethod.USB ? Destinations.TerminalOnUsb(com) : Destinations.TerminalOnUart(com); }, method, Parameter("COM", com), Parameter("SN", terminal.Sn));
        }

        /// <summary>
        /// Splits at the last colon after trimming spaces and trailing semicolons, so 'HOST:1234;'
        /// gives 'HOST' and '1234'. No colon, or a colon first or last, returns false with empty
        /// outputs; a blank part also returns false. The port is not checked to be numeric.
        /// </summary>
        private static bool TrySplitLanEndpoint(string address, out string ip, out string port) {
            string endpoint = (address ?? string.Empty).Trim().TrimEnd(';');
            int colon = endpoint.LastIndexOf(':');
            if (colon <= 0 || colon == endpoint.Length - 1) {
                ip = string.Empty;
                port = string.Empty;
                return false;
            }
            ip = endpoint.Substring(0, colon);
            port = endpoint.Substring(colon + 1);
            return !string.IsNullOrWhiteSpace(ip) && !string.IsNullOrWhiteSpace(port);
        }

        /// <summary>
        /// Manual destinations use the trimmed text box values and never read the discovery grids.
        /// </summary>
        private void ApplyTerminalDestination() {
            string sn = _terminalSnText.Text.Trim();
            if (string.IsNullOrWhiteSpace(sn)) {
                LogSettingsPrerequisite("Apply Terminal Destination", "Enter a terminal SN first.");
                return;
            }
            ApplyGlobalDestination("Apply Terminal Destination", "Terminal SN " + sn, delegate { return Destinations.Terminal(sn); }, null, Parameter("SN", sn));
        }

        /// <summary>
        /// A blank SN selects the one-argument ServiceDestination overload, and the logged SN
        /// parameter is then empty.
        /// </summary>
        private void ApplyServiceDestination() {
            string serviceId = _serviceIdText.Text.Trim();
            string sn = _serviceSnText.Text.Trim();
            if (string.IsNullOrWhiteSpace(serviceId)) {
                LogSettingsPrerequisite("Apply Service Destination", "Enter a service ID first.");
                return;
            }
            string description = string.IsNullOrWhiteSpace(sn) ? "Service " + serviceId : "Service " + serviceId + " on SN " + sn;
            ApplyGlobalDestination("Apply Service Destination", description, delegate { return string.IsNullOrWhiteSpace(sn) ? Destinations.ServiceDestination(serviceId) : Destinations.ServiceDestination(serviceId, sn); }, null, Parameter("Service ID", serviceId), Parameter("SN", sn));
        }

        /// <summary>
        /// IP and port are passed on as text without format checks; the SDK's answer decides
        /// whether they are accepted.
        /// </summary>
        private void ApplyLanDestination() {
            string ip = _lanIpText.Text.Trim();
            string port = _lanPortText.Text.Trim();
            if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(port)) {
                LogSettingsPrerequisite("Apply LAN Destination", "Enter both an IP address and port.");
                return;
            }
            ApplyGlobalDestination("Apply LAN Destination", "LAN " + ip + ":" + port, delegate { return Destinations.TerminalOnLan(ip, port); }, ConnectionMethod.LAN, Parameter("IP", ip), Parameter("Port", port));
        }

        private void ApplyUsbDestination() {
            string com = _usbComText.Text.Trim();
            if (string.IsNullOrWhiteSpace(com)) {
                LogSettingsPrerequisite("Apply USB Destination", "Enter a USB COM port first.");
                return;
            }
            ApplyGlobalDestination("Apply USB Destination", "USB " + com, delegate { return Destinations.TerminalOnUsb(com); }, ConnectionMethod.USB, Parameter("COM", com));
        }

        /// <summary>
        /// No COM port is given, so the parameterless TerminalOnUsb is used; the log records 'AUTO'
        /// for it.
        /// </summary>
        private void ApplyAutomaticUsbDestination() {
            ApplyGlobalDestination("Apply Automatic USB Destination", "USB AUTO", delegate { return Destinations.TerminalOnUsb(); }, ConnectionMethod.USB, Parameter("COM", "AUTO"));
        }

        private void ApplyUartDestination() {
            string com = _uartComText.Text.Trim();
            if (string.IsNullOrWhiteSpace(com)) {
                LogSettingsPrerequisite("Apply UART Destination", "Enter a UART COM port first.");
                return;
            }
            ApplyGlobalDestination("Apply UART Destination", "UART " + com, delegate { return Destinations.TerminalOnUart(com); }, ConnectionMethod.UART, Parameter("COM", com));
        }

        /// <summary>
        /// Shared path of every destination button: warn if the route's method was not last
        /// applied, build and send the destination, update the labels only on acceptance, and log
        /// the outcome. A rejected destination leaves the previous description in place.
        /// </summary>
        private void ApplyGlobalDestination(string operation, string description, Func<Destination> destinationFactory, ConnectionMethod? requiredMethod, params KeyValuePair<string, string>[] parameters) {
            WarnIfConnectionMethodDisabled(operation, requiredMethod);
            try {
                bool accepted = RetailerSettingManager.Destination(destinationFactory());
                if (accepted) { SetCurrentDestination(description); }
                LogManagementResult(operation, accepted, parameters);
            } catch (Exception error) {
                LogManagementError(operation, error, parameters);
            }
        }

        // Enabled connection methods are never changed here; if the route is not in the last
        // applied set, warn and still attempt the destination operation.
        private void WarnIfConnectionMethodDisabled(string operation, ConnectionMethod? requiredMethod) {
            // Terminal and service destinations pass null and are never checked.
            if (!requiredMethod.HasValue || _enabledConnectionMethods.Contains(requiredMethod.Value)) { return; }
            string warning = "Warning: " + operation + " uses " + requiredMethod.Value + ", which is not in the connection-method set last applied by this demo. The destination will be attempted without changing enabled methods.";
            AppendResult(warning + "\r\n");
            SetSettingsStatus(warning, Color.DarkOrange);
        }

        /// <summary>
        /// Casts the combo index straight to RememberStrategy, which relies on the item order set
        /// when the combo was built.
        /// </summary>
        private void ApplyRememberStrategy() {
            RememberStrategy strategy = (RememberStrategy)_rememberStrategyCombo.SelectedIndex;
            try {
                bool accepted = RetailerSettingManager.ChooseRememberStrategy(strategy);
                LogManagementResult("Apply Remember Strategy", accepted, Parameter("Strategy", _rememberStrategyCombo.SelectedItem));
            } catch (Exception error) {
                LogManagementError("Apply Remember Strategy", error);
            }
        }

        /// <summary>
        /// Asks for confirmation first; Cancel or closing the dialog sends nothing to the SDK.
        /// </summary>
        private void ClearRememberedOptions() {
            if (MessageBox.Show(this, "Clear all remembered destination options?", "SaleSystemDemo", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) { return; }
            try {
                bool accepted = RetailerSettingManager.ClearRememberOptions(ServiceTypes.ALL);
                LogManagementResult("Clear All Remembered Options", accepted);
            } catch (Exception error) {
                LogManagementError("Clear All Remembered Options", error);
            }
        }

        /// <summary>
        /// The logged result only says whether the request was accepted. The list arrives later in
        /// the callback, which rebuilds the grid on the UI thread. Add and Remove call this after
        /// an accepted change, so the grid follows the SDK's list rather than a local edit.
        /// </summary>
        private void RefreshAccessList() {
            try {
                bool accepted = RetailerSettingManager.GetDeviceAccessList(delegate(IReadOnlyList<WhiteDeviceInfo> devices) {
                    RunOnUiThread(delegate {
                        _accessGrid.Rows.Clear();
                        foreach (WhiteDeviceInfo device in devices) {
                            int row = _accessGrid.Rows.Add(device.sn);
                            _accessGrid.Rows[row].Tag = device;
                        }
                        _accessGrid.ClearSelection();
                    });
                });
                LogManagementResult("Refresh Device Access List", accepted);
            } catch (Exception error) {
                LogManagementError("Refresh Device Access List", error);
            }
        }

        private void AddAccessDevice() {
            AddAccessDevice(_accessSnText.Text.Trim(), "manual entry");
        }

        /// <summary>
        /// Uses the selection in the cached grid on the Device Access tab, not the discovery tab's
        /// selection.
        /// </summary>
        private void AddSelectedDiscoveredAccessDevice() {
            DiscoveredTerminalInfo terminal = _accessDiscoveredGrid.SelectedRows.Count == 0 ? null : _accessDiscoveredGrid.SelectedRows[0].Tag as DiscoveredTerminalInfo;
            if (terminal == null) {
                LogSettingsPrerequisite("Add Device Access", "Select a cached discovered terminal first.");
                return;
            }
            AddAccessDevice(terminal.Sn, "discovered terminal");
        }

        /// <summary>
        /// Both add paths end here, sending one device per call; a blank SN is refused before the
        /// SDK is called.
        /// </summary>
        private void AddAccessDevice(string sn, string source) {
            if (string.IsNullOrWhiteSpace(sn)) {
                LogSettingsPrerequisite("Add Device Access", "Enter or select a terminal SN first.");
                return;
            }
            try {
                var devices = new List<WhiteDeviceInfo> { new WhiteDeviceInfo(sn) };
                bool accepted = RetailerSettingManager.AddDeviceAccessList(devices);
                LogManagementResult("Add Device Access", accepted, Parameter("SN", sn), Parameter("Source", source));
                if (accepted) { RefreshAccessList(); }
            } catch (Exception error) {
                LogManagementError("Add Device Access", error, Parameter("SN", sn));
            }
        }

        /// <summary>
        /// Removes exactly the device object the grid row came from, as returned by the last
        /// refresh.
        /// </summary>
        private void RemoveSelectedAccessDevice() {
            if (_accessGrid.SelectedRows.Count == 0) {
                LogSettingsPrerequisite("Remove Device Access", "Select an access-list entry first.");
                return;
            }
            WhiteDeviceInfo selected = (WhiteDeviceInfo)_accessGrid.SelectedRows[0].Tag;
            try {
                var devices = new List<WhiteDeviceInfo> { selected };
                bool accepted = RetailerSettingManager.RemoveDeviceAccessList(devices);
                LogManagementResult("Remove Device Access", accepted, Parameter("SN", selected.sn));
                if (accepted) { RefreshAccessList(); }
            } catch (Exception error) {
                LogManagementError("Remove Device Access", error, Parameter("SN", selected.sn));
            }
        }

        // Operation entry points. Each returns after StartAsyncExchange; SDK result callbacks update the UI later.
        private void StartPayment() {
            // Pattern shared by every Start method: make a fresh reference once, so the logged and
            // sent values match, log the parameters, build the request, start the exchange and
            // record its ID. An exception before an ID exists goes to HandleOperationError with
            // fromCallback false.
            string reference = DemoDefaults.NextTransactionReference();
            // The listed values are what the log shows; the request itself is built by
            // DemoOperationParameters.Payment from the same reference.
            if (!TryBeginOperation("Payment",
                Parameter("Requested Amount", DemoDefaults.PaymentAmount),
                Parameter("Total Amount", DemoDefaults.PaymentAmount),
                Parameter("Currency", DemoDefaults.Currency),
                Parameter("Transaction Reference", reference),
                Parameter("Transaction Type", TransactionType.sale),
                Parameter("Cash Back", DemoDefaults.PaymentCashBack),
                Parameter("Gratuity", DemoDefaults.PaymentGratuity),
                Parameter("Card Entry Mode", CardDataReadingCode.ContactlessICC),
                Parameter("Run In Background", true),
                Parameter("Sale Items", 3))) {
                return;
            }
            try {
                PaymentParam parameter = DemoOperationParameters.Payment(reference);
                PaymentExchange exchange = RetailerManager.ProvideFinancialService().NewPaymentExchange(parameter);
                RecordExchangeStarted("Payment", exchange.StartAsyncExchange(HandlePaymentResult, HandlePaymentError));
            } catch (Exception error) {
                HandleOperationError("Payment", -1, error.Message, false);
            }
        }

        /// <summary>
        /// Payment is the only handler here that checks EndFlag. Callbacks before the final one are
        /// shown as intermediate results and leave the row open. The final one completes the row
        /// and, on success, stores its reference as the latest financial one but not as a PreAuth.
        /// </summary>
        private void HandlePaymentResult(PaymentResult result) {
            if (!result.EndFlag) {
                RecordIntermediateOperation("Payment", result, DemoLogFormatter.FormatFinancialResult(result));
                return;
            }
            CompleteFinancialOperation("Payment", result, () => RememberFinancialReference(result, false));
        }

        private void HandlePaymentError(int code, string message) {
            HandleOperationError("Payment", code, message);
        }

        private void StartPreAuth() {
            string reference = DemoDefaults.NextTransactionReference();
            if (!TryBeginOperation("PreAuth",
                Parameter("Total Amount", DemoDefaults.PreAuthAmount),
                Parameter("Currency", DemoDefaults.Currency),
                Parameter("Transaction Reference", reference),
                Parameter("Transaction Type", TransactionType.preAuth),
                Parameter("Gratuity", DemoDefaults.FinancialGratuity),
                Parameter("Card Brand", "UNIONPAY"),
                Parameter("Card Entry Mode", CardDataReadingCode.ContactlessICC))) {
                return;
            }
            try {
                PreAuthParam parameter = DemoOperationParameters.PreAuth(reference);
                PreAuthExchange exchange = RetailerManager.ProvideFinancialService().NewPreAuthExchange(parameter);
                RecordExchangeStarted("PreAuth", exchange.StartAsyncExchange(HandlePreAuthResult, HandlePreAuthError));
            } catch (Exception error) {
                HandleOperationError("PreAuth", -1, error.Message, false);
            }
        }

        /// <summary>
        /// A successful PreAuth is stored as both the latest financial reference and the latest
        /// PreAuth, and PreAuth Completion needs the latter.
        /// </summary>
        private void HandlePreAuthResult(PreAuthResult result) {
            CompleteFinancialOperation("PreAuth", result, () => RememberFinancialReference(result, true));
        }

        private void HandlePreAuthError(int code, string message) {
            HandleOperationError("PreAuth", code, message);
        }

        /// <summary>
        /// Refuses to start without a stored PreAuth and adds a Not started row instead; the
        /// completion refers to the stored reference and date/time.
        /// </summary>
        private void StartPreAuthCompletion() {
            FinancialReference preAuth = _state.LatestPreAuth;
            if (preAuth == null) {
                LogPrerequisite("PreAuth Completion", "No compatible successful PreAuth is available.");
                return;
            }
            string reference = DemoDefaults.NextTransactionReference();
            if (!TryBeginOperation("PreAuth Completion",
                Parameter("Total Amount", DemoDefaults.PreAuthAmount),
                Parameter("Currency", DemoDefaults.Currency),
                Parameter("Gratuity", DemoDefaults.FinancialGratuity),
                Parameter("Transaction Reference", reference),
                Parameter("Original Transaction Reference", preAuth.TransactionReference),
                Parameter("Original Transaction Date Time", preAuth.TransactionDateTime))) {
                return;
            }
            try {
                PreAuthCompletionParam parameter = DemoOperationParameters.PreAuthCompletion(reference, preAuth);
                PreAuthCompletionExchange exchange = RetailerManager.ProvideFinancialService().NewPreAuthCompletionExchange(parameter);
                RecordExchangeStarted("PreAuth Completion", exchange.StartAsyncExchange(HandlePreAuthCompletionResult, HandlePreAuthCompletionError));
            } catch (Exception error) {
                HandleOperationError("PreAuth Completion", -1, error.Message, false);
            }
        }

        private void HandlePreAuthCompletionResult(PreAuthCompletionResult result) {
            CompleteFinancialOperation("PreAuth Completion", result);
        }

        private void HandlePreAuthCompletionError(int code, string message) {
            HandleOperationError("PreAuth Completion", code, message);
        }

        /// <summary>
        /// Refund, Reversal and Auth Adjustment all need the latest successful Payment or PreAuth
        /// from RequireLatestFinancial. Their own results do not replace that reference, so
        /// repeated refunds point at the same original.
        /// </summary>
        private void StartRefund() {
            FinancialReference original = RequireLatestFinancial("Refund");
            if (original == null) { return; }
            string reference = DemoDefaults.NextTransactionReference();
            if (!TryBeginOperation("Refund",
                Parameter("Total Amount", DemoDefaults.RefundAmount),
                Parameter("Currency", DemoDefaults.Currency),
                Parameter("Gratuity", DemoDefaults.FinancialGratuity),
                Parameter("Transaction Reference", reference),
                Parameter("Original Transaction Reference", original.TransactionReference),
                Parameter("Original Transaction Date Time", original.TransactionDateTime))) {
                return;
            }
            try {
                RefundParam parameter = DemoOperationParameters.Refund(reference, original);
                RefundExchange exchange = RetailerManager.ProvideFinancialService().NewRefundExchange(parameter);
                RecordExchangeStarted("Refund", exchange.StartAsyncExchange(HandleRefundResult, HandleRefundError));
            } catch (Exception error) {
                HandleOperationError("Refund", -1, error.Message, false);
            }
        }

        private void HandleRefundResult(RefundResult result) {
            CompleteFinancialOperation("Refund", result);
        }

        private void HandleRefundError(int code, string message) {
            HandleOperationError("Refund", code, message);
        }

        /// <summary>
        /// Same dependency as Refund; the reason code is fixed to customer cancellation.
        /// </summary>
        private void StartReversal() {
            FinancialReference original = RequireLatestFinancial("Reversal");
            if (original == null) { return; }
            string reference = DemoDefaults.NextTransactionReference();
            if (!TryBeginOperation("Reversal",
                Parameter("Currency", DemoDefaults.Currency),
                Parameter("Transaction Reference", reference),
                Parameter("Original Transaction Reference", original.TransactionReference),
                Parameter("Original Transaction Date Time", original.TransactionDateTime),
                Parameter("Reason", ReversalReasonCode.customerCancellation))) {
                return;
            }
            try {
                ReversalParam parameter = DemoOperationParameters.Reversal(reference, original);
                ReversalExchange exchange = RetailerManager.ProvideFinancialService().NewReversalExchange(parameter);
                RecordExchangeStarted("Reversal", exchange.StartAsyncExchange(HandleReversalResult, HandleReversalError));
            } catch (Exception error) {
                HandleOperationError("Reversal", -1, error.Message, false);
            }
        }

        private void HandleReversalResult(ReversalResult result) {
            CompleteFinancialOperation("Reversal", result);
        }

        private void HandleReversalError(int code, string message) {
            HandleOperationError("Reversal", code, message);
        }

        /// <summary>
        /// Adjusts the latest Payment or PreAuth reference, logged with the capture amount
        /// qualifier.
        /// </summary>
        private void StartAuthAdjustment() {
            FinancialReference original = RequireLatestFinancial("Auth Adjustment");
            if (original == null) { return; }
            string reference = DemoDefaults.NextTransactionReference();
            if (!TryBeginOperation("Auth Adjustment",
                Parameter("Total Amount", DemoDefaults.AdjustmentAmount),
                Parameter("Currency", DemoDefaults.Currency),
                Parameter("Gratuity", DemoDefaults.FinancialGratuity),
                Parameter("Transaction Reference", reference),
                Parameter("Original Transaction Reference", original.TransactionReference),
                Parameter("Original Transaction Date Time", original.TransactionDateTime),
                Parameter("Amount Qualifier", TypeOfAmountCode.capture))) {
                return;
            }
            try {
                AuthAdjustmentParam parameter = DemoOperationParameters.AuthAdjustment(reference, original);
                AuthAdjustmentExchange exchange = RetailerManager.ProvideFinancialService().NewAuthAdjustmentExchange(parameter);
                RecordExchangeStarted("Auth Adjustment", exchange.StartAsyncExchange(HandleAuthAdjustmentResult, HandleAuthAdjustmentError));
            } catch (Exception error) {
                HandleOperationError("Auth Adjustment", -1, error.Message, false);
            }
        }

        private void HandleAuthAdjustmentResult(AuthAdjustmentResult result) {
            CompleteFinancialOperation("Auth Adjustment", result);
        }

        private void HandleAuthAdjustmentError(int code, string message) {
            HandleOperationError("Auth Adjustment", code, message);
        }

        /// <summary>
        /// Needs no earlier transaction; every logged value is a fixed demo default.
        /// </summary>
        private void StartBalanceInquiry() {
            if (!TryBeginOperation("Balance Inquiry",
                Parameter("Account Reference", "CHECKING-001"),
                Parameter("Account Type", CardAccountTypeCode.credit),
                Parameter("Cashier", DemoDefaults.AlternateCashierId),
                Parameter("Merchant", DemoDefaults.BalanceMerchantName))) {
                return;
            }
            try {
                BalanceInquiryParam parameter = DemoOperationParameters.BalanceInquiry();
                BalanceInquiryExchange exchange = RetailerManager.ProvideFinancialService().NewBalanceInquiryExchange(parameter);
                RecordExchangeStarted("Balance Inquiry", exchange.StartAsyncExchange(HandleBalanceInquiryResult, HandleBalanceInquiryError));
            } catch (Exception error) {
                HandleOperationError("Balance Inquiry", -1, error.Message, false);
            }
        }

        private void HandleBalanceInquiryResult(BalanceInquiryResult result) {
            CompleteFinancialOperation("Balance Inquiry", result);
        }

        private void HandleBalanceInquiryError(int code, string message) {
            HandleOperationError("Balance Inquiry", code, message);
        }

        private void StartCardAcquisition() {
            string reference = DemoDefaults.NextTransactionReference();
            if (!TryBeginOperation("Card Acquisition",
                Parameter("Transaction Reference", reference),
                Parameter("Cashier", DemoDefaults.AlternateCashierId))) {
                return;
            }
            try {
                CardAcquisitionParam parameter = DemoOperationParameters.CardAcquisition(reference);
                CardAcquisitionExchange exchange = RetailerManager.ProvideFinancialService().NewCardAcquisitionExchange(parameter);
                RecordExchangeStarted("Card Acquisition", exchange.StartAsyncExchange(HandleCardAcquisitionResult, HandleCardAcquisitionError));
            } catch (Exception error) {
                HandleOperationError("Card Acquisition", -1, error.Message, false);
            }
        }

        /// <summary>
        /// The acquisition details are added to the row as extra text after the standard result.
        /// </summary>
        private void HandleCardAcquisitionResult(CardAcquisitionResult result) {
            string extra = string.Format(CultureInfo.InvariantCulture, "Card acquisition:\r\n  Transaction Reference: {0}\r\n  Masked PAN: {1}\r\n  Card Brand: {2}\r\n  Transaction Date Time: {3}\r\n", result.TransactionReference, result.MaskedPAN, result.CardBrand, result.TransactionDateTime);
            CompleteOperation("Card Acquisition", result, null, extra);
        }

        private void HandleCardAcquisitionError(int code, string message) {
            HandleOperationError("Card Acquisition", code, message);
        }

        private void StartReconciliation() {
            if (!TryBeginOperation("Reconciliation",
                Parameter("Reconciliation Type", ReconciliationTypeCode.eodForDateAndTime),
                Parameter("Acquirer", DemoDefaults.AcquirerId),
                Parameter("POI Reconciliation ID", "00001"))) {
                return;
            }
            try {
                ReconciliationParam parameter = DemoOperationParameters.Reconciliation();
                ReconciliationExchange exchange = RetailerManager.ProvideFinancialService().NewReconciliationExchange(parameter);
                RecordExchangeStarted("Reconciliation", exchange.StartAsyncExchange(HandleReconciliationResult, HandleReconciliationError));
            } catch (Exception error) {
                HandleOperationError("Reconciliation", -1, error.Message, false);
            }
        }

        private void HandleReconciliationResult(ReconciliationResult result) {
            // A null totals list is shown as 0 sets.
            string extra = string.Format(CultureInfo.InvariantCulture, "Reconciliation:\r\n  POI Reconciliation ID: {0}\r\n  Transaction Reference: {1}\r\n  Transaction Date Time: {2}\r\n  Totals Sets: {3}\r\n", result.PoiReconciliationIdentification, result.TransactionReference, result.TransactionDateTime, result.TransTotalsSets == null ? 0 : result.TransTotalsSets.Count);
            CompleteOperation("Reconciliation", result, null, extra);
        }

        private void HandleReconciliationError(int code, string message) {
            HandleOperationError("Reconciliation", code, message);
        }

        /// <summary>
        /// Returns the stored reference, or logs a Not started row and returns null, which makes
        /// the caller stop.
        /// </summary>
        private FinancialReference RequireLatestFinancial(string operation) {
            FinancialReference latest = _state.LatestFinancial;
            if (latest != null) { return latest; }
            LogPrerequisite(operation, "No compatible successful Payment or PreAuth is available.");
            return null;
        }

        /// <summary>
        /// Runs only as a success action. Both reference and date/time are required, because later
        /// Completion, Refund, Reversal and Adjustment requests send them as the original
        /// transaction; otherwise the stored references stay unchanged and a note is written. The
        /// Exchange ID is kept so Message Status can tell whether it belongs to the latest business
        /// exchange.
        /// </summary>
        private void RememberFinancialReference(BaseFinancialResult result, bool isPreAuth) {
            if (string.IsNullOrWhiteSpace(result.TransactionReference) || string.IsNullOrWhiteSpace(result.TransactionDateTime)) {
                AppendResultCore("Dependency state was not updated because the successful result did not contain both transaction reference and date/time.\r\n");
                AppendTransactionDetail(result.ExchangeIdentification, "Dependency state was not updated because the successful result did not contain both transaction reference and date/time.\r\n");
                return;
            }
            var reference = new FinancialReference(result.TransactionReference, result.TransactionDateTime, result.ExchangeIdentification);
            _state.LatestFinancial = reference;
            if (isPreAuth) { _state.LatestPreAuth = reference; }
        }

        private void StartTransmission() {
            // Message Length is the UTF-8 byte count, so a non-ASCII character counts as more than
            // one.
            byte[] message = Encoding.UTF8.GetBytes(DemoDefaults.TransmissionMessage);
            if (!TryBeginOperation("Transmission",
                Parameter("Destination Address", DemoDefaults.TransmissionAddress),
                Parameter("Message Length", message.Length),
                Parameter("Maximum Transmission Time", 60),
                Parameter("Maximum Waiting Time", 60))) {
                return;
            }
            try {
                TransmissionParam parameter = DemoOperationParameters.Transmission();
                TransmissionExchange exchange = RetailerManager.ProvideDeviceService().NewTransmissionExchange(parameter);
                RecordExchangeStarted("Transmission", exchange.StartAsyncExchange(HandleTransmissionResult, HandleTransmissionError));
            } catch (Exception error) {
                HandleOperationError("Transmission", -1, error.Message, false);
            }
        }

        private void HandleTransmissionResult(TransmissionResult result) {
            string extra = string.Format(CultureInfo.InvariantCulture, "Transmission:\r\n  Received Message Length: {0}\r\n", string.IsNullOrEmpty(result.ReceivedMessage) ? 0 : result.ReceivedMessage.Length);
            CompleteOperation("Transmission", result, null, extra);
        }

        private void HandleTransmissionError(int code, string message) {
            HandleOperationError("Transmission", code, message);
        }

        private void StartPrint() {
            // The receipt content is built from the latest financial reference, which is null
            // before any successful Payment or PreAuth; the log shows only the length of the hex
            // text.
            string content = DemoOperationParameters.BuildPrintEscHex(_state.LatestFinancial);
            if (!TryBeginOperation("Print",
                Parameter("Format", "ESC"),
                Parameter("Content", "Original Demo merchant receipt"),
                Parameter("ESC Hex Length", content.Length))) {
                return;
            }
            try {
                PrintParam parameter = DemoOperationParameters.Print(content);
                PrintExchange exchange = RetailerManager.ProvideDeviceService().NewPrintExchange(parameter);
                RecordExchangeStarted("Print", exchange.StartAsyncExchange(HandlePrintResult, HandlePrintError));
            } catch (Exception error) {
                HandleOperationError("Print", -1, error.Message, false);
            }
        }

        private void HandlePrintResult(PrintResult result) {
            CompleteOperation("Print", result);
        }

        private void HandlePrintError(int code, string message) {
            HandleOperationError("Print", code, message);
        }

        private void StartDisplay() {
            // A new message is taken on each click and logged in full.
            string content = DemoDefaults.NextDisplayMessage();
            if (!TryBeginOperation("Display",
                Parameter("Format", OutputFormatCode.PlainText),
                Parameter("Destination", ReceiptOutputTarget.CustomerDisplay),
                Parameter("Minimum Display Time", 30),
                Parameter("Response Required", true),
                Parameter("Content", content))) {
                return;
            }
            try {
                DisplayParam parameter = DemoOperationParameters.Display(content);
                DisplayExchange exchange = RetailerManager.ProvideDeviceService().NewDisplayExchange(parameter);
                RecordExchangeStarted("Display", exchange.StartAsyncExchange(HandleDisplayResult, HandleDisplayError));
            } catch (Exception error) {
                HandleOperationError("Display", -1, error.Message, false);
            }
        }

        private void HandleDisplayResult(DisplayResult result) {
            string extra = string.Format(CultureInfo.InvariantCulture, "Display:\r\n  Output Count: {0}\r\n", result.OutputResults == null ? 0 : result.OutputResults.Count);
            CompleteOperation("Display", result, null, extra);
        }

        private void HandleDisplayError(int code, string message) {
            HandleOperationError("Display", code, message);
        }

        private void StartNfcTag() {
            // Logged with a fixed detect count and waiting time; the request itself comes from
            // DemoOperationParameters.NfcTag.
            if (!TryBeginOperation("NFC Tag",
                Parameter("Message Content", DemoDefaults.NfcMessage),
                Parameter("Detect Count", 1),
                Parameter("Maximum Waiting Time", 0))) {
                return;
            }
            try {
                NFCTagParam parameter = DemoOperationParameters.NfcTag();
                NFCTagExchange exchange = RetailerManager.ProvideDeviceService().NewNFCTagExchange(parameter);
                RecordExchangeStarted("NFC Tag", exchange.StartAsyncExchange(HandleNfcTagResult, HandleNfcTagError));
            } catch (Exception error) {
                HandleOperationError("NFC Tag", -1, error.Message, false);
            }
        }

        private void HandleNfcTagResult(NFCTagResult result) {
            string extra = string.Format(CultureInfo.InvariantCulture, "NFC Tag:\r\n  Detect Count: {0}\r\n", result.DetectCount);
            CompleteOperation("NFC Tag", result, null, extra);
        }

        private void HandleNfcTagError(int code, string message) {
            HandleOperationError("NFC Tag", code, message);
        }

        /// <summary>
        /// Asks about the latest business exchange. Its original transaction reference is the
        /// stored financial one only when that belongs to the same Exchange ID, compared ignoring
        /// case; otherwise a fresh reference is made. The start is recorded as non-business.
        /// </summary>
        private void StartMessageStatus() {
            string originalExchangeId = _state.LatestBusinessExchangeId;
            if (string.IsNullOrWhiteSpace(originalExchangeId)) {
                LogPrerequisite("Message Status", "No business exchange identification is available.");
                return;
            }
            string originalTransactionReference = _state.LatestFinancial != null
                && string.Equals(_state.LatestFinancial.ExchangeId, originalExchangeId, StringComparison.OrdinalIgnoreCase)
                ? _state.LatestFinancial.TransactionReference : DemoDefaults.NextTransactionReference();
            if (!TryBeginOperation("Message Status",
                Parameter("Original Exchange ID", originalExchangeId),
                Parameter("Original Transaction Reference", originalTransactionReference),
                Parameter("Initiating Party", DemoDefaults.InitiatingPartyId),
                Parameter("Receipt Reprint", true),
                Parameter("Original Transaction Type", TransactionType.sale))) {
                return;
            }
            try {
                MessageStatusExchange exchange = RetailerManager.ProvideSystemService().NewMessageStatusExchange(
                    DemoOperationParameters.MessageStatus(originalExchangeId, originalTransactionReference));
                RecordExchangeStarted("Message Status", exchange.StartAsyncExchange(HandleMessageStatusResult, HandleMessageStatusError), false);
            } catch (Exception error) {
                HandleOperationError("Message Status", -1, error.Message, false);
            }
        }

        private void HandleMessageStatusResult(MessageStatusResult result) {
            string extra = string.Format(CultureInfo.InvariantCulture, "Message status:\r\n  Original Exchange ID: {0}\r\n  Payment Result: {1}\r\n  Refund Result: {2}\r\n  Reversal Result: {3}\r\n  PreAuth Result: {4}\r\n", result.OrgExchangeIdentification, result.PaymentResult, result.RefundResult, result.ReversalResult, result.PreAuthResult);
            CompleteOperation("Message Status", result, null, extra);
        }

        private void HandleMessageStatusError(int code, string message) {
            HandleOperationError("Message Status", code, message);
        }

        /// <summary>
        /// Targets the latest business exchange, whatever its current state. The one-active-Abort
        /// rule comes from UpdateOperationButtons disabling the button.
        /// </summary>
        private void StartAbort() {
            ExchangeActivity target = _state.FindById(_state.LatestBusinessExchangeId);
            if (target == null) {
                LogPrerequisite("Abort", "No business exchange is available.");
                return;
            }
            if (!TryBeginOperation("Abort",
                Parameter("Target Operation", target.Operation),
                Parameter("Target State", target.State),
                Parameter("Original Exchange ID", target.ExchangeId),
                Parameter("Reason", "Customer Abort"))) {
                return;
            }
            try {
                // This is set before StartAsyncExchange. A result whose Exchange ID is not in the
                // map can still find its target through the fallback.
                _latestAbortTargetId = target.ExchangeId;
                AbortParam parameter = DemoOperationParameters.Abort(target.ExchangeId);
                string abortExchangeId = RetailerManager.ProvideSystemService().NewAbortExchange(parameter)
                    .StartAsyncExchange(HandleAbortResult, HandleAbortError);
                if (RecordExchangeStarted("Abort", abortExchangeId, false)) {
                    // Correlate the abort ACK with the target snapshot before Complete may clear the grid.
                    _abortTargetsByExchangeId[abortExchangeId] = target.ExchangeId;
                }
            } catch (Exception error) {
                HandleOperationError("Abort", -1, error.Message, false);
            }
        }

        /// <summary>
        /// Finds the target in this order: the result's own ID, else the latest active Abort row's
        /// ID, then the map entry for that ID, else the last StartAbort target. The map entry and
        /// the fallback are then cleared, so a later Abort cannot pick up this target through them.
        /// CompleteOperation runs inline here, because this code already runs on the UI thread.
        /// </summary>
        private void HandleAbortResult(AbortResult result) {
            // Abort callbacks come on SDK worker threads. The target map and state are touched
            // only on the UI thread, after StartAbort has stored the mapping.
            RunOnUiThread(delegate {
                string abortExchangeId = result == null ? string.Empty : result.ExchangeIdentification;
                if (string.IsNullOrWhiteSpace(abortExchangeId)) {
                    // Fall back to the latest active Abort row when the result omits the Exchange ID.
                    ExchangeActivity latestAbort = _state.FindLatestActive("Abort", false);
                    if (latestAbort != null) { abortExchangeId = latestAbort.ExchangeId; }
                }
                string targetExchangeId = null;
                if (!string.IsNullOrWhiteSpace(abortExchangeId)) { _abortTargetsByExchangeId.TryGetValue(abortExchangeId, out targetExchangeId); }
                if (string.IsNullOrWhiteSpace(targetExchangeId)) { targetExchangeId = _latestAbortTargetId; }
                if (!string.IsNullOrWhiteSpace(abortExchangeId)) { _abortTargetsByExchangeId.Remove(abortExchangeId); }
                _latestAbortTargetId = null;
                // Success means SDK primitive accepted the ACK; target may already have finished/aborted.
                CompleteOperation("Abort", result, () => RecordAcceptedAbortTarget(targetExchangeId, abortExchangeId));
            });
        }

        /// <summary>
        /// Only an active target is turned into Aborted; an ended target keeps its state and gets a
        /// note instead, so a Payment already Completed stays Completed. A target that DemoState
        /// does not know is ignored.
        /// </summary>
        private void RecordAcceptedAbortTarget(string targetExchangeId, string abortExchangeId) {
            ExchangeActivity target = _state.FindById(targetExchangeId);
            if (target == null) { return; }
            string text;
            if (target.IsActive && _state.MarkFinished(targetExchangeId, "Aborted", "Abort accepted by SDK control Exchange " + abortExchangeId)) {
                text = "Abort accepted; active target marked Aborted: " + targetExchangeId + ".\r\n";
            } else {
                text = "Abort accepted for ended target " + targetExchangeId + "; original state preserved: " + target.State + ".\r\n";
                // The note goes into DemoState's detail for the target as well as onto its row
                // below.
                _state.AppendDetail(targetExchangeId, text);
            }
            AppendResultCore(text);
            AppendTransactionDetail(targetExchangeId, text);
        }

        /// <summary>
        /// Clears the mapping of the newest active Abort before HandleOperationError marks that
        /// same row Failed, because the error carries no Exchange ID.
        /// </summary>
        private void HandleAbortError(int code, string message) {
            // Marshalled to the UI thread like HandleAbortResult.
            RunOnUiThread(delegate {
                ExchangeActivity latestAbort = _state.FindLatestActive("Abort", false);
                if (latestAbort != null) { _abortTargetsByExchangeId.Remove(latestAbort.ExchangeId); }
                _latestAbortTargetId = null;
                HandleOperationError("Abort", code, message);
            });
        }

        // Developer-only verification; no GUI path calls this method.
        internal bool SaveUiSnapshot(string page, string path, out string failure) {
            // Resizes the form to its default size, selects the page, shows it, forces layout and
            // paints the client area into a PNG, then hides the form again. An exception is
            // returned as text through failure instead of being thrown.
            failure = string.Empty;
            try {
                Size = new Size(1360, 900);
                ShowPage(page);
                Show();
                // DoEvents processes pending messages so the newly shown controls create their
                // handles and lay out before they are painted.
                Application.DoEvents();
                PerformLayoutTree(this);
                Refresh();
                // The bitmap covers only the client area, so the title bar and borders are not in
                // the snapshot.
                using (var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height)) {
                    DrawToBitmap(bitmap, new Rectangle(Point.Empty, ClientSize));
                    DrawVisibleChildren(this, bitmap);
                    bitmap.Save(path, ImageFormat.Png);
                }
                Hide();
                return true;
            } catch (Exception error) {
                failure = error.ToString();
                return false;
            }
        }

        /// <summary>
        /// Lays out the whole control tree, each parent before its children.
        /// </summary>
        private static void PerformLayoutTree(Control root) {
            root.PerformLayout();
            foreach (Control child in root.Controls) { PerformLayoutTree(child); }
        }

        // Mono's DrawToBitmap paints only the control itself, so each visible child is painted over
        // its parent at its place in the form; where children are already painted this repeats them.
        private void DrawVisibleChildren(Control parent, Bitmap bitmap) {
            foreach (Control child in parent.Controls) {
                if (!child.Visible) { continue; }
                // Child locations are relative to the parent; going through screen coordinates
                // converts them to the form's client area, which is the bitmap's origin. A child
                // at (10, 5) in a panel whose client origin sits at (100, 50) on the form is drawn
                // at (110, 55).
                child.DrawToBitmap(bitmap, new Rectangle(PointToClient(parent.PointToScreen(child.Location)), child.Size));
                DrawVisibleChildren(child, bitmap);
            }
        }
    }
}
