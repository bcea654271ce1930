/*
 * Builds plain-text log blocks. A header records the timestamp, operation, destination and request
 * parameters, followed by a result section for retailer or financial replies, or an error section.
 * Blank values in the header and error print as a placeholder. Blank result fields are dropped
 * entirely.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PayExplorerConnect;

namespace SaleSystemDemo
{
    internal static class DemoLogFormatter
    {
        internal static string BeginRecord(
            string operation,
            string destination,
            IEnumerable<KeyValuePair<string, string>> parameters)
        {
            StringBuilder text = new StringBuilder();
            // A 72-dash rule opens each record, so consecutive records stay visually apart.
            text.AppendLine(new string('-', 72));
            // The timestamp uses local time, not UTC, formatted with the invariant culture so
            // digits and separators do not vary by machine.
            text.AppendFormat(CultureInfo.InvariantCulture, "[{0:yyyy-MM-dd HH:mm:ss}] {1}\r\n", DateTime.Now, operation);
            text.AppendLine("Destination: " + Safe(destination));
            text.AppendLine("Parameters:");

            // Parameters print in the caller's enumeration order. Duplicate keys each print, blank
            // values show as (not set), and a null sequence throws.
            foreach (KeyValuePair<string, string> item in parameters)
            {
                text.AppendLine("  " + item.Key + ": " + Safe(item.Value));
            }

            return text.ToString();
        }

        internal static string FormatRetailerResult(BaseRetailerResult result)
        {
            StringBuilder text = new StringBuilder();
            Add(text, "Exchange ID", result.ExchangeIdentification);
            Add(text, "Response", result.Response.ToString());
            Add(text, "Reason", result.ResponseReason);
            Add(text, "Auth Reason", result.AuthRspnReason);
            Add(text, "Additional Information", result.AdditionalResponseInformation);
            Add(text, "Recipient", result.RecipientPartyIdentification);
            return text.ToString();
        }

        internal static string FormatFinancialResult(BaseFinancialResult result)
        {
            // Starts from the retailer section, so financial output lists those lines first and
            // then appends the transaction fields.
            StringBuilder text = new StringBuilder(FormatRetailerResult(result));
            Add(text, "Transaction Reference", result.TransactionReference);
            Add(text, "Transaction Date Time", result.TransactionDateTime);
            Add(text, "Transaction Type", result.TransactionType.ToString());
            Add(text, "Total Amount", result.TotalAmount);
            Add(text, "Currency", result.Currency.ToString());
            Add(text, "Merchant", result.MerchantIdentificationName);
            Add(text, "POI ID", result.PoiIdentificationId);
            Add(text, "Masked PAN", result.MaskedPAN);
            Add(text, "Card Brand", result.CardBrand);
            Add(text, "Authorization Code", result.AuthorisationCode);
            return text.ToString();
        }

        internal static string Error(int code, string message)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "Error:\r\n  Code: {0}\r\n  Message: {1}\r\n",
                code,
                Safe(message));
        }

        /// <summary>
        /// Skips null, empty or whitespace values, so result sections list only the fields the
        /// reply actually set.
        /// </summary>
        private static void Add(StringBuilder text, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                text.AppendLine("  " + name + ": " + value);
            }
        }

        /// <summary>
        /// Substitutes (not set) so that a missing destination, parameter value or message still
        /// produces a visible line.
        /// </summary>
        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "(not set)" : value;
        }
    }
}
