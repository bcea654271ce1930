// Stand-in for the payment-terminal SDK: the request objects and their builders. Each builder method
// stores its value under its own name; the stand-in terminal reads the values that it answers from.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PayExplorerConnect
{
    public abstract class RequestValues
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        internal void Put(object value, string name)
        {
            _values[name] = value;
        }

        internal object Get(string name)
        {
            object value;
            return _values.TryGetValue(name, out value) ? value : null;
        }

        internal string Text(string name)
        {
            return Get(name) as string;
        }
    }

    public abstract class RequestBuilder<TBuilder, TParam>
        where TBuilder : RequestBuilder<TBuilder, TParam>
        where TParam : RequestValues
    {
        protected RequestBuilder(TParam param)
        {
            Param = param;
        }

        protected TParam Param { get; private set; }

        public TParam Build()
        {
            return Param;
        }

        // The calling builder method's name is the key, so each method is one line.
        protected TBuilder Store(object value, [CallerMemberName] string name = null)
        {
            Param.Put(value, name);
            return (TBuilder)this;
        }
    }

    public sealed class DetailedAmount
    {
        public DetailedAmount(string amount, string amountType)
        {
            Amount = amount;
            AmountType = amountType;
        }

        internal string Amount { get; private set; }

        internal string AmountType { get; private set; }
    }

    public sealed class MsgDisplayCapabilities : RequestValues
    {
        public void SetDestination(ReceiptOutputTarget value) { Put(value, "Destination"); }
        public void SetAvailableFormat(MsgCapabilityOutputFormatCode value) { Put(value, "AvailableFormat"); }
        public void SetLineWidth(int value) { Put(value, "LineWidth"); }
        public void SetNumberOfLines(int value) { Put(value, "NumberOfLines"); }
        public void SetAvailableLanguage(string value) { Put(value, "AvailableLanguage"); }
    }

    public sealed class RetailerSaleItem : RequestValues
    {
        private RetailerSaleItem() { }

        public sealed class Builder : RequestBuilder<Builder, RetailerSaleItem>
        {
            public Builder() : base(new RetailerSaleItem()) { }
            public Builder ProductCode(string value) { return Store(value); }
            public Builder UnitOfMeasure(UnitOfMeasureCode value) { return Store(value); }
            public Builder ProductQuantity(string value) { return Store(value); }
            public Builder UnitPrice(string value) { return Store(value); }
            public Builder ProductAmount(string value) { return Store(value); }
            public Builder ProductDescription(string value) { return Store(value); }
            public Builder TaxType(string value) { return Store(value); }
            public Builder ValueAddedTax(string value) { return Store(value); }
        }
    }

    public sealed class ActionMessageParam : RequestValues
    {
        private ActionMessageParam() { }

        public sealed class Builder : RequestBuilder<Builder, ActionMessageParam>
        {
            public Builder() : base(new ActionMessageParam()) { }
            public Builder Format(OutputFormatCode value) { return Store(value); }
            public Builder MessageContent(string value) { return Store(value); }
            public Builder MessageDestination(ReceiptOutputTarget value) { return Store(value); }
            public Builder MinimumDisplayTime(long value) { return Store(value); }
            public Builder ResponseRequiredFlag(bool value) { return Store(value); }
        }
    }

    public sealed class PaymentParam : RequestValues
    {
        private PaymentParam() { }

        public sealed class Builder : RequestBuilder<Builder, PaymentParam>
        {
            public Builder() : base(new PaymentParam()) { }
            public Builder CashierIdentification(string value) { return Store(value); }
            public Builder RunInBackground(bool value) { return Store(value); }
            public Builder ValueAddedTax(List<DetailedAmount> value) { return Store(value); }
            public Builder Fees(List<DetailedAmount> value) { return Store(value); }
            public Builder AdditionalSaleData(string value) { return Store(value); }
            public Builder AdditionalSaleData1(string value) { return Store(value); }
            public Builder AdditionalSaleData2(string value) { return Store(value); }
            public Builder CardBrand(string value) { return Store(value); }
            public Builder CardDataEntryMode(CardDataReadingCode value) { return Store(value); }
            public Builder ForceOnlineFlag(bool value) { return Store(value); }
            public Builder PartialApproval(bool value) { return Store(value); }
            public Builder ReceiptConstruct(List<MsgDisplayCapabilities> value) { return Store(value); }
            public Builder MobilePhone(List<string> value) { return Store(value); }
            public Builder EmailAddress(string value) { return Store(value); }
            public Builder MerchantIdentification(string value) { return Store(value); }
            public Builder MerchantIdentificationName(string value) { return Store(value); }
            public Builder PoiIdentificationId(string value) { return Store(value); }
            public Builder TokenIdentification(string value) { return Store(value); }
            public Builder RequiredESignFlag(bool value) { return Store(value); }
            public Builder AttendanceContext(AttendanceContextCode value) { return Store(value); }
            public Builder AccountType(CardAccountTypeCode value) { return Store(value); }
            public Builder RequestedAmount(string value) { return Store(value); }
            public Builder TotalAmount(string value) { return Store(value); }
            public Builder TransactionReference(string value) { return Store(value); }
            public Builder CashBack(string value) { return Store(value); }
            public Builder Gratuity(string value) { return Store(value); }
            public Builder Currency(ISO4217ActiveCurrency value) { return Store(value); }
            public Builder AddSaleItem(List<RetailerSaleItem> value) { return Store(value); }
            public Builder TransactionType(TransactionType value) { return Store(value); }
            public Builder MaskedPAN(string value) { return Store(value); }
            public Builder ExpiryDate(string value) { return Store(value); }
            public Builder PostCode(string value) { return Store(value); }
            public Builder AddressLine(string value) { return Store(value); }
            public Builder Cvv2(string value) { return Store(value); }
            public Builder Track1(string value) { return Store(value); }
            public Builder Track2(string value) { return Store(value); }
            public Builder Track3(string value) { return Store(value); }
            public Builder Pan(string value) { return Store(value); }
        }
    }

    public sealed class PreAuthParam : RequestValues
    {
        private PreAuthParam() { }

        public sealed class Builder : RequestBuilder<Builder, PreAuthParam>
        {
            public Builder() : base(new PreAuthParam()) { }
            public Builder CashierIdentification(string value) { return Store(value); }
            public Builder AdditionalSaleData(string value) { return Store(value); }
            public Builder AdditionalSaleData1(string value) { return Store(value); }
            public Builder AdditionalSaleData2(string value) { return Store(value); }
            public Builder MerchantIdentification(string value) { return Store(value); }
            public Builder MerchantIdentificationName(string value) { return Store(value); }
            public Builder PoiIdentificationId(string value) { return Store(value); }
            public Builder TokenIdentification(string value) { return Store(value); }
            public Builder RequiredESignFlag(bool value) { return Store(value); }
            public Builder CardBrand(string value) { return Store(value); }
            public Builder CardDataEntryMode(CardDataReadingCode value) { return Store(value); }
            public Builder TotalAmount(string value) { return Store(value); }
            public Builder CashBack(string value) { return Store(value); }
            public Builder Gratuity(string value) { return Store(value); }
            public Builder Currency(ISO4217ActiveCurrency value) { return Store(value); }
            public Builder TransactionReference(string value) { return Store(value); }
            public Builder MerchantCategoryCode(string value) { return Store(value); }
            public Builder TransactionType(TransactionType value) { return Store(value); }
            public Builder AccountType(CardAccountTypeCode value) { return Store(value); }
            public Builder MaskedPAN(string value) { return Store(value); }
            public Builder Pan(string value) { return Store(value); }
            public Builder ExpiryDate(string value) { return Store(value); }
            public Builder PostCode(string value) { return Store(value); }
            public Builder AddressLine(string value) { return Store(value); }
            public Builder Cvv2(string value) { return Store(value); }
            public Builder Track1(string value) { return Store(value); }
            public Builder Track2(string value) { return Store(value); }
            public Builder Track3(string value) { return Store(value); }
        }
    }

    public sealed class PreAuthCompletionParam : RequestValues
    {
        private PreAuthCompletionParam() { }

        public sealed class Builder : RequestBuilder<Builder, PreAuthCompletionParam>
        {
            public Builder() : base(new PreAuthCompletionParam()) { }
            public Builder CashierIdentification(string value) { return Store(value); }
            public Builder OrgTransactionReference(string value) { return Store(value); }
            public Builder OrgTransactionDateTime(string value) { return Store(value); }
            public Builder TransactionReference(string value) { return Store(value); }
            public Builder TotalAmount(string value) { return Store(value); }
            public Builder Currency(ISO4217ActiveCurrency value) { return Store(value); }
            public Builder Gratuity(string value) { return Store(value); }
            public Builder TransactionType(TransactionType value) { return Store(value); }
            public Builder AccountType(CardAccountTypeCode value) { return Store(value); }
        }
    }

    public sealed class RefundParam : RequestValues
    {
        private RefundParam() { }

        public sealed class Builder : RequestBuilder<Builder, RefundParam>
        {
            public Builder() : base(new RefundParam()) { }
            public Builder AdditionalSaleData(string value) { return Store(value); }
            public Builder TotalAmount(string value) { return Store(value); }
            public Builder Currency(ISO4217ActiveCurrency value) { return Store(value); }
            public Builder TransactionReference(string value) { return Store(value); }
            public Builder OrgTransactionReference(string value) { return Store(value); }
            public Builder OrgTransactionDateTime(string value) { return Store(value); }
            public Builder Gratuity(string value) { return Store(value); }
            public Builder AccountType(CardAccountTypeCode value) { return Store(value); }
            public Builder TransactionType(TransactionType value) { return Store(value); }
        }
    }

    public sealed class ReversalParam : RequestValues
    {
        private ReversalParam() { }

        public sealed class Builder : RequestBuilder<Builder, ReversalParam>
        {
            public Builder() : base(new ReversalParam()) { }
            public Builder AdditionalSaleData(string value) { return Store(value); }
            public Builder ReversalReason(ReversalReasonCode value) { return Store(value); }
            public Builder OrgTransactionReference(string value) { return Store(value); }
            public Builder OrgTransactionDateTime(string value) { return Store(value); }
            public Builder TransactionReference(string value) { return Store(value); }
            public Builder Currency(ISO4217ActiveCurrency value) { return Store(value); }
            public Builder TransactionType(TransactionType value) { return Store(value); }
        }
    }

    public sealed class AuthAdjustmentParam : RequestValues
    {
        private AuthAdjustmentParam() { }

        public sealed class Builder : RequestBuilder<Builder, AuthAdjustmentParam>
        {
            public Builder() : base(new AuthAdjustmentParam()) { }
            public Builder AdditionalSaleData(string value) { return Store(value); }
            public Builder TransactionReference(string value) { return Store(value); }
            public Builder OrgTransactionReference(string value) { return Store(value); }
            public Builder TotalAmount(string value) { return Store(value); }
            public Builder OrgTransactionDateTime(string value) { return Store(value); }
            public Builder Gratuity(string value) { return Store(value); }
            public Builder AmountQualifier(TypeOfAmountCode value) { return Store(value); }
            public Builder Currency(ISO4217ActiveCurrency value) { return Store(value); }
            public Builder TransactionType(TransactionType value) { return Store(value); }
            public Builder AccountType(CardAccountTypeCode value) { return Store(value); }
        }
    }

    public sealed class BalanceInquiryParam : RequestValues
    {
        private BalanceInquiryParam() { }

        public sealed class Builder : RequestBuilder<Builder, BalanceInquiryParam>
        {
            public Builder() : base(new BalanceInquiryParam()) { }
            public Builder CashierIdentification(string value) { return Store(value); }
            public Builder AdditionalSaleData(string value) { return Store(value); }
            public Builder MerchantIdentification(string value) { return Store(value); }
            public Builder MerchantIdentificationName(string value) { return Store(value); }
            public Builder AccountReference(string value) { return Store(value); }
            public Builder AccountType(CardAccountTypeCode value) { return Store(value); }
        }
    }

    public sealed class CardAcquisitionParam : RequestValues
    {
        private CardAcquisitionParam() { }

        public sealed class Builder : RequestBuilder<Builder, CardAcquisitionParam>
        {
            public Builder() : base(new CardAcquisitionParam()) { }
            public Builder CashierIdentification(string value) { return Store(value); }
            public Builder AdditionalSaleData(string value) { return Store(value); }
            public Builder TransactionReference(string value) { return Store(value); }
        }
    }

    public sealed class ReconciliationParam : RequestValues
    {
        private ReconciliationParam() { }

        public sealed class Builder : RequestBuilder<Builder, ReconciliationParam>
        {
            public Builder() : base(new ReconciliationParam()) { }
            public Builder AdditionalSaleData(string value) { return Store(value); }
            public Builder MerchantIdentification(string value) { return Store(value); }
            public Builder MerchantIdentificationName(string value) { return Store(value); }
            public Builder PoiIdentificationId(string value) { return Store(value); }
            public Builder ReconciliationType(ReconciliationTypeCode value) { return Store(value); }
            public Builder AcquirerIdentification(string value) { return Store(value); }
            public Builder PoiReconciliationIdentification(string value) { return Store(value); }
        }
    }

    public sealed class TransmissionParam : RequestValues
    {
        private TransmissionParam() { }

        public sealed class Builder : RequestBuilder<Builder, TransmissionParam>
        {
            public Builder() : base(new TransmissionParam()) { }
            public Builder DestinationAddress(string value) { return Store(value); }
            public Builder MaximumTransmissionTime(long value) { return Store(value); }
            public Builder MessageToSend(byte[] value) { return Store(value); }
            public Builder MaximumWaitingTime(long value) { return Store(value); }
        }
    }

    public sealed class PrintParam : RequestValues
    {
        private PrintParam() { }

        public sealed class Builder : RequestBuilder<Builder, PrintParam>
        {
            public Builder() : base(new PrintParam()) { }
            public Builder EscCommand(string value) { return Store(value); }
        }
    }

    public sealed class DisplayParam : RequestValues
    {
        private readonly List<ActionMessageParam> _contents = new List<ActionMessageParam>();

        private DisplayParam() { }

        internal IReadOnlyList<ActionMessageParam> DisplayContents
        {
            get { return _contents; }
        }

        public sealed class Builder : RequestBuilder<Builder, DisplayParam>
        {
            public Builder() : base(new DisplayParam()) { }

            // Each call adds one more content; the terminal answers one output result per content.
            public Builder AddDisplayContent(ActionMessageParam value)
            {
                Param._contents.Add(value);
                return this;
            }
        }
    }

    public sealed class NFCTagParam : RequestValues
    {
        private NFCTagParam() { }

        public sealed class Builder : RequestBuilder<Builder, NFCTagParam>
        {
            public Builder() : base(new NFCTagParam()) { }
            public Builder MessageContent(string value) { return Store(value); }
            public Builder DetectCount(long value) { return Store(value); }
            public Builder MaximumWaitingTime(long value) { return Store(value); }
        }
    }

    public sealed class MessageStatusParam : RequestValues
    {
        private MessageStatusParam() { }

        public sealed class Builder : RequestBuilder<Builder, MessageStatusParam>
        {
            public Builder() : base(new MessageStatusParam()) { }
            public Builder OrgExchangeIdentification(string value) { return Store(value); }
            public Builder InitiatingPartyIdentification(string value) { return Store(value); }
            public Builder OrgTransactionReference(string value) { return Store(value); }
            public Builder ReceiptReprintFlag(bool value) { return Store(value); }
            public Builder OrgTransactionType(TransactionType value) { return Store(value); }
        }
    }

    public sealed class AbortParam : RequestValues
    {
        private AbortParam() { }

        public sealed class Builder : RequestBuilder<Builder, AbortParam>
        {
            public Builder() : base(new AbortParam()) { }
            public Builder OrgExchangeIdentification(string value) { return Store(value); }
            public Builder AbortReason(string value) { return Store(value); }
        }
    }
}
