/*
 * Checks DemoState's exchange bookkeeping and DemoLogFormatter's text directly, without showing a
 * form.
 */
using System.Collections.Generic;
using PayExplorerConnect;
using Xunit;

namespace SaleSystemDemo.Tests
{
    public class DemoStateTests
    {
        [Fact]
        public void ResultBeforeStartKeepsOneRowAndItsFinalState()
        {
            DemoState state = new DemoState();
            // The result is recorded before the start, as happens when the callback wins the race.
            state.RecordStarted("Payment", "X1", "Result callback arrived before start was recorded", true);
            Assert.True(state.MarkFinished("X1", "Completed", "Response: SUCCEED"));

            // The later start with a lower-case ID matches the existing row: it makes no second
            // row and keeps the final state.
            ExchangeActivity started = state.RecordStarted("Payment", "x1", "Started", true);
            Assert.Equal("Completed", started.State);
            Assert.Single(state.Activities);
            Assert.Equal(1, state.CompletedCount);
        }

        [Fact]
        public void IntermediateKeepsRowActiveUntilFinalAndLateResultsChangeNothing()
        {
            DemoState state = new DemoState();
            state.RecordStarted("Payment", "X2", "Started", true);
            // An intermediate result leaves the exchange Active.
            Assert.True(state.MarkIntermediate("X2", "Intermediate callback received"));
            Assert.Equal(1, state.ActiveCount);

            Assert.True(state.MarkFinished("X2", "Aborted", "Abort accepted"));
            // Once an exchange is final, later intermediate or final results return false and
            // leave its state alone.
            Assert.False(state.MarkIntermediate("X2", "late"));
            Assert.False(state.MarkFinished("X2", "Failed", "late"));
            Assert.Equal("Aborted", state.FindById("X2").State);
            // An Aborted exchange counts as completed, not failed.
            Assert.Equal(1, state.CompletedCount);
            Assert.Equal(0, state.FailedCount);
        }

        [Fact]
        public void FailuresWithoutExchangeAreCountedButMakeNoRow()
        {
            DemoState state = new DemoState();
            // With no active Refund there is nothing to mark; the failure is counted through
            // RecordUntrackedFailure and adds no row.
            Assert.Null(state.MarkLatestActiveByOperation("Refund", "Failed", "SDK error"));
            state.RecordUntrackedFailure();
            Assert.Equal(1, state.FailedCount);
            Assert.Empty(state.Activities);
            Assert.Null(state.FindById(" "));
        }
    }

    public class DemoLogFormatterTests
    {
        [Fact]
        public void BlankResultFieldsAreLeftOut()
        {
            // An empty result prints only its Response line, with no lines for blank fields.
            string text = DemoLogFormatter.FormatFinancialResult(new BalanceInquiryResult());
            Assert.Equal("  Response: SUCCEED" + System.Environment.NewLine, text);
        }

        [Fact]
        public void BlankParametersShowAsNotSet()
        {
            // A whitespace-only destination and an empty parameter value both print as "(not
            // set)".
            string text = DemoLogFormatter.BeginRecord("Refund", " ", new[] { new KeyValuePair<string, string>("SN", "") });
            Assert.Contains("Destination: (not set)" + System.Environment.NewLine, text);
            Assert.Contains("  SN: (not set)" + System.Environment.NewLine, text);
        }
    }
}
