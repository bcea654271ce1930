// Stand-in for the payment-terminal SDK: the two in-process terminals behind it and the card that they
// read. They route, answer and journal every exchange without a network or a serial port.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace PayExplorerConnect
{
    internal sealed class JournalEntry
    {
        internal string Reference;
        internal string DateTime;
        internal TransactionType Type;
        internal string Amount;
        internal bool Reversed;
    }

    internal sealed class StandInTerminal
    {
        private const string CardMaskedPan = "476173******0119";
        private const string CardBrand = "VISA";
        private const decimal CardOpeningBalance = 100.00m;
        private static int _authorisationCode;
        private readonly List<JournalEntry> _journal = new List<JournalEntry>();
        private int _periodStart;

        internal StandInTerminal(string sn, string poiId, TerminalCommunicationType communicationType, string address, string serialPort)
        {
            Sn = sn;
            PoiId = poiId;
            CommunicationType = communicationType;
            Address = address;
            SerialPort = serialPort;
        }

        internal string Sn { get; private set; }
        internal string PoiId { get; private set; }
        internal TerminalCommunicationType CommunicationType { get; private set; }
        internal string Address { get; private set; }
        internal string SerialPort { get; private set; }

        /// <summary>
        /// A serial terminal answers over USB and over UART; a LAN terminal over LAN only.
        /// </summary>
        internal ConnectionMethod[] Methods
        {
            get
            {
                return CommunicationType == TerminalCommunicationType.LAN
                    ? new[] { ConnectionMethod.LAN }
                    : new[] { ConnectionMethod.USB, ConnectionMethod.UART };
            }
        }

        internal DiscoveredTerminalInfo Describe()
        {
            return new DiscoveredTerminalInfo { CommunicationType = CommunicationType, Sn = Sn, Address = Address, SerialPort = SerialPort, Model = "Stand-in terminal" };
        }

        internal IEnumerable<TerminalServiceInfo> Services()
        {
            yield return new TerminalServiceInfo { ServiceId = Sn + "-FIN", ServiceTypeCode = "FIN", ServiceTypeName = "Financial", ServiceName = "Financial service", Sn = Sn };
            yield return new TerminalServiceInfo { ServiceId = Sn + "-DEV", ServiceTypeCode = "DEV", ServiceTypeName = "Device", ServiceName = "Device service", Sn = Sn };
        }

        internal bool Offers(string serviceId)
        {
            return Services().Any(service => Destinations.SameText(service.ServiceId, serviceId));
        }

        internal static string Clock()
        {
            return System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fills a financial result from the request and the journal; returns why it is declined, or
        /// null when it is approved. Called under StandInTerminals.Sync.
        /// </summary>
        internal string Settle(BaseFinancialResult result, RequestValues request)
        {
            result.TransactionReference = request.Text("TransactionReference");
            result.TransactionDateTime = Clock();
            result.TransactionType = (TransactionType?)request.Get("TransactionType");
            result.TotalAmount = request.Text("TotalAmount") ?? request.Text("RequestedAmount");
            result.Currency = (ISO4217ActiveCurrency?)request.Get("Currency");
            result.MerchantIdentificationName = request.Text("MerchantIdentificationName");
            result.PoiIdentificationId = request.Text("PoiIdentificationId") ?? PoiId;
            result.MaskedPAN = request.Text("MaskedPAN") ?? CardMaskedPan;
            result.CardBrand = request.Text("CardBrand") ?? CardBrand;

            // Completions, refunds, reversals and adjustments must name an approved transaction.
            JournalEntry original = null;
            string originalReference = request.Text("OrgTransactionReference");
            if (originalReference != null)
            {
                string originalDateTime = request.Text("OrgTransactionDateTime");
                bool completion = request is PreAuthCompletionParam;
                original = _journal.FirstOrDefault(entry => entry.Reference == originalReference && entry.DateTime == originalDateTime &&
                                                            (!completion || entry.Type == PayExplorerConnect.TransactionType.preAuth));
                if (original == null)
                {
                    return "No " + (completion ? "pre-authorisation " : "transaction ") + originalReference + " of " + originalDateTime + " in the journal";
                }
            }

            if (request is ReversalParam)
            {
                if (original.Reversed)
                {
                    return "Transaction " + original.Reference + " is already reversed";
                }

                original.Reversed = true;
                result.TotalAmount = original.Amount;
            }
            else if (request is BalanceInquiryParam)
            {
                result.TotalAmount = Balance().ToString("0.00", CultureInfo.InvariantCulture);
            }
            else if (request is ReconciliationParam)
            {
                ReconciliationResult reconciliation = (ReconciliationResult)result;
                reconciliation.PoiReconciliationIdentification = request.Text("PoiReconciliationIdentification");
                reconciliation.TransTotalsSets = _journal.Skip(_periodStart)
                    .GroupBy(entry => entry.Type)
                    .Select(group => new TransactionTotals
                    {
                        TransactionType = group.Key,
                        TransactionCount = group.Count(),
                        TotalAmount = group.Sum(entry => Amount(entry.Amount)).ToString("0.00", CultureInfo.InvariantCulture)
                    })
                    .ToList();
                _periodStart = _journal.Count;
            }
            else if (result.TransactionType.HasValue)
            {
                _journal.Add(new JournalEntry { Reference = result.TransactionReference, DateTime = result.TransactionDateTime, Type = result.TransactionType.Value, Amount = result.TotalAmount });
            }

            result.AuthorisationCode = (++_authorisationCode % 1000000).ToString("D6", CultureInfo.InvariantCulture);
            return null;
        }

        private decimal Balance()
        {
            return CardOpeningBalance
                - _journal.Where(entry => entry.Type == PayExplorerConnect.TransactionType.sale && !entry.Reversed).Sum(entry => Amount(entry.Amount))
                + _journal.Where(entry => entry.Type == PayExplorerConnect.TransactionType.refund).Sum(entry => Amount(entry.Amount));
        }

        private static decimal Amount(string text)
        {
            return decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
        }
    }

    internal sealed class RunningExchange
    {
        private readonly Func<BaseRetailerResult> _newResult;

        internal RunningExchange(string id, RequestValues request, StandInTerminal terminal, Func<BaseRetailerResult> newResult, Action<BaseRetailerResult> onResult)
        {
            Id = id;
            Request = request;
            Terminal = terminal;
            OnResult = onResult;
            _newResult = newResult;
        }

        internal string Id { get; private set; }
        internal RequestValues Request { get; private set; }
        internal StandInTerminal Terminal { get; private set; }
        internal Action<BaseRetailerResult> OnResult { get; private set; }

        /// <summary>
        /// Null while the exchange runs.
        /// </summary>
        internal BaseRetailerResult FinalResult { get; set; }

        internal bool Ended
        {
            get { return FinalResult != null; }
        }

        internal BaseRetailerResult NewResult(ResponseCode response, string reason)
        {
            BaseRetailerResult result = _newResult();
            result.ExchangeIdentification = Id;
            result.RecipientPartyIdentification = Terminal.Sn;
            result.Response = response;
            result.ResponseReason = reason;
            PaymentResult payment = result as PaymentResult;
            if (payment != null)
            {
                payment.EndFlag = true;
            }

            return result;
        }
    }

    internal static class StandInTerminals
    {
        internal static readonly object Sync = new object();
        internal static readonly List<StandInTerminal> All = new List<StandInTerminal>
        {
            new StandInTerminal("PX0000000001", "00000001", TerminalCommunicationType.LAN, "127.0.0.1:10009", null),
            new StandInTerminal("PX0000000002", "00000002", TerminalCommunicationType.Serial, null, "COM3")
        };

        // All three methods are enabled until EnableConnectMethod is first called.
        internal static HashSet<ConnectionMethod> EnabledMethods = new HashSet<ConnectionMethod> { ConnectionMethod.USB, ConnectionMethod.LAN, ConnectionMethod.UART };
        internal static Destination Destination;
        internal static RememberStrategy Strategy;
        internal static StandInTerminal Remembered;
        internal static readonly SortedSet<string> AccessList = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static readonly HashSet<string> DiscoveredSns = new HashSet<string>();
        internal static Action<EventNotificationParam> EventCallback;
        private const int UnreachableCode = 1001;
        private static readonly Dictionary<string, RunningExchange> Exchanges = new Dictionary<string, RunningExchange>();

        internal static IReadOnlyList<DiscoveredTerminalInfo> Discover()
        {
            lock (Sync)
            {
                List<StandInTerminal> found = All.Where(terminal => terminal.Methods.Any(EnabledMethods.Contains)).ToList();
                DiscoveredSns.UnionWith(found.Select(terminal => terminal.Sn));
                return found.Select(terminal => terminal.Describe()).ToList();
            }
        }

        internal static string Start(RequestValues request, Func<BaseRetailerResult> newResult, Action<BaseRetailerResult> onResult, Action<int, string> onError)
        {
            string id = Guid.NewGuid().ToString();
            string failure;
            RunningExchange exchange = null;
            lock (Sync)
            {
                StandInTerminal terminal = Route(out failure);
                if (terminal != null)
                {
                    exchange = new RunningExchange(id, request, terminal, newResult, onResult);
                    Exchanges.Add(id, exchange);
                }
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                if (exchange != null)
                {
                    Run(exchange);
                    return;
                }

                Thread.Sleep(200);
                onError(UnreachableCode, failure);
            });
            return id;
        }

        private static StandInTerminal Route(out string failure)
        {
            failure = null;
            if (Destination == null)
            {
                // The SDK default: the remembered terminal while it is reachable, else the first one.
                bool remembers = Strategy != RememberStrategy.ChooseEveryTime;
                if (remembers && Remembered != null && Unreachable(Remembered, null) == null)
                {
                    return Remembered;
                }

                StandInTerminal first = All.FirstOrDefault(terminal => Unreachable(terminal, null) == null);
                if (first == null)
                {
                    failure = "SDK Default: no reachable terminal (" + string.Join("; ", All.Select(terminal => terminal.Sn + ": " + Unreachable(terminal, null))) + ")";
                }
                else if (remembers)
                {
                    Remembered = first;
                }

                return first;
            }

            List<StandInTerminal> matches = All.Where(Destination.Matches).ToList();
            if (matches.Count == 0)
            {
                failure = Destination.Description + ": no such terminal";
                return null;
            }

            StandInTerminal reachable = matches.FirstOrDefault(terminal => Unreachable(terminal, Destination.Method) == null);
            if (reachable == null)
            {
                failure = Destination.Description + ": " + Unreachable(matches[0], Destination.Method);
            }

            return reachable;
        }

        private static string Unreachable(StandInTerminal terminal, ConnectionMethod? method)
        {
            ConnectionMethod[] routes = method.HasValue ? new[] { method.Value } : terminal.Methods;
            if (!routes.Any(EnabledMethods.Contains))
            {
                return "connection method " + string.Join("/", routes) + " is not enabled";
            }

            if (AccessList.Count > 0 && !AccessList.Contains(terminal.Sn))
            {
                return "terminal " + terminal.Sn + " is not on the device access list";
            }

            return null;
        }

        private static void Run(RunningExchange exchange)
        {
            RequestValues request = exchange.Request;
            bool readsCard = request is PaymentParam || request is PreAuthParam || request is BalanceInquiryParam || request is CardAcquisitionParam;
            if (request is PaymentParam)
            {
                // Payment first tells the sale system that it waits for the card.
                Thread.Sleep(200);
                PaymentResult waiting = (PaymentResult)exchange.NewResult(ResponseCode.SUCCEED, null);
                waiting.EndFlag = false;
                waiting.AdditionalResponseInformation = "Waiting for the card";
                waiting.TransactionReference = request.Text("TransactionReference");
                waiting.TotalAmount = request.Text("TotalAmount");
                SendUnlessEnded(exchange, () => exchange.OnResult(waiting));
                Thread.Sleep(1300);
            }
            else
            {
                Thread.Sleep(readsCard ? 1500 : 200);
            }

            if (readsCard)
            {
                SendUnlessEnded(exchange, () => Raise(EventToNotify.CardInserted, exchange.Terminal));
            }

            BaseRetailerResult result;
            RunningExchange aborted;
            lock (Sync)
            {
                if (exchange.Ended)
                {
                    return;
                }

                result = Answer(exchange, out aborted);
                exchange.FinalResult = result;
            }

            exchange.OnResult(result);
            if (aborted != null)
            {
                // The Abort result goes first, then the target's own final result.
                aborted.OnResult(aborted.FinalResult);
                Raise(EventToNotify.Abort, exchange.Terminal);
            }
        }

        private static void SendUnlessEnded(RunningExchange exchange, Action send)
        {
            bool ended;
            lock (Sync)
            {
                ended = exchange.Ended;
            }

            if (!ended)
            {
                send();
            }
        }

        private static BaseRetailerResult Answer(RunningExchange exchange, out RunningExchange aborted)
        {
            aborted = null;
            RequestValues request = exchange.Request;
            BaseRetailerResult result = exchange.NewResult(ResponseCode.SUCCEED, null);
            string failure = null;
            if (result is BaseFinancialResult)
            {
                failure = exchange.Terminal.Settle((BaseFinancialResult)result, request);
            }
            else if (result is TransmissionResult)
            {
                // No network: the terminal echoes the message instead of sending it to its address.
                ((TransmissionResult)result).ReceivedMessage = Encoding.UTF8.GetString((byte[])request.Get("MessageToSend"));
            }
            else if (result is PrintResult)
            {
                // No printer: the terminal only needs the ESC command.
                failure = string.IsNullOrWhiteSpace(request.Text("EscCommand")) ? "No ESC command to print" : null;
            }
            else if (result is DisplayResult)
            {
                ((DisplayResult)result).OutputResults = ((DisplayParam)request).DisplayContents.Select(content => ResponseCode.SUCCEED).ToList();
            }
            else if (result is NFCTagResult)
            {
                ((NFCTagResult)result).DetectCount = (long)request.Get("DetectCount");
            }
            else
            {
                failure = AnswerAboutOriginal(result, request.Text("OrgExchangeIdentification") ?? string.Empty, out aborted);
            }

            if (failure != null)
            {
                result.Response = ResponseCode.FAILED;
                result.ResponseReason = failure;
            }

            return result;
        }

        /// <summary>
        /// Message Status and Abort both act on the exchange that their request names.
        /// </summary>
        private static string AnswerAboutOriginal(BaseRetailerResult result, string originalId, out RunningExchange aborted)
        {
            aborted = null;
            RunningExchange original;
            if (!Exchanges.TryGetValue(originalId, out original))
            {
                return "Unknown exchange " + originalId;
            }

            MessageStatusResult status = result as MessageStatusResult;
            if (status == null)
            {
                // Abort: an ended exchange is left as it is.
                if (!original.Ended)
                {
                    original.FinalResult = original.NewResult(ResponseCode.FAILED, "Aborted");
                    aborted = original;
                }

                return null;
            }

            status.OrgExchangeIdentification = originalId;
            if (!original.Ended)
            {
                return "Exchange " + originalId + " is still in progress";
            }

            status.PaymentResult = original.FinalResult as PaymentResult;
            status.RefundResult = original.FinalResult as RefundResult;
            status.ReversalResult = original.FinalResult as ReversalResult;
            status.PreAuthResult = original.FinalResult as PreAuthResult;
            return null;
        }

        private static void Raise(EventToNotify notification, StandInTerminal terminal)
        {
            Action<EventNotificationParam> callback = EventCallback;
            if (callback != null)
            {
                callback(new EventNotificationParam { Event = notification, EventTime = StandInTerminal.Clock(), InitiatingPartyIdentification = terminal.PoiId });
            }
        }
    }
}
