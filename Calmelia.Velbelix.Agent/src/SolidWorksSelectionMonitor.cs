/*
 * Polls a selection-reading delegate on a background single-threaded-apartment thread and raises
 * SelectionChanged only when the snapshot's stable key changes. Start creates the worker once.
 * Each turn of the loop polls, then waits up to the interval on the stop and refresh events, so
 * RequestRefresh, Pause and Resume all cut the wait short. While paused, the worker waits with no
 * timeout. syncRoot guards the paused and disposed flags and the latest snapshot and key, and the
 * event is raised outside that lock. Dispose signals stop, joins the worker for up to one second,
 * and disposes the events only if the worker has ended.
 */
using System;
using System.Threading;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksSelectionMonitor : IDisposable
    {
        private readonly object syncRoot = new object();
        /// <summary>
        /// Auto-reset, so several Set calls between two waits wake the worker only once, which
        /// merges them into one extra poll.
        /// </summary>
        private readonly AutoResetEvent refreshSignal =
            new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once set, stop stays signalled for both the WaitOne(0) loop check and
        /// every later WaitAny.
        /// </summary>
        private readonly ManualResetEvent stopSignal =
            new ManualResetEvent(false);
        private readonly Func<SolidWorksSelectionSnapshot> readSelection;
        private readonly int intervalMilliseconds;
        /// <summary>
        /// Stop is first: when both events are set, WaitAny reports the lowest index, so stop wins
        /// over refresh.
        /// </summary>
        private readonly WaitHandle[] waitHandles;
        private Thread workerThread;
        private bool paused;
        private bool disposed;
        private SolidWorksSelectionSnapshot latestSnapshot =
            new SolidWorksSelectionSnapshot();
        /// <summary>
        /// Starts empty, and a snapshot with no items and no error also gives an empty key. So a
        /// first poll that finds nothing selected raises no event.
        /// </summary>
        private string latestStableKey = string.Empty;

        public event Action<SolidWorksSelectionSnapshot> SelectionChanged;

        public SolidWorksSelectionMonitor(
            Func<SolidWorksSelectionSnapshot> readSelection,
            int intervalMilliseconds)
        {
            if (readSelection == null)
            {
                throw new ArgumentNullException("readSelection");
            }

            this.readSelection = readSelection;
            // Intervals below 100 ms are raised to 100. For example, 20 becomes 100.
            this.intervalMilliseconds = Math.Max(100, intervalMilliseconds);
            waitHandles = new WaitHandle[] { stopSignal, refreshSignal };
        }

        public void Start()
        {
            lock (syncRoot)
            {
                // A second Start, or a Start after Dispose, does nothing. workerThread is never
                // cleared, so a monitor cannot be restarted.
                if (disposed || workerThread != null)
                {
                    return;
                }

                workerThread = new Thread(Run)
                {
                    IsBackground = true
                };
                // readSelection is always called on this single-threaded-apartment worker thread.
                workerThread.SetApartmentState(ApartmentState.STA);
                workerThread.Start();
            }
        }

        public SolidWorksSelectionSnapshot GetLatestSnapshot()
        {
            lock (syncRoot)
            {
                // Returns the stored instance, not a copy. Before the first poll, this is the
                // empty snapshot created with the field.
                return latestSnapshot ?? new SolidWorksSelectionSnapshot();
            }
        }

        public void Pause()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                // Wakes a worker that is in its timed wait, so it sees the flag and moves into the
                // untimed paused wait.
                paused = true;
                refreshSignal.Set();
            }
        }

        public void Resume()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                // The refresh signal ends the untimed paused wait, so the worker polls at once.
                paused = false;
                refreshSignal.Set();
            }
        }

        public void RequestRefresh()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }
            }

            // Wakes the worker for an immediate poll. While paused, the worker only loops back
            // into its paused wait.
            refreshSignal.Set();
        }

        public void Dispose()
        {
            Thread threadToJoin;
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                threadToJoin = workerThread;
                stopSignal.Set();
                refreshSignal.Set();
            }

            // With no worker there is nothing to join. A Dispose called on the worker itself, for
            // example from a SelectionChanged handler, skips the join, which could never finish.
            // workerFinished then stays false and the events are kept.
            var workerFinished = threadToJoin == null;
            if (threadToJoin != null &&
                !ReferenceEquals(Thread.CurrentThread, threadToJoin))
            {
                workerFinished = threadToJoin.Join(1000);
            }

            // The events are released only once the worker has exited and can no longer wait on them.
            if (workerFinished)
            {
                refreshSignal.Dispose();
                stopSignal.Dispose();
            }
        }

        private void Run()
        {
            Thread.CurrentThread.Name = "SolidWorks selection monitor";

            while (!stopSignal.WaitOne(0))
            {
                if (IsPaused())
                {
                    // No timeout: only stop (index 0) or refresh ends this wait, and refresh just
                    // re-checks the pause flag.
                    var signalIndex = WaitHandle.WaitAny(waitHandles);
                    if (signalIndex == 0)
                    {
                        return;
                    }
                    continue;
                }

                PollOnce();

                var waitIndex = WaitHandle.WaitAny(waitHandles, intervalMilliseconds);
                if (waitIndex == 0)
                {
                    break;
                }
            }
        }

        private void PollOnce()
        {
            // Reads outside the lock, so a slow read does not block GetLatestSnapshot or the
            // control methods.
            var snapshot = ReadSnapshot();
            var stableKey = SolidWorksSelectionSnapshotFormatter
                .GetStableKey(snapshot);

            Action<SolidWorksSelectionSnapshot> notify;
            lock (syncRoot)
            {
                // Stored even when the key is unchanged, so GetLatestSnapshot returns the newest
                // capture, with its newer timestamp.
                latestSnapshot = snapshot;
                if (string.Equals(
                    stableKey,
                    latestStableKey,
                    StringComparison.Ordinal))
                {
                    return;
                }

                latestStableKey = stableKey;
                // The handler is copied under the lock and then invoked outside it on the worker
                // thread, so handlers never run while holding syncRoot.
                notify = SelectionChanged;
            }

            if (notify != null)
            {
                notify(snapshot);
            }
        }

        private bool IsPaused()
        {
            lock (syncRoot)
            {
                return paused;
            }
        }

        private SolidWorksSelectionSnapshot ReadSnapshot()
        {
            try
            {
                // A null result becomes an empty snapshot. Any exception becomes an error
                // snapshot, and since the message is part of the stable key, a new error message
                // raises SelectionChanged.
                return readSelection() ?? new SolidWorksSelectionSnapshot();
            }
            catch (Exception ex)
            {
                return SolidWorksSelectionReader.Error(ex.Message);
            }
        }
    }
}
