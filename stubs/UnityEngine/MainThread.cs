// Stand-in for the engine's main-thread SynchronizationContext: continuations posted from any thread
// (async/await in scripts) run on the main thread when the player loop pumps it once per frame.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    internal sealed class MainThread : SynchronizationContext
    {
        static int s_ThreadId = Environment.CurrentManagedThreadId;
        static readonly MainThread s_Context = new MainThread();
        readonly ConcurrentQueue<(SendOrPostCallback, object)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        internal static bool IsCurrent => Environment.CurrentManagedThreadId == s_ThreadId;

        internal static void Install()
        {
            s_ThreadId = Environment.CurrentManagedThreadId;
            SetSynchronizationContext(s_Context);
        }

        public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrent)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Post(_ =>
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                }, null);
                done.Wait();
                if (error != null) throw error;
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        // Runs what was queued before this call; work queued while running waits for the next pump.
        internal static void Pump()
        {
            int count = s_Context.m_Queue.Count;
            while (count-- > 0 && s_Context.m_Queue.TryDequeue(out var item))
            {
                try
                {
                    item.Item1(item.Item2);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
