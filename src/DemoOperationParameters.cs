/*
 * Builds one request parameter object per terminal operation from fixed demo values, each request
 * through the library's fluent builders ending in Build. Methods that act on an earlier
 * transaction take a FinancialReference and copy its reference and date-time as the original
 * transaction. Several methods also take the new request's own reference as a string. The file
 * also renders a merchant receipt as a hex string of printer bytes, with its text encoded as GBK,
 * for use with Print.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using PayExplorerConnect;

namespace SaleSystemDemo
{
    internal static class DemoOperationParameters
    {
        /// <summary>
        /// Builds a sale with card, receipt, contact and line-item details alongside the amounts.
        /// Only the transaction reference varies between calls; every other value is fixed.
        /// </summary>
        internal static PaymentParam Payment(string transactionReference)
        {
            // The tax and fee lists hold the same two entries but are built as separate lists, so
            // neither shares an instance with the other.
            List<DetailedAmount> taxes = new List<DetailedAmount>
            {
                new DetailedAmount("1", "1"),
                new DetailedAmount("2", "2")
            };

            List<DetailedAmount> fees = new List<DetailedAmount>
            {
                new DetailedAmount("1", "1"),
                new DetailedAmount("2", "2")
            };

            // The merchant and customer capabilities differ only in destination: both use print
            // format, 200-wide lines, four lines and English. ReceiptConstruct receives them
            // merchant first.
            MsgDisplayCapabilities merchantDisplay = new MsgDisplayCapabilities();
            merchantDisplay.SetDestination(ReceiptOutputTarget.Merchant);
            merchantDisplay.SetAvailableFormat(MsgCapabilityOutputFormatCode.PrintFormat);
            merchantDisplay.SetLineWidth(200);
            merchantDisplay.SetNumberOfLines(4);
            merchantDisplay.SetAvailableLanguage("EN");

            MsgDisplayCapabilities customerDisplay = new MsgDisplayCapabilities();
            customerDisplay.SetDestination(ReceiptOutputTarget.Customer);
            customerDisplay.SetAvailableFormat(MsgCapabilityOutputFormatCode.PrintFormat);
            customerDisplay.SetLineWidth(200);
            customerDisplay.SetNumberOfLines(4);
            customerDisplay.SetAvailableLanguage("EN");

            List<RetailerSaleItem> items = new List<RetailerSaleItem>();
            // Builds three items that differ only in quantity, which runs 1, 2, 3 as invariant
            // strings. Each item states unit price 10.00 and product amount 11.00 whatever its
            // quantity.
            for (int index = 0; index < 3; index++)
            {
                items.Add(new RetailerSaleItem.Builder()
                    .ProductCode("1234567890")
                    .UnitOfMeasure(UnitOfMeasureCode.count)
                    .ProductQuantity((index + 1).ToString(CultureInfo.InvariantCulture))
                    .UnitPrice("10.00")
                    .ProductAmount("11.00")
                    .ProductDescription("description1")
                    .TaxType("type1")
                    .ValueAddedTax("1.00")
                    .Build());
            }

            // RequestedAmount and TotalAmount both use PaymentAmount (2.99), with cash back and
            // gratuity of 1.00 each passed separately. No total is derived from the sale items.
            return new PaymentParam.Builder()
                .CashierIdentification(DemoDefaults.CashierId)
                .RunInBackground(true)
                .ValueAddedTax(taxes)
                .Fees(fees)
                .AdditionalSaleData("Additional Data")
                .AdditionalSaleData1("Additional Data1")
                .AdditionalSaleData2("Additional Data2")
                .CardBrand("VISA")
                .CardDataEntryMode(CardDataReadingCode.ContactlessICC)
                .ForceOnlineFlag(true)
                .PartialApproval(true)
                .ReceiptConstruct(new List<MsgDisplayCapabilities>
                {
                    merchantDisplay,
                    customerDisplay
                })
                .MobilePhone(new List<string> { "13600136000", "13800138000" })
                .EmailAddress("test@qq.com")
                .MerchantIdentification(DemoDefaults.MerchantId)
                .MerchantIdentificationName(DemoDefaults.MerchantName)
                .PoiIdentificationId(DemoDefaults.PoiId)
                .TokenIdentification("token123")
                .RequiredESignFlag(true)
                .AttendanceContext(AttendanceContextCode.ECommerce)
                .AccountType(CardAccountTypeCode.credit)
                .RequestedAmount(DemoDefaults.PaymentAmount)
                .TotalAmount(DemoDefaults.PaymentAmount)
                .TransactionReference(transactionReference)
                .CashBack(DemoDefaults.PaymentCashBack)
                .Gratuity(DemoDefaults.PaymentGratuity)
                .Currency(ISO4217ActiveCurrency.USD)
                .AddSaleItem(items)
                .TransactionType(TransactionType.sale)
                .MaskedPAN("411111******1111")
                .ExpiryDate("280517")
                .PostCode("123456")
                .AddressLine("Test Address")
                .Cvv2("123")
                .Track1("Track1 Data")
                .Track2("Track2 Data")
                .Track3("Track3 Data")
                .Pan("4111111111111111")
                .Build();
        }

        /// <summary>
        /// Builds a pre-authorisation for PreAuthAmount 0.99 with zero cash back and the
        /// FinancialGratuity of 10, plus its own card and track data. Unlike Payment, it sets a
        /// merchant category code and the checking account type.
        /// </summary>
        internal static PreAuthParam PreAuth(string transactionReference)
        {
            return new PreAuthParam.Builder()
                .CashierIdentification(DemoDefaults.CashierId)
                .AdditionalSaleData("Additional Info")
                .AdditionalSaleData1("Additional Data 1")
                .AdditionalSaleData2("Additional Data 2")
                .MerchantIdentification(DemoDefaults.MerchantId)
                .MerchantIdentificationName(DemoDefaults.MerchantName)
                .PoiIdentificationId(DemoDefaults.PoiId)
                .TokenIdentification("514635454645457")
                .RequiredESignFlag(true)
                .CardBrand("UNIONPAY")
                .CardDataEntryMode(CardDataReadingCode.ContactlessICC)
                .TotalAmount(DemoDefaults.PreAuthAmount)
                .CashBack("0.00")
                .Gratuity(DemoDefaults.FinancialGratuity)
                .Currency(ISO4217ActiveCurrency.USD)
                .TransactionReference(transactionReference)
                .MerchantCategoryCode("541134")
                .TransactionType(TransactionType.preAuth)
                .AccountType(CardAccountTypeCode.checking)
                .MaskedPAN("622512******9012")
                .Pan("6225123456789012")
                .ExpiryDate("2912")
                .PostCode("100000")
                .AddressLine("No.1 Test Street")
                .Cvv2("123")
                .Track1("%B6225123456789012^TEST/USER^2912120123456789?")
                .Track2("6225123456789012=2912120123456789?")
                .Track3("2343554564")
                .Build();
        }

        /// <summary>
        /// Completes an earlier pre-authorisation using the original's reference and date-time. The
        /// original argument must be non-null or the property reads throw. The amount equals the
        /// pre-auth amount, and the type stays preAuth.
        /// </summary>
        internal static PreAuthCompletionParam PreAuthCompletion(
            string transactionReference,
            FinancialReference original)
        {
            return new PreAuthCompletionParam.Builder()
                .CashierIdentification(DemoDefaults.AlternateCashierId)
                .OrgTransactionReference(original.TransactionReference)
                .OrgTransactionDateTime(original.TransactionDateTime)
                .TransactionReference(transactionReference)
                .TotalAmount(DemoDefaults.PreAuthAmount)
                .Currency(ISO4217ActiveCurrency.USD)
                .Gratuity(DemoDefaults.FinancialGratuity)
                .TransactionType(TransactionType.preAuth)
                .AccountType(CardAccountTypeCode.credit)
                .Build();
        }

        /// <summary>
        /// Refunds 2.09 against the original identified by its reference and date-time. The sale
        /// data field carries the JSON text from DemoDefaults.
        /// </summary>
        internal static RefundParam Refund(string transactionReference, FinancialReference original)
        {
            return new RefundParam.Builder()
                .AdditionalSaleData(DemoDefaults.AdditionalSaleData)
                .TotalAmount(DemoDefaults.RefundAmount)
                .Currency(ISO4217ActiveCurrency.USD)
                .TransactionReference(transactionReference)
                .OrgTransactionReference(original.TransactionReference)
                .OrgTransactionDateTime(original.TransactionDateTime)
                .Gratuity(DemoDefaults.FinancialGratuity)
                .AccountType(CardAccountTypeCode.credit)
                .TransactionType(TransactionType.refund)
                .Build();
        }

        /// <summary>
        /// Reverses an earlier transaction with the customer-cancellation reason. No amount is set;
        /// the original is identified by its reference and date-time only.
        /// </summary>
        internal static ReversalParam Reversal(string transactionReference, FinancialReference original)
        {
            return new ReversalParam.Builder()
                .AdditionalSaleData(DemoDefaults.AdditionalSaleData)
                .ReversalReason(ReversalReasonCode.customerCancellation)
                .OrgTransactionReference(original.TransactionReference)
                .OrgTransactionDateTime(original.TransactionDateTime)
                .TransactionReference(transactionReference)
                .Currency(ISO4217ActiveCurrency.USD)
                .TransactionType(TransactionType.sale)
                .Build();
        }

        /// <summary>
        /// Adjusts an earlier authorisation to 0.99 with the capture qualifier. As with the other
        /// follow-up requests, original must not be null.
        /// </summary>
        internal static AuthAdjustmentParam AuthAdjustment(
            string transactionReference,
            FinancialReference original)
        {
            return new AuthAdjustmentParam.Builder()
                .AdditionalSaleData(DemoDefaults.AdditionalSaleData)
                .TransactionReference(transactionReference)
                .OrgTransactionReference(original.TransactionReference)
                .TotalAmount(DemoDefaults.AdjustmentAmount)
                .OrgTransactionDateTime(original.TransactionDateTime)
                .Gratuity(DemoDefaults.FinancialGratuity)
                .AmountQualifier(TypeOfAmountCode.capture)
                .Currency(ISO4217ActiveCurrency.USD)
                .TransactionType(TransactionType.sale)
                .AccountType(CardAccountTypeCode.credit)
                .Build();
        }

        /// <summary>
        /// Takes no transaction reference. It identifies the merchant and a fixed account
        /// reference, using the alternate cashier ID and a different merchant name from Payment.
        /// </summary>
        internal static BalanceInquiryParam BalanceInquiry()
        {
            return new BalanceInquiryParam.Builder()
                .CashierIdentification(DemoDefaults.AlternateCashierId)
                .AdditionalSaleData(DemoDefaults.AdditionalSaleData)
                .MerchantIdentification(DemoDefaults.MerchantId)
                .MerchantIdentificationName(DemoDefaults.BalanceMerchantName)
                .AccountReference("CHECKING-001")
                .AccountType(CardAccountTypeCode.credit)
                .Build();
        }

        /// <summary>
        /// Sets only the cashier, sale data and the new reference; no amount or card details are
        /// included.
        /// </summary>
        internal static CardAcquisitionParam CardAcquisition(string transactionReference)
        {
            return new CardAcquisitionParam.Builder()
                .CashierIdentification(DemoDefaults.AlternateCashierId)
                .AdditionalSaleData(DemoDefaults.AdditionalSaleData)
                .TransactionReference(transactionReference)
                .Build();
        }

        /// <summary>
        /// Requests end-of-day reconciliation keyed by merchant, POI, acquirer and a fixed POI
        /// reconciliation ID, with no transaction reference.
        /// </summary>
        internal static ReconciliationParam Reconciliation()
        {
            return new ReconciliationParam.Builder()
                .AdditionalSaleData(DemoDefaults.AdditionalSaleData)
                .MerchantIdentification(DemoDefaults.MerchantId)
                .MerchantIdentificationName(DemoDefaults.ReconciliationMerchantName)
                .PoiIdentificationId(DemoDefaults.PoiId)
                .ReconciliationType(ReconciliationTypeCode.eodForDateAndTime)
                .AcquirerIdentification(DemoDefaults.AcquirerId)
                .PoiReconciliationIdentification("00001")
                .Build();
        }

        /// <summary>
        /// The message bytes are the UTF-8 encoding of the fixed text. Both time limits are passed
        /// as the long value 60.
        /// </summary>
        internal static TransmissionParam Transmission()
        {
            return new TransmissionParam.Builder()
                .DestinationAddress(DemoDefaults.TransmissionAddress)
                .MaximumTransmissionTime(60L)
                .MessageToSend(Encoding.UTF8.GetBytes(DemoDefaults.TransmissionMessage))
                .MaximumWaitingTime(60L)
                .Build();
        }

        /// <summary>
        /// Passes the hex string through unchanged; BuildPrintEscHex produces a string of this
        /// form.
        /// </summary>
        internal static PrintParam Print(string escHex)
        {
            return new PrintParam.Builder()
                .EscCommand(escHex)
                .Build();
        }

        /// <summary>
        /// Wraps the text as one plain-text message for the customer display, with a minimum
        /// display time of 30 and a response required. The DisplayParam carries just that one
        /// entry.
        /// </summary>
        internal static DisplayParam Display(string content)
        {
            ActionMessageParam message = new ActionMessageParam.Builder()
                .Format(OutputFormatCode.PlainText)
                .MessageContent(content)
                .MessageDestination(ReceiptOutputTarget.CustomerDisplay)
                .MinimumDisplayTime(30L)
                .ResponseRequiredFlag(true)
                .Build();

            return new DisplayParam.Builder()
                .AddDisplayContent(message)
                .Build();
        }

        /// <summary>
        /// Uses the fixed NfcMessage text as tag content, with a detect count of 1 and a waiting
        /// time of 0.
        /// </summary>
        internal static NFCTagParam NfcTag()
        {
            return new NFCTagParam.Builder()
                .MessageContent(DemoDefaults.NfcMessage)
                .DetectCount(1L)
                .MaximumWaitingTime(0L)
                .Build();
        }

        /// <summary>
        /// Queries an earlier exchange by its exchange ID and transaction reference and asks for a
        /// receipt reprint. The original type is fixed to sale whatever operation the ID belongs
        /// to.
        /// </summary>
        internal static MessageStatusParam MessageStatus(
            string originalExchangeId,
            string originalTransactionReference)
        {
            return new MessageStatusParam.Builder()
                .OrgExchangeIdentification(originalExchangeId)
                .InitiatingPartyIdentification(DemoDefaults.InitiatingPartyId)
                .OrgTransactionReference(originalTransactionReference)
                .ReceiptReprintFlag(true)
                .OrgTransactionType(TransactionType.sale)
                .Build();
        }

        /// <summary>
        /// Aborts the exchange with the given ID, using a fixed reason text.
        /// </summary>
        internal static AbortParam Abort(string originalExchangeId)
        {
            return new AbortParam.Builder()
                .OrgExchangeIdentification(originalExchangeId)
                .AbortReason("Customer Abort")
                .Build();
        }

        /// <summary>
        /// Collects the receipt bytes in memory and returns them as uppercase hex, two characters
        /// per byte, which is the form Print takes. A null latestFinancial omits the trace and
        /// total lines but still writes the header and closing text.
        /// </summary>
        internal static string BuildPrintEscHex(FinancialReference latestFinancial)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Control byte sequences are written raw. Only the text lines go through WriteText
                // and its GBK encoding.
                Write(stream, new byte[] { 0x1B, 0x40 });
                Write(stream, new byte[] { 0x1B, 0x40, 0x1B, 0x21, 0x00 });
                WriteText(stream, "------------------------------\n");
                WriteText(stream, "MERCHANT COPY\n");
                WriteText(stream, "------------------------------\n");

                if (latestFinancial != null)
                {
                    WriteText(stream, "Trace no:" + latestFinancial.TransactionReference + "\n");
                    // The total is the fixed Payment amount and is not read from the reference.
                    WriteText(stream, "TOTAL AMOUNT:" + DemoDefaults.PaymentAmount + "\n");
                    WriteText(stream, "------------------------------\n");
                }

                WriteText(stream, "Please take you goods.\n");
                WriteText(stream, "Thanks for your patronage!\n");
                Write(stream, new byte[] { 0x1B, 0x4A, 0x64 });
                Write(stream, new byte[] { 0x1B, 0x4A, 0x64 });
                // ToArray takes everything written so far; the using block disposes the stream
                // once the hex is built.
                return BytesToHex(stream.ToArray());
            }
        }

        private static void WriteText(Stream stream, string text)
        {
            // Encoding.GetEncoding throws if GBK cannot be resolved on the running platform. The
            // receipt lines here are plain ASCII, which GBK encodes one byte per character.
            Write(stream, Encoding.GetEncoding("GBK").GetBytes(text));
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string BytesToHex(byte[] bytes)
        {
            // Capacity is two characters per byte. X2 pads with a leading zero and uses uppercase,
            // so byte 10 becomes "0A" and byte 255 becomes "FF".
            StringBuilder text = new StringBuilder(bytes.Length * 2);
            foreach (byte item in bytes)
            {
                text.Append(item.ToString("X2", CultureInfo.InvariantCulture));
            }

            return text.ToString();
        }
    }
}
