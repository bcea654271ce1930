// Stand-in for the payment-terminal SDK: the services and exchanges that SaleSystemDemo starts. Each
// exchange is answered by a stand-in terminal (StandInTerminals.cs) on a worker thread.
using System;

namespace PayExplorerConnect
{
    public sealed class EventNotificationParam
    {
        public EventToNotify Event { get; internal set; }
        public string EventTime { get; internal set; }
        public string InitiatingPartyIdentification { get; internal set; }
    }

    public static class RetailerManager
    {
        public static void SetOnEventNotificationCallback(Action<EventNotificationParam> onEvent)
        {
            StandInTerminals.EventCallback = onEvent;
        }

        public static FinancialService ProvideFinancialService()
        {
            return new FinancialService();
        }

        public static DeviceService ProvideDeviceService()
        {
            return new DeviceService();
        }

        public static SystemService ProvideSystemService()
        {
            return new SystemService();
        }
    }

    public abstract class Exchange<TResult> where TResult : BaseRetailerResult, new()
    {
        private readonly RequestValues _request;

        internal Exchange(RequestValues request)
        {
            _request = request;
        }

        /// <summary>
        /// Returns the new exchange ID at once; onResult or onError follows on a worker thread.
        /// </summary>
        public string StartAsyncExchange(Action<TResult> onResult, Action<int, string> onError)
        {
            return StandInTerminals.Start(_request, () => new TResult(), result => onResult((TResult)result), onError);
        }
    }

    public sealed class PaymentExchange : Exchange<PaymentResult> { internal PaymentExchange(PaymentParam request) : base(request) { } }
    public sealed class PreAuthExchange : Exchange<PreAuthResult> { internal PreAuthExchange(PreAuthParam request) : base(request) { } }
    public sealed class PreAuthCompletionExchange : Exchange<PreAuthCompletionResult> { internal PreAuthCompletionExchange(PreAuthCompletionParam request) : base(request) { } }
    public sealed class RefundExchange : Exchange<RefundResult> { internal RefundExchange(RefundParam request) : base(request) { } }
    public sealed class ReversalExchange : Exchange<ReversalResult> { internal ReversalExchange(ReversalParam request) : base(request) { } }
    public sealed class AuthAdjustmentExchange : Exchange<AuthAdjustmentResult> { internal AuthAdjustmentExchange(AuthAdjustmentParam request) : base(request) { } }
    public sealed class BalanceInquiryExchange : Exchange<BalanceInquiryResult> { internal BalanceInquiryExchange(BalanceInquiryParam request) : base(request) { } }
    public sealed class CardAcquisitionExchange : Exchange<CardAcquisitionResult> { internal CardAcquisitionExchange(CardAcquisitionParam request) : base(request) { } }
    public sealed class ReconciliationExchange : Exchange<ReconciliationResult> { internal ReconciliationExchange(ReconciliationParam request) : base(request) { } }
    public sealed class TransmissionExchange : Exchange<TransmissionResult> { internal TransmissionExchange(TransmissionParam request) : base(request) { } }
    public sealed class PrintExchange : Exchange<PrintResult> { internal PrintExchange(PrintParam request) : base(request) { } }
    public sealed class DisplayExchange : Exchange<DisplayResult> { internal DisplayExchange(DisplayParam request) : base(request) { } }
    public sealed class NFCTagExchange : Exchange<NFCTagResult> { internal NFCTagExchange(NFCTagParam request) : base(request) { } }
    public sealed class MessageStatusExchange : Exchange<MessageStatusResult> { internal MessageStatusExchange(MessageStatusParam request) : base(request) { } }
    public sealed class AbortExchange : Exchange<AbortResult> { internal AbortExchange(AbortParam request) : base(request) { } }

    public sealed class FinancialService
    {
        internal FinancialService() { }

        public PaymentExchange NewPaymentExchange(PaymentParam request) { return new PaymentExchange(request); }
        public PreAuthExchange NewPreAuthExchange(PreAuthParam request) { return new PreAuthExchange(request); }
        public PreAuthCompletionExchange NewPreAuthCompletionExchange(PreAuthCompletionParam request) { return new PreAuthCompletionExchange(request); }
        public RefundExchange NewRefundExchange(RefundParam request) { return new RefundExchange(request); }
        public ReversalExchange NewReversalExchange(ReversalParam request) { return new ReversalExchange(request); }
        public AuthAdjustmentExchange NewAuthAdjustmentExchange(AuthAdjustmentParam request) { return new AuthAdjustmentExchange(request); }
        public BalanceInquiryExchange NewBalanceInquiryExchange(BalanceInquiryParam request) { return new BalanceInquiryExchange(request); }
        public CardAcquisitionExchange NewCardAcquisitionExchange(CardAcquisitionParam request) { return new CardAcquisitionExchange(request); }
        public ReconciliationExchange NewReconciliationExchange(ReconciliationParam request) { return new ReconciliationExchange(request); }
    }

    public sealed class DeviceService
    {
        internal DeviceService() { }

        public TransmissionExchange NewTransmissionExchange(TransmissionParam request) { return new TransmissionExchange(request); }
        public PrintExchange NewPrintExchange(PrintParam request) { return new PrintExchange(request); }
        public DisplayExchange NewDisplayExchange(DisplayParam request) { return new DisplayExchange(request); }
        public NFCTagExchange NewNFCTagExchange(NFCTagParam request) { return new NFCTagExchange(request); }
    }

    public sealed class SystemService
    {
        internal SystemService() { }

        public MessageStatusExchange NewMessageStatusExchange(MessageStatusParam request) { return new MessageStatusExchange(request); }
        public AbortExchange NewAbortExchange(AbortParam request) { return new AbortExchange(request); }
    }
}
