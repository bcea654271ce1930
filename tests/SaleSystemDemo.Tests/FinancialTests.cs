/*
 * Drives the demo's main form through each financial operation and checks the state and result
 * fields that the activity grid records for it. Each test opens its own FormDriver, so it starts
 * from a freshly shown form. Operations are started through Run, which waits for a new activity
 * row to leave Active. Result values are then read from that row's detail text with Field. Several
 * tests first run a Payment or PreAuth, because the operation under test only starts once a
 * compatible successful exchange exists.
 */
using System.Globalization;
using Xunit;
using static SaleSystemDemo.Tests.FormDriver;

namespace SaleSystemDemo.Tests
{
    public class FinancialTests
    {
        [Fact]
        public void PaymentShowsIntermediateThenCompletesAndBecomesLatest()
        {
            using (FormDriver driver = new FormDriver())
            {
                // Click rather than Run, so the test can see the row while it is still Active and
                // catch the intermediate result before the final one.
                driver.Click("Payment");
                Assert.Equal("Active", driver.State("Payment"));
                driver.WaitUntil(() => driver.Detail("Payment").Contains("Intermediate result"));
                // An intermediate result does not end the exchange: the row stays Active until the
                // final callback.
                Assert.Equal("Active", driver.State("Payment"));
                // WaitUntil pumps the message loop every 20 ms and fails the test after its
                // default 8000 ms, reporting the activity text.
                driver.WaitUntil(() => driver.State("Payment") != "Active");

                string detail = driver.Detail("Payment");
                Assert.Equal("Completed", driver.State("Payment"));
                Assert.Equal("2.99", Field(detail, "Total Amount"));
                Assert.Equal("USD", Field(detail, "Currency"));
                Assert.Equal("411111******1111", Field(detail, "Masked PAN"));
                Assert.Matches("^[0-9]{6}$", Field(detail, "Authorization Code"));
                // Field returns an empty string when the line is missing, so this checks that the
                // reference line exists and has a value.
                Assert.NotEqual(string.Empty, Field(detail, "Transaction Reference"));
                // The label must end with the text in the fourth cell of the Payment row, which
                // ties the label to this exchange.
                Assert.Equal("Last business exchange: Payment / " + driver.Row("Payment").Cells[3].Value, driver.LabelStartingWith("Last business exchange: "));
            }
        }

        [Fact]
        public void PreAuthCompletesAndBecomesLatest()
        {
            using (FormDriver driver = new FormDriver())
            {
                // Run returns the row's state once it is no longer Active, so "Completed" here is
                // the final state.
                Assert.Equal("Completed", driver.Run("PreAuth"));
                Assert.Equal("preAuth", Field(driver.Detail("PreAuth"), "Transaction Type"));
                Assert.Equal("Last business exchange: PreAuth / " + driver.Row("PreAuth").Cells[3].Value, driver.LabelStartingWith("Last business exchange: "));
            }
        }

        [Fact]
        public void PreAuthCompletionNeedsPreAuthThenPointsAtIt()
        {
            using (FormDriver driver = new FormDriver())
            {
                // With no PreAuth yet, the completion is refused before any exchange starts, and
                // the row reads "Not started".
                Assert.Equal("Not started", driver.Run("PreAuth Completion"));
                Assert.Contains("Not started: No compatible successful PreAuth is available.", driver.Detail("PreAuth Completion"));

                // A Payment is no PreAuth: the completion still has nothing to complete.
                driver.Run("Payment");
                Assert.Equal("Not started", driver.Run("PreAuth Completion"));

                driver.Run("PreAuth");
                string preAuth = driver.Detail("PreAuth");
                Assert.Equal("Completed", driver.Run("PreAuth Completion"));
                string completion = driver.Detail("PreAuth Completion");
                // The completion's record carries the reference and date time of the PreAuth just
                // run, taken from that PreAuth's detail lines.
                Assert.Contains("Original Transaction Reference: " + Field(preAuth, "Transaction Reference"), completion);
                Assert.Contains("Original Transaction Date Time: " + Field(preAuth, "Transaction Date Time"), completion);
            }
        }

        [Fact]
        public void RefundNeedsPaymentThenCompletes()
        {
            using (FormDriver driver = new FormDriver())
            {
                // The refusal text shows that a successful PreAuth would also satisfy a Refund,
                // not only a Payment.
                Assert.Equal("Not started", driver.Run("Refund"));
                Assert.Contains("Not started: No compatible successful Payment or PreAuth is available.", driver.Detail("Refund"));

                driver.Run("Payment");
                Assert.Equal("Completed", driver.Run("Refund"));
                // The refund amount differs from the 2.99 payment, so it is not simply a copy of
                // the original amount.
                Assert.Equal("2.09", Field(driver.Detail("Refund"), "Total Amount"));
            }
        }

        [Fact]
        public void ReversalCompletesOnceThenFailsAsAlreadyReversed()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.Run("Payment");
                Assert.Equal("Completed", driver.Run("Reversal"));
                // The reversal amount equals the reversed Payment's 2.99.
                Assert.Equal("2.99", Field(driver.Detail("Reversal"), "Total Amount"));

                // The second reversal still starts, unlike a refused operation, but it ends
                // Failed, with the reason given in its record.
                Assert.Equal("Failed", driver.Run("Reversal"));
                Assert.Contains("already reversed", Field(driver.Detail("Reversal"), "Reason"));
            }
        }

        [Fact]
        public void AuthAdjustmentOfPreAuthCompletes()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.Run("PreAuth");
                Assert.Equal("Completed", driver.Run("Auth Adjustment"));
                Assert.Equal("0.99", Field(driver.Detail("Auth Adjustment"), "Total Amount"));
            }
        }

        [Fact]
        public void BalanceInquiryShowsCardBalanceLessApprovedSales()
        {
            using (FormDriver driver = new FormDriver())
            {
                Assert.Equal("Completed", driver.Run("Balance Inquiry"));
                // Invariant culture makes "." the decimal separator whatever the machine's culture
                // is.
                decimal before = decimal.Parse(Field(driver.Detail("Balance Inquiry"), "Total Amount"), CultureInfo.InvariantCulture);

                driver.Run("Payment");
                driver.Run("Balance Inquiry");
                decimal after = decimal.Parse(Field(driver.Detail("Balance Inquiry"), "Total Amount"), CultureInfo.InvariantCulture);
                // One 2.99 Payment lowers the reported balance by exactly that amount; for
                // example, 100.00 before gives 97.01 after.
                Assert.Equal(before - 2.99m, after);
            }
        }

        [Fact]
        public void CardAcquisitionReadsTheCard()
        {
            using (FormDriver driver = new FormDriver())
            {
                Assert.Equal("Completed", driver.Run("Card Acquisition"));
                string detail = driver.Detail("Card Acquisition");
                Assert.Equal("476173******0119", Field(detail, "Masked PAN"));
                Assert.Equal("VISA", Field(detail, "Card Brand"));
            }
        }

        [Fact]
        public void ReconciliationCountsTypesApprovedSinceTheLastOne()
        {
            using (FormDriver driver = new FormDriver())
            {
                // The first reconciliation closes whatever came before this test, so the next one
                // counts only the exchanges run here.
                Assert.Equal("Completed", driver.Run("Reconciliation"));
                driver.Run("Payment");
                driver.Run("Payment");
                driver.Run("PreAuth");
                driver.Run("Reconciliation");
                // Two Payments and one PreAuth give two totals sets, one per transaction type, not
                // one per exchange.
                Assert.Equal("2", Field(driver.Detail("Reconciliation"), "Totals Sets"));
                Assert.Equal("00001", Field(driver.Detail("Reconciliation"), "POI Reconciliation ID"));

                driver.Run("Reconciliation");
                // An immediate second reconciliation finds nothing approved since the previous
                // one.
                Assert.Equal("0", Field(driver.Detail("Reconciliation"), "Totals Sets"));
            }
        }
    }
}
