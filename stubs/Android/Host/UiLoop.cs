// Stand-in for Android's main Looper/MessageQueue: one UI thread that runs posted work in order,
// with a SynchronizationContext so await continuations come back to it.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.Host
{
    internal sealed class UiLoop : SynchronizationContext
    {
        sealed class Item
        {
            public long Due;
            public Action Work;
            public object Owner;
        }

        readonly object gate = new object();
        readonly List<Item> items = new List<Item>();
        readonly Thread thread;
        bool stopped;

        public UiLoop()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "ui" };
            thread.Start();
        }

        public bool IsCurrent
        {
            get { return Thread.CurrentThread == thread; }
        }

        static long Now
        {
            get { return Environment.TickCount64; }
        }

        public void Post(Action work, long delayMs = 0, object owner = null)
        {
            lock (gate)
            {
                // Work posted after Stop is silently dropped; Android's Handler.post reports this
                // by returning false.
                if (stopped)
                    return;
                var item = new Item { Due = Now + Math.Max(0, delayMs), Work = work, Owner = owner };
                int i = items.Count;
                while (i > 0 && (items[i - 1].Due > item.Due))
                    i--;
                items.Insert(i, item);
                Monitor.PulseAll(gate);
            }
        }

        public void Remove(object owner, Action work)
        {
            lock (gate)
                items.RemoveAll(x => x.Owner == owner && (work == null || Equals(x.Work, work)));
        }

        public void Stop()
        {
            lock (gate)
            {
                stopped = true;
                items.Clear();
                Monitor.PulseAll(gate);
            }
            // The work item running now finishes before a new session starts.
            if (!IsCurrent)
                thread.Join(5000);
        }

        /// <summary>Runs work on this thread and waits for it and for what it posted.</summary>
        public void Invoke(Action work, int timeoutMs)
        {
            if (IsCurrent)
            {
                Guard(work);
                return;
            }
            var done = new ManualResetEventSlim();
            Post(() =>
            {
                Guard(work);
                Post(() => Post(() => Post(done.Set)));
            });
            done.Wait(timeoutMs);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Post(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            Invoke(() => d(state), Timeout.Infinite);
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        static void Guard(Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                Phone.Crash(ex);
            }
        }

        void Run()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                Action work;
                lock (gate)
                {
                    while (true)
                    {
                        if (stopped)
                            return;
                        if (items.Count > 0)
                        {
                            long wait = items[0].Due - Now;
                            if (wait <= 0)
                                break;
                            Monitor.Wait(gate, (int)Math.Min(wait, int.MaxValue));
                        }
                        else
                            Monitor.Wait(gate);
                    }
                    work = items[0].Work;
                    items.RemoveAt(0);
                }
                Guard(work);
            }
        }
    }
}
