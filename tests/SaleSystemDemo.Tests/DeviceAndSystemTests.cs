using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using static SaleSystemDemo.Tests.FormDriver;

namespace SaleSystemDemo.Tests
{
    public class DeviceAndSystemTests
    {
        [Fact]
        public void TransmissionEchoesTheMessage()
        {
            using (FormDriver driver = new FormDriver())
            {
                Assert.Equal("Completed", driver.Run("Transmission"));
                Assert.Equal("17", Field(driver.Detail("Transmission"), "Received Message Length"));
            }
        }

        [Fact]
        public void PrintAfterPaymentCarriesTraceNumberAndTotal()
        {
            using (FormDriver driver = new FormDriver())
            {
                // Reads the number after "ESC Hex Length: " in the Print detail; if the text is
                // missing, the group is empty and int.Parse throws.
                int EscHexLength() => int.Parse(Regex.Match(driver.Detail("Print"), "ESC Hex Length: ([0-9]+)").Groups[1].Value);
                Assert.Equal("Completed", driver.Run("Print"));
                int withoutPayment = EscHexLength();

                driver.Run("Payment");
                // After a payment, the receipt gains these lines, and each ASCII character adds
                // two hex digits. For example, a 10-character reference gives 9+10+19+30+1 = 69
                // characters, so the hex grows by 138.
                string trace = "Trace no:" + Field(driver.Detail("Payment"), "Transaction Reference") + "\nTOTAL AMOUNT:2.99\n" + new string('-', 30) + "\n";
                Assert.Equal("Completed", driver.Run("Print"));
                Assert.Equal(withoutPayment + 2 * trace.Length, EscHexLength());
            }
        }

        [Fact]
        public void DisplayAnswersEachContentAndAddsACakePerClick()
        {
            using (FormDriver driver = new FormDriver())
            {
                Assert.Equal("Completed", driver.Run("Display"));
                Assert.Equal("1", Field(driver.Detail("Display"), "Output Count"));
                // The second click must show this quantity plus one, so the demo keeps the count
                // across runs on the same form.
                int first = int.Parse(Regex.Match(driver.Detail("Display"), "\"qty\":\"([0-9]+)\"").Groups[1].Value);

                driver.Run("Display");
                Assert.Contains("\"qty\":\"" + (first + 1) + "\"", driver.Detail("Display"));
            }
        }

        [Fact]
        public void NfcTagGivesTheRequestedDetectCount()
        {
            using (FormDriver driver = new FormDriver())
            {
                Assert.Equal("Completed", driver.Run("NFC Tag"));
                Assert.Equal("1", Field(driver.Detail("NFC Tag"), "Detect Count"));
            }
        }

        [Fact]
        public void MessageStatusReportsTheLatestBusinessExchangeResult()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.Run("Payment");
                // Cell 3 of the Payment row is read as its exchange ID, which the Message Status
                // detail must repeat as the original ID.
                string paymentId = (string)driver.Row("Payment").Cells[3].Value;
                Assert.Equal("Completed", driver.Run("Message Status"));
                string detail = driver.Detail("Message Status");
                Assert.Equal(paymentId, Field(detail, "Original Exchange ID"));
                Assert.Equal("SUCCEED", Field(detail, "Payment Result"));
                // Only the payment slot is filled, because the final result is a payment, so the
                // refund field shows empty.
                Assert.Equal(string.Empty, Field(detail, "Refund Result"));
            }
        }

        [Fact]
        public void AbortWhilePaymentIsActiveLeavesItAborted()
        {
            using (FormDriver driver = new FormDriver())
            {
                // Click rather than Run, so the payment is still waiting for the card when Abort
                // is sent.
                driver.Click("Payment");
                Assert.Equal("Active", driver.State("Payment"));
                Assert.Equal("Completed", driver.Run("Abort"));
                // The Abort's own result arrives first and the aborted payment's result after it,
                // so the Payment row is awaited.
                driver.WaitUntil(() => driver.Detail("Payment").Contains("Aborted"));
                Assert.Equal("Aborted", driver.State("Payment"));
                Assert.Contains("Abort accepted; active target marked Aborted", driver.Detail("Payment"));
                // The Abort event is raised only after both results have been delivered.
                driver.WaitUntil(() => driver.Row("Abort", "Event") != null);
            }
        }

        [Fact]
        public void AbortOfEndedTargetKeepsItsStateAndAddsANote()
        {
            using (FormDriver driver = new FormDriver())
            {
                // Print has already ended, so the Abort succeeds but leaves the target's state
                // unchanged.
                driver.Run("Print");
                Assert.Equal("Completed", driver.Run("Abort"));
                Assert.Equal("Completed", driver.State("Print"));
                Assert.Contains("Abort accepted for ended target", driver.Detail("Print"));
                Assert.Contains("original state preserved: Completed", driver.Detail("Print"));
            }
        }

        [Fact]
        public void TerminalEventsAppearAsEventRowsAndLatestEvent()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.Run("Card Acquisition");
                // The card read raises CardInserted about 1.5 s into the exchange, on a worker
                // thread, so the event row is awaited.
                driver.WaitUntil(() => driver.Row("CardInserted", "Event") != null);
                Assert.Equal("Received", driver.Row("CardInserted", "Event").Cells[4].Value);
                Assert.Contains("Initiating Party: 0000000", driver.Detail("CardInserted", "Event"));
                Assert.StartsWith("Latest event: CardInserted @ ", driver.LabelStartingWith("Latest event: "));
            }
        }

        [Fact]
        public void CopyDetailCopiesSelectedRowAndClearKeepsOnlyActiveRows()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.Run("NFC Tag");
                driver.Click("Copy Detail");
                Assert.Equal(driver.Detail("NFC Tag"), Clipboard.GetText());

                driver.Click("Payment");
                // Clear leaves only the row that is still running; the final wait lets that
                // payment reach Completed.
                driver.Click("Clear");
                Assert.Null(driver.Row("NFC Tag"));
                Assert.Equal("Active", driver.State("Payment"));
                Assert.Equal(1, driver.ActivityGrid.Rows.Count);
                driver.WaitUntil(() => driver.State("Payment") == "Completed");
            }
        }
    }

    public class DemoOperationParametersTests
    {
        [Fact]
        public void PrintWithoutFinancialReferenceHasHeaderAndFooterOnly()
        {
            string hex = DemoOperationParameters.BuildPrintEscHex(null);
            // Turns each pair of hex digits back into one byte.
            byte[] bytes = Enumerable.Range(0, hex.Length / 2).Select(index => System.Convert.ToByte(hex.Substring(index * 2, 2), 16)).ToArray();
            string text = Encoding.ASCII.GetString(bytes);
            // The receipt opens with ESC @ twice, then ESC ! with mode 0.
            Assert.StartsWith("\u001B@\u001B@\u001B!\0", text);
            Assert.Contains("MERCHANT COPY\n", text);
            Assert.Contains("Thanks for your patronage!\n", text);
            Assert.DoesNotContain("Trace no:", text);
            Assert.DoesNotContain("TOTAL AMOUNT", text);
        }
    }
}
