/*
 * Runs a caller-supplied loop on its own background thread, pinned to one processor on Windows
 * when an index is given, and reports the loop's outcome as a task. Start blocks until the thread
 * is running. Stop cancels the token passed to the loop and joins the thread. After a stop
 * request, the cancellation source is disposed once, by whichever of Stop or the thread's exit
 * reaches it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LorraLia.CLink.Rpc
{
    internal static class CLinkRpcReaderWorker
    {
        public static ICLinkRpcReaderWorker Create(Action<CancellationToken> action, Func<int> getWorkerThreadId, int? processorIndex) =>
            new DedicatedThreadReaderWorker(action, getWorkerThreadId, processorIndex);

        private sealed class DedicatedThreadReaderWorker : ICLinkRpcReaderWorker
        {
            private readonly Action<CancellationToken> action;
            private readonly Func<int> getWorkerThreadId;
            private readonly CancellationTokenSource cancellationTokenSource = new();
            /// <summary>
            /// Continuations run asynchronously, so code awaiting Completion never resumes inline
            /// on the reader thread.
            /// </summary>
            private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            private readonly Thread thread;
            private readonly int? processorIndex;
            private int started;
            private int stopRequested;
            private int cancellationTokenSourceDisposed;

            public DedicatedThreadReaderWorker(Action<CancellationToken> action, Func<int> getWorkerThreadId, int? processorIndex)
            {
                this.action = action;
                this.getWorkerThreadId = getWorkerThreadId;
                this.processorIndex = processorIndex;
                thread = new Thread(Run) { IsBackground = true, Name = "CLinkRPC Reader" };
            }

            public Task Completion => completion.Task;

            public void Start()
            {
                thread.Start();
                // Spins until Run has entered the affinity scope and set started, so on return the
                // thread is about to invoke the action.
                while (Volatile.Read(ref started) == 0)
                    Thread.SpinWait(1);
            }

            public void Dispose() => Stop(TimeSpan.FromMilliseconds(250));

            public bool Stop(TimeSpan timeout)
            {
                Volatile.Write(ref stopRequested, 1);
                CancelWorker();
                // When called from the worker thread itself, joining would block forever, so Stop
                // returns false. The thread's finally block then disposes the source, because
                // stopRequested is already set.
                if (getWorkerThreadId() == Environment.CurrentManagedThreadId)
                    return false;
                // On a join timeout the source stays alive for the still-running thread, which
                // disposes it when it exits.
                if (thread.IsAlive && !thread.Join(timeout))
                    return false;
                DisposeCancellationTokenSource();
                return true;
            }

            private void Run()
            {
                try
                {
                    using (processorIndex is { } index ? ThreadAffinityScope.TryPinCurrentThread(index) : null)
                    {
                        Volatile.Write(ref started, 1);
                        action(cancellationTokenSource.Token);
                        completion.TrySetResult();
                    }
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
                finally
                {
                    // Disposes only after a stop request; without one, a later Stop may still call
                    // Cancel on this source.
                    if (Volatile.Read(ref stopRequested) != 0)
                        DisposeCancellationTokenSource();
                }
            }

            private void CancelWorker()
            {
                try
                {
                    cancellationTokenSource.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            private void DisposeCancellationTokenSource()
            {
                // The Interlocked exchange lets Stop and Run race here while Dispose still runs at
                // most once.
                if (Interlocked.Exchange(ref cancellationTokenSourceDisposed, 1) != 0)
                    return;
                cancellationTokenSource.Dispose();
            }
        }

        private sealed class ThreadAffinityScope : IDisposable
        {
            private readonly nuint previousMask;

            private ThreadAffinityScope(nuint previousMask) => this.previousMask = previousMask;

            public static ThreadAffinityScope? TryPinCurrentThread(int processorIndex)
            {
                var maximumProcessors = IntPtr.Size * 8;
                // Returns null, so no pinning, when not on Windows or when the index is negative,
                // not below the processor count, or not below the bit width of a native-sized mask
                // (64 in a 64-bit process).
                if (!OperatingSystem.IsWindows() || processorIndex < 0 || processorIndex >= Environment.ProcessorCount || processorIndex >= maximumProcessors)
                    return null;

                // For example, index 3 gives mask 0b1000, which is 8.
                nuint requestedMask = (nuint)1 << processorIndex;
                Thread.BeginThreadAffinity();
                nuint previousMask = SetThreadAffinityMask(GetCurrentThread(), requestedMask);
                // A zero return means the call failed, so the affinity hint is ended and no scope
                // is returned.
                if (previousMask == 0)
                {
                    Thread.EndThreadAffinity();
                    return null;
                }

                return new ThreadAffinityScope(previousMask);
            }

            public void Dispose()
            {
                SetThreadAffinityMask(GetCurrentThread(), previousMask);
                Thread.EndThreadAffinity();
            }

            [DllImport("kernel32.dll")]
            private static extern nint GetCurrentThread();

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern nuint SetThreadAffinityMask(nint hThread, nuint dwThreadAffinityMask);
        }
    }
}
