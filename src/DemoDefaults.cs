/*
 * Holds fixed request values for the demo and two counters shared across threads. One counter
 * yields eight-digit transaction references and the other a growing shopping-cart quantity for
 * display messages. Amounts stay as decimal strings, which is the form the parameter builders
 * receive them in.
 */
using System.Globalization;
using System.Threading;

namespace SaleSystemDemo
{
    internal static class DemoDefaults
    {
        /// <summary>
        /// Changed only through Interlocked.Increment, so concurrent callers each get a distinct
        /// value. It starts at zero, so the first reference is 00000001.
        /// </summary>
        private static int _referenceSequence;
        /// <summary>
        /// Backs NextDisplayMessage; each call raises the shown quantity and amount by one.
        /// </summary>
        private static int _displayProductQuantity;

        internal const string PaymentAmount = "2.99";
        internal const string PreAuthAmount = "0.99";
        internal const string RefundAmount = "2.09";
        internal const string AdjustmentAmount = "0.99";
        internal const string PaymentCashBack = "1.00";
        internal const string PaymentGratuity = "1.00";
        internal const string FinancialGratuity = "10";
        internal const string Currency = "USD";
        internal const string CashierId = "CASHIER001";
        internal const string AlternateCashierId = "1234567890";
        internal const string InitiatingPartyId = "00000003";
        internal const string MerchantId = "000000000000001";
        internal const string MerchantName = "Test Merchant";
        internal const string BalanceMerchantName = "Burger Bliss";
        internal const string ReconciliationMerchantName = "test merchantname";
        internal const string PoiId = "00000001";
        internal const string AcquirerId = "testAcquirerIdentification";
        internal const string AdditionalSaleData = "{\"batchNumber\":\"000001\", \"issuerName\":\"TEST BANK PLC\"}";
        internal const string TransmissionAddress = "192.168.34.56";
        internal const string TransmissionMessage = "Hello CallanexNPT";
        internal const string NfcMessage = "https://www.apple.com/";

        internal static string NextTransactionReference()
        {
            // Modulo keeps at most eight digits and D8 left-pads with zeros, so the 5th call gives
            // 00000005 and the 100000000th gives 00000000. Once the counter passes int.MaxValue it
            // wraps negative, and the result then carries a minus sign.
            return (Interlocked.Increment(ref _referenceSequence) % 100000000)
                .ToString("D8", CultureInfo.InvariantCulture);
        }

        internal static string NextDisplayMessage()
        {
            // The quantity also serves as the dollar amount at one dollar per item: the third call
            // gives qty "3" and amount "$3.00".
            int quantity = Interlocked.Increment(ref _displayProductQuantity);
            string quantityText = quantity.ToString(CultureInfo.InvariantCulture);
            string amount = "$" + quantity.ToString("0.00", CultureInfo.InvariantCulture);

            // Doubled braces are literal JSON braces for string.Format. {0} fills received,
            // actualHarvest and subTotal with the same amount, and {1} fills the quantity. Neither
            // value is escaped; both come from the number formatting above.
            return string.Format(
                CultureInfo.InvariantCulture,
                "{{\"refId\":\"shoppingCart\",\"data\":{{\"received\":\"{0}\",\"discount\":\"$0.00\",\"change\":\"$0.00\",\"actualHarvest\":\"{0}\",\"details\":[{{\"number\":\"1\",\"name\":\"Strawberry Cheese Cake\",\"price\":\"$1.00\",\"qty\":\"{1}\",\"subTotal\":\"{0}\"}}]}}}}",
                amount,
                quantityText);
        }
    }
}
