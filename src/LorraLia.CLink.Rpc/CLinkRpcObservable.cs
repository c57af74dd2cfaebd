using System;
using System.Threading;

namespace LorraLia.CLink.Rpc;

/// <summary>Creates Reactive Extensions observables from synchronous protocol streaming loops.</summary>
public static class CLinkRpcObservable
{
    /// <summary>
    /// Creates an observable. Each successful subscription runs <paramref name="streamLoop" /> on the subscriber
    /// thread until normal completion, error, or unsubscription.
    /// </summary>
    public static IObservable<T> Create<T>(Action<IObserver<T>, CancellationToken> streamLoop)
    {
        ArgumentNullException.ThrowIfNull(streamLoop);
        return new SynchronousObservable<T>(streamLoop);
    }

    /// <summary>
    /// Subscribe blocks: the whole stream loop runs on the subscribing thread before the
    /// subscription is returned, so a caller only gets the disposable back after the stream has
    /// ended.
    /// </summary>
    private sealed class SynchronousObservable<T>(Action<IObserver<T>, CancellationToken> streamLoop)
        : IObservable<T>
    {
        public IDisposable Subscribe(IObserver<T> observer)
        {
            ArgumentNullException.ThrowIfNull(observer);
            var subscription = new Subscription(observer, streamLoop);
            subscription.Run();
            return subscription;
        }

        private sealed class Subscription(
            IObserver<T> observer,
            Action<IObserver<T>, CancellationToken> streamLoop) : IDisposable
        {
            private readonly CancellationTokenSource cancellation = new();
            private int cancellationRequested;
            private int completed;

            public void Run()
            {
                try
                {
                    streamLoop(observer, cancellation.Token);
                    // If cancellation was requested the observer gets no OnCompleted, so an
                    // unsubscribed observer sees no terminal notification.
                    if (!cancellation.IsCancellationRequested)
                    {
                        observer.OnCompleted();
                    }
                }
                catch (Exception exception)
                {
                    // An exception raised because of unsubscription is swallowed rather than
                    // reported through OnError.
                    if (!cancellation.IsCancellationRequested)
                    {
                        observer.OnError(exception);
                    }
                }
                finally
                {
                    // The completed flag makes Dispose return early, and this exchange ensures the
                    // token source is disposed at most once.
                    if (Interlocked.Exchange(ref completed, 1) == 0)
                    {
                        cancellation.Dispose();
                    }
                }
            }

            public void Dispose()
            {
                // Once the subscriber returns, it may dispose the CancellationTokenSource.
                // A late unsubscribe is therefore a safe no-op instead of racing cancellation.
                if (Volatile.Read(in completed) != 0)
                {
                    return;
                }

                // Only the first Dispose call reaches Cancel; later calls return here.
                if (Interlocked.Exchange(ref cancellationRequested, 1) != 0)
                {
                    return;
                }

                try
                {
                    cancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // A normal loop can win the completion race between the check above and cancellation.
                    // Once its finally block owns cancellation.Dispose(), that race has no valid resource.
                }
            }
        }
    }
}
