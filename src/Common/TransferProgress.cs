using System;
using System.Windows.Threading;

namespace GalraNo.AuditMessageRecovery.Common
{
    /// <summary>
    /// Progress information for MSMQ transfer operations (import/export of audit messages).
    /// </summary>
    public class TransferProgress
    {
        /// <summary>
        /// Status and itemName are optional. When they are null, DispatcherProgress keeps the last
        /// non-null value it has not yet shown.
        /// </summary>
        public TransferProgress(int processed, int total, string status = null, string itemName = null)
        {
            Processed = processed;
            Total = total;
            Status = status;
            ItemName = itemName;
        }

        /// <summary>
        /// Name of the currently processed item (file or queue).
        /// </summary>
        public string ItemName { get; }

        /// <summary>
        /// Number of items processed so far.
        /// </summary>
        public int Processed { get; }

        /// <summary>
        /// Total number of items to process.
        /// </summary>
        public int Total { get; }

        /// <summary>
        /// Optional human-readable status message.
        /// </summary>
        public string Status { get; }
    }

    /// <summary>
    /// An <see cref="IProgress{T}"/> wrapper that marshals progress callbacks to a captured
    /// <see cref="Dispatcher"/>. Only the latest progress report is enqueued on the dispatcher
    /// at any given time, at background priority, so a fast-reporting background
    /// task (e.g. a continuous per-message counter) never starves queued input.
    /// </summary>
    public class DispatcherProgress : IProgress<TransferProgress>
    {
        private readonly Action<TransferProgress> _handler;
        private readonly Dispatcher _dispatcher;
        private readonly object _lock = new object();
        /// <summary>
        /// These fields are guarded by _lock because Report runs on worker threads and UpdateUi
        /// runs on the dispatcher thread.
        /// </summary>
        private TransferProgress _latest;
        private string _latestStatus;
        private string _latestItemName;
        /// <summary>
        /// True while an UpdateUi call is queued. This limits the dispatcher to one pending update
        /// at a time.
        /// </summary>
        private bool _updatePending;

        public DispatcherProgress(Action<TransferProgress> handler)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            // Captures the dispatcher of the thread that builds this object, so it has to be
            // created on the UI thread.
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        public void Report(TransferProgress value)
        {
            if (value == null) return;

            lock (_lock)
            {
                _latest = value;
                // A report without Status or ItemName must not wipe out one that has not been
                // shown yet, so only non-null values overwrite the stored ones.
                if (value.Status != null)
                {
                    _latestStatus = value.Status;
                }

                if (value.ItemName != null)
                {
                    _latestItemName = value.ItemName;
                }

                if (_updatePending) return; // Already queued; let the pending update pick up the latest value.
                _updatePending = true;
            }

            // This is posted outside the lock so the worker never holds _lock while it talks to
            // the dispatcher.
            _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(UpdateUi));
        }

        private void UpdateUi()
        {
            TransferProgress value;
            string status;
            string itemName;
            lock (_lock)
            {
                value = _latest;
                status = _latestStatus;
                itemName = _latestItemName;
                // The stored status and item name are cleared after each delivery, so each one
                // reaches the handler once. Processed and Total always carry the most recent
                // values.
                _latestStatus = null;
                _latestItemName = null;
                _updatePending = false;
            }

            // value is never null here, because Report stores a non-null value before it sets
            // _updatePending.
            _handler(new TransferProgress(value.Processed, value.Total, status, itemName));
        }
    }

    /// <summary>
    /// Convenience extensions for deriving int-count progress reporters from a <see cref="TransferProgress"/> reporter.
    /// </summary>
    public static class TransferProgressExtensions
    {
        /// <summary>
        /// Returns an <see cref="IProgress{T}"/> that forwards int count reports to this reporter after mapping them through <paramref name="createReport"/>.
        /// </summary>
        public static IProgress<int> ForCount(this IProgress<TransferProgress> progress, Func<int, TransferProgress> createReport)
        {
            // A null reporter gives back a null IProgress<int>, so callers must use "?." when they
            // report.
            return progress == null ? null : new CountProgress(count => progress.Report(createReport(count)));
        }

        /// <summary>
        /// Like the mapping overload, but offsets every int count by <paramref name="offset"/> before reporting it (e.g. when counting items
        /// across multiple sequential sub-operations rather than restarting per-operation).
        /// </summary>
        public static IProgress<int> ForCount(this IProgress<TransferProgress> progress, int offset, int total)
        {
            // Example: with offset 500 and total 2000, a count of 30 is reported as 530 of 2000.
            return ForCount(progress, count => new TransferProgress(offset + count, total));
        }

        private class CountProgress : IProgress<int>
        {
            private readonly Action<int> _report;

            public CountProgress(Action<int> report) => _report = report;

            public void Report(int value) => _report(value);
        }
    }
}
