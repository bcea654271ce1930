// Stand-in for the payment-terminal SDK: the results that the stand-in terminal sends back.
using System.Collections.Generic;

namespace PayExplorerConnect
{
    public class BaseRetailerResult
    {
        public string ExchangeIdentification { get; internal set; }
        public ResponseCode Response { get; internal set; }
        public string ResponseReason { get; internal set; }
        public string AuthRspnReason { get; internal set; }
        public string AdditionalResponseInformation { get; internal set; }
        public string RecipientPartyIdentification { get; internal set; }

        // MainForm's Message Status record prints a nested result through string.Format.
        public override string ToString()
        {
            return Response.ToString();
        }
    }

    public class BaseFinancialResult : BaseRetailerResult
    {
        public string TransactionReference { get; internal set; }
        public string TransactionDateTime { get; internal set; }
        public TransactionType? TransactionType { get; internal set; }
        public string TotalAmount { get; internal set; }
        public ISO4217ActiveCurrency? Currency { get; internal set; }
        public string MerchantIdentificationName { get; internal set; }
        public string PoiIdentificationId { get; internal set; }
        public string MaskedPAN { get; internal set; }
        public string CardBrand { get; internal set; }
        public string AuthorisationCode { get; internal set; }
    }

    public sealed class PaymentResult : BaseFinancialResult
    {
        public bool EndFlag { get; internal set; }
    }

    public sealed class PreAuthResult : BaseFinancialResult { }

    public sealed class PreAuthCompletionResult : BaseFinancialResult { }

    public sealed class RefundResult : BaseFinancialResult { }

    public sealed class ReversalResult : BaseFinancialResult { }

    public sealed class AuthAdjustmentResult : BaseFinancialResult { }

    public sealed class BalanceInquiryResult : BaseFinancialResult { }

    public sealed class CardAcquisitionResult : BaseFinancialResult { }

    public sealed class ReconciliationResult : BaseFinancialResult
    {
        public string PoiReconciliationIdentification { get; internal set; }
        public List<TransactionTotals> TransTotalsSets { get; internal set; }
    }

    /// <summary>
    /// One transaction type's approved count and amount within a reconciliation period.
    /// </summary>
    public sealed class TransactionTotals
    {
        public TransactionType TransactionType { get; internal set; }
        public int TransactionCount { get; internal set; }
        public string TotalAmount { get; internal set; }
    }

    public sealed class TransmissionResult : BaseRetailerResult
    {
        public string ReceivedMessage { get; internal set; }
    }

    public sealed class PrintResult : BaseRetailerResult { }

    public sealed class DisplayResult : BaseRetailerResult
    {
        /// <summary>
        /// One response per display content, in the request's order.
        /// </summary>
        public List<ResponseCode> OutputResults { get; internal set; }
    }

    public sealed class NFCTagResult : BaseRetailerResult
    {
        public long DetectCount { get; internal set; }
    }

    public sealed class MessageStatusResult : BaseRetailerResult
    {
        public string OrgExchangeIdentification { get; internal set; }
        public PaymentResult PaymentResult { get; internal set; }
        public RefundResult RefundResult { get; internal set; }
        public ReversalResult ReversalResult { get; internal set; }
        public PreAuthResult PreAuthResult { get; internal set; }
    }

    public sealed class AbortResult : BaseRetailerResult { }
}
