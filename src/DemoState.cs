/*
 * Tracks the demo's exchanges in memory. Each started exchange becomes an ExchangeActivity with an
 * increasing sequence number and a state string, and is later found by exchange ID to record
 * progress or a final state. DemoState also keeps the latest business exchange and the last
 * financial and pre-auth references for follow-up requests. It counts active, completed and failed
 * exchanges, including failures that never got an activity. ActivityEntry is a separate record
 * whose detail text grows line by line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaleSystemDemo
{
    /// <summary>
    /// Holds an earlier transaction's reference, date-time and exchange ID, which follow-up
    /// requests copy as the original transaction. The values are set only by the constructor.
    /// </summary>
    internal sealed class FinancialReference
    {
        internal FinancialReference(
            string transactionReference,
            string transactionDateTime,
            string exchangeId)
        {
            TransactionReference = transactionReference;
            TransactionDateTime = transactionDateTime;
            ExchangeId = exchangeId;
        }

        internal string TransactionReference
        {
            get;
            private set;
        }

        internal string TransactionDateTime
        {
            get;
            private set;
        }

        internal string ExchangeId
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Records one exchange's lifecycle. Each starts Active with the current local time, and
    /// DemoState later replaces State and Detail; Detail holds only the latest text unless
    /// AppendDetail joins onto it.
    /// </summary>
    internal sealed class ExchangeActivity
    {
        internal ExchangeActivity(
            long sequence,
            string exchangeId,
            string operation,
            string detail,
            bool isBusiness)
        {
            Sequence = sequence;
            ExchangeId = exchangeId;
            Operation = operation;
            Detail = detail;
            IsBusiness = isBusiness;
            // Every activity begins Active; DemoState's mark methods change only activities still
            // in this state.
            State = "Active";
            StartedAt = DateTime.Now;
        }

        internal long Sequence
        {
            get;
            private set;
        }

        internal string ExchangeId
        {
            get;
            private set;
        }

        internal string Operation
        {
            get;
            private set;
        }

        internal string Detail
        {
            get;
            set;
        }

        internal bool IsBusiness
        {
            get;
            private set;
        }

        internal string State
        {
            get;
            set;
        }

        internal DateTime StartedAt
        {
            get;
            private set;
        }

        /// <summary>
        /// Uses ordinal comparison, so only the exact string Active counts; lower-case active would
        /// not.
        /// </summary>
        internal bool IsActive
        {
            get { return string.Equals(State, "Active", StringComparison.Ordinal); }
        }
    }

    internal sealed class ActivityEntry
    {
        /// <summary>
        /// Detail text accumulates here, with each appended piece ending in CRLF.
        /// </summary>
        private readonly System.Text.StringBuilder _detail =
            new System.Text.StringBuilder();

        internal ActivityEntry(
            long sequence,
            string type,
            string source,
            string exchangeId,
            string state,
            string detail)
        {
            Sequence = sequence;
            Type = type;
            Source = source;
            ExchangeId = exchangeId;
            State = state;
            OccurredAt = DateTime.Now;
            // The constructor's detail goes through the same append rules, so a blank detail
            // leaves Detail empty.
            AppendDetail(detail);
        }

        internal long Sequence
        {
            get;
            private set;
        }

        internal DateTime OccurredAt
        {
            get;
            private set;
        }

        internal string Type
        {
            get;
            private set;
        }

        internal string Source
        {
            get;
            private set;
        }

        internal string ExchangeId
        {
            get;
            private set;
        }

        internal string State
        {
            get;
            set;
        }

        internal string Detail
        {
            get { return _detail.ToString(); }
        }

        /// <summary>
        /// Requires an exact, case-sensitive match on the type string Transaction.
        /// </summary>
        internal bool IsTransaction
        {
            get { return string.Equals(Type, "Transaction", StringComparison.Ordinal); }
        }

        internal void AppendDetail(string detail)
        {
            // Blank pieces are ignored rather than adding empty lines.
            if (string.IsNullOrWhiteSpace(detail))
            {
                return;
            }

            if (_detail.Length > 0 && !_detail.ToString().EndsWith("\r\n", StringComparison.Ordinal))
            {
                _detail.Append("\r\n");
            }

            // Trims trailing whitespace before adding one CRLF, so "Paid  " plus a newline is
            // stored as "Paid" followed by a single CRLF.
            _detail.Append(detail.TrimEnd()).Append("\r\n");
        }
    }

    internal sealed class DemoState
    {
        /// <summary>
        /// Incremented before use, so the first activity gets sequence 1 and no sequence repeats
        /// within one DemoState.
        /// </summary>
        private long _nextSequence;
        /// <summary>
        /// Counts failures that had no activity to mark; FailedCount adds this to the Failed
        /// activities.
        /// </summary>
        private int _untrackedFailureCount;
        private readonly List<ExchangeActivity> _activities = new List<ExchangeActivity>();

        internal DemoState()
        {
            CurrentDestination = "SDK Default";
        }

        internal string CurrentDestination
        {
            get;
            set;
        }

        internal string LatestBusinessExchangeId
        {
            get;
            private set;
        }

        internal string LatestBusinessOperation
        {
            get;
            private set;
        }

        internal FinancialReference LatestFinancial
        {
            get;
            set;
        }

        internal FinancialReference LatestPreAuth
        {
            get;
            set;
        }

        /// <summary>
        /// Returns a new list on each read, newest sequence first. The list is new, but the
        /// activity objects are the same ones held internally.
        /// </summary>
        internal IReadOnlyList<ExchangeActivity> Activities
        {
            get
            {
                return _activities
                    .OrderByDescending(activity => activity.Sequence)
                    .ToList();
            }
        }

        internal int ActiveCount
        {
            get { return _activities.Count(activity => activity.IsActive); }
        }

        /// <summary>
        /// Aborted exchanges count as completed. A state other than Active, Completed, Aborted or
        /// Failed falls into none of the three counts.
        /// </summary>
        internal int CompletedCount
        {
            get
            {
                return _activities.Count(activity =>
                    string.Equals(activity.State, "Completed", StringComparison.Ordinal) ||
                    string.Equals(activity.State, "Aborted", StringComparison.Ordinal));
            }
        }

        internal int FailedCount
        {
            get
            {
                return _activities.Count(activity =>
                    string.Equals(activity.State, "Failed", StringComparison.Ordinal)) +
                       _untrackedFailureCount;
            }
        }

        internal ExchangeActivity RecordStarted(
            string operation,
            string exchangeId,
            string detail,
            bool isBusiness)
        {
            // A second start with an existing ID (compared ignoring case) returns the first
            // activity unchanged and leaves the latest-business fields alone. A blank ID never
            // matches, so each start with a blank ID adds a new activity.
            ExchangeActivity existing = FindById(exchangeId);
            if (existing != null)
            {
                return existing;
            }

            ExchangeActivity activity = new ExchangeActivity(
                ++_nextSequence,
                exchangeId,
                operation,
                detail,
                isBusiness);
            _activities.Add(activity);

            // Only business activities move the latest-business fields; other activities leave
            // them as they were.
            if (isBusiness)
            {
                LatestBusinessExchangeId = exchangeId;
                LatestBusinessOperation = operation;
            }

            return activity;
        }

        internal ExchangeActivity FindById(string exchangeId)
        {
            if (string.IsNullOrWhiteSpace(exchangeId))
            {
                return null;
            }

            // Compares IDs ignoring case; LastOrDefault picks the most recently added match.
            return _activities.LastOrDefault(activity =>
                string.Equals(activity.ExchangeId, exchangeId, StringComparison.OrdinalIgnoreCase));
        }

        internal ExchangeActivity FindLatestActive(
            string operation,
            bool? isBusiness = null)
        {
            // A null isBusiness matches both kinds. Operation names compare case-sensitively, and
            // the highest sequence wins.
            return _activities
                .Where(activity => activity.IsActive &&
                                   string.Equals(activity.Operation, operation, StringComparison.Ordinal) &&
                                   (!isBusiness.HasValue || activity.IsBusiness == isBusiness.Value))
                .OrderByDescending(activity => activity.Sequence)
                .FirstOrDefault();
        }

        internal ExchangeActivity LatestActiveBusiness
        {
            get
            {
                return _activities
                    .Where(activity => activity.IsActive && activity.IsBusiness)
                    .OrderByDescending(activity => activity.Sequence)
                    .FirstOrDefault();
            }
        }

        internal bool MarkIntermediate(string exchangeId, string detail)
        {
            ExchangeActivity activity = FindById(exchangeId);
            // Unknown or finished exchanges are left alone and the caller gets false, so a late
            // intermediate update cannot overwrite a final detail.
            if (activity == null || !activity.IsActive)
            {
                return false;
            }

            activity.Detail = detail;
            return true;
        }

        internal bool MarkFinished(string exchangeId, string state, string detail)
        {
            ExchangeActivity activity = FindById(exchangeId);
            // Only an Active activity can be finished, so a second finish for the same ID returns
            // false and keeps the first state.
            if (activity == null || !activity.IsActive)
            {
                return false;
            }

            activity.State = state;
            activity.Detail = detail;
            return true;
        }

        internal bool AppendDetail(string exchangeId, string detail)
        {
            ExchangeActivity activity = FindById(exchangeId);
            // Unlike the mark methods, this also appends to finished activities. Existing text is
            // trimmed at the end and joined with CRLF, so "Started" plus "Done" gives "Started",
            // CRLF, "Done".
            if (activity == null || string.IsNullOrWhiteSpace(detail))
            {
                return false;
            }

            activity.Detail = string.IsNullOrWhiteSpace(activity.Detail)
                ? detail
                : activity.Detail.TrimEnd() + "\r\n" + detail;
            return true;
        }

        internal ExchangeActivity MarkLatestActiveByOperation(
            string operation,
            string state,
            string detail)
        {
            // Matches on operation only, with either business flag, and returns null when no
            // activity with that operation is active.
            ExchangeActivity activity = FindLatestActive(operation);
            if (activity == null)
            {
                return null;
            }

            activity.State = state;
            activity.Detail = detail;
            return activity;
        }

        internal void RecordUntrackedFailure()
        {
            _untrackedFailureCount++;
        }
    }
}
