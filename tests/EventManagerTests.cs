/*
 * Tests the event broker, composed from a catalog that holds PluginEventManager alone; xUnit
 * creates a new instance, and so a new container, for each test. Events are raised on the test
 * thread and handled on the broker's dispatch thread, so each test waits until Stats.Processed
 * reaches a count before it checks what the handlers recorded. Handler records every notification,
 * can sample the shared stats, and can throw. Tick calls the stats' private timer handler
 * directly, so the per-second rates can be checked without waiting for the timer.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using WELNEVEL.Framework.Rawe;
using WELNEVEL.Framework.Rawe.Core;
using Xunit;

namespace PluginFramework.Tests
{
    public class EventManagerTests : IDisposable
    {
        private class Handler : IEventHandler
        {
            /// <summary>
            /// A concurrent queue because the dispatch thread writes it while the test thread reads
            /// it.
            /// </summary>
            public readonly ConcurrentQueue<string> Names = new ConcurrentQueue<string>();
            /// <summary>
            /// Starts as a non-null value so that Assert.Null shows a notification really delivered
            /// a null sender.
            /// </summary>
            public object Sender = "not notified";
            public int NotifiedThread;
            /// <summary>
            /// Starts at the maximum so that Math.Min keeps the smallest InQueue seen over all
            /// notifications.
            /// </summary>
            public long InQueueSeen = long.MaxValue;
            public APluginEventManager.EventManagerStats Stats;
            public bool Throws;

            public void NotifyEvent(object sender, PluginEvent e)
            {
                Sender = sender;
                NotifiedThread = Thread.CurrentThread.ManagedThreadId;
                if (Stats != null) InQueueSeen = Math.Min(InQueueSeen, Stats.InQueue);
                Names.Enqueue(e.Name);
                // The name is recorded before the throw, so a failing handler still counts each
                // notification.
                if (Throws) throw new InvalidOperationException("handler failed");
            }
        }

        private readonly CompositionContainer container = new CompositionContainer(new TypeCatalog(typeof(PluginEventManager)));
        private readonly IPluginEventManager manager;
        private readonly APluginEventManager.EventManagerStats stats;

        public EventManagerTests()
        {
            manager = container.GetExportedValue<IPluginEventManager>();
            stats = ((PluginEventManager)manager).Stats;
        }

        public void Dispose()
        {
            container.Dispose();
        }

        private void Raise(params string[] names)
        {
            foreach (string name in names) manager.RaiseEvent(this, new PluginEvent(name));
        }

        private void WaitProcessed(long count)
        {
            // Waits at most 10 s, then the assert fails instead of hanging; it also fails if
            // Processed overshoots the count.
            SpinWait.SpinUntil(() => stats.Processed >= count, 10000);
            Assert.Equal(count, stats.Processed);
        }

        private void Tick()
        {
            // The method is found by its name as a string, so renaming it makes GetMethod return
            // null and the test throw.
            typeof(APluginEventManager.EventManagerStats).GetMethod("_avgTimer_Elapsed", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(stats, new object[] { null, null });
        }

        [Fact]
        public void RaisedEventReachesHandlersOfItsNameOnTheDispatchThread()
        {
            Handler handler = new Handler();
            manager.RegisterEvent(handler, "A");

            // B has no handler, but it is still processed, so the wait is for 2.
            Raise("A", "B");
            WaitProcessed(2);

            Assert.Equal(new[] { "A" }, handler.Names);
            // The handler receives a null sender even though Raise passes this.
            Assert.Null(handler.Sender);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, handler.NotifiedThread);
        }

        [Fact]
        public void ReleaseEventStopsOneNameAndReleaseEventHandlerStopsAll()
        {
            Handler handler = new Handler();
            Handler other = new Handler();
            manager.RegisterEvent(handler, "A");
            manager.RegisterEvent(handler, "B");
            manager.RegisterEvent(other, "A");

            // Only handler's A registration goes; its B registration and other's A remain.
            manager.ReleaseEvent(handler, "A");
            Raise("A", "B");
            WaitProcessed(2);
            Assert.Equal(new[] { "B" }, handler.Names);
            Assert.Equal(new[] { "A" }, other.Names);

            manager.ReleaseEventHandler(handler);
            Raise("A", "B");
            // Processed is cumulative: 2 from before plus 2 new gives 4.
            WaitProcessed(4);
            Assert.Equal(new[] { "B" }, handler.Names);
            Assert.Equal(new[] { "A", "A" }, other.Names);
        }

        [Fact]
        public void NullArgumentsThrowPluginEventException()
        {
            Handler handler = new Handler();
            Assert.Throws<PluginEventException>(() => manager.RegisterEvent(null, "A"));
            Assert.Throws<PluginEventException>(() => manager.RegisterEvent(handler, null));
            Assert.Throws<PluginEventException>(() => manager.ReleaseEvent(null, "A"));
            Assert.Throws<PluginEventException>(() => manager.ReleaseEvent(handler, null));
            Assert.Throws<PluginEventException>(() => manager.ReleaseEventHandler(null));
            Assert.Throws<PluginEventException>(() => manager.RaiseEvent(null, new PluginEvent("A")));
            Assert.Throws<PluginEventException>(() => manager.RaiseEvent(this, null));
        }

        [Fact]
        public void FailingHandlerIsReportedAndLaterEventsAreStillDispatched()
        {
            Handler failing = new Handler { Throws = true };
            Handler handler = new Handler();
            manager.RegisterEvent(failing, "A");
            manager.RegisterEvent(handler, "A");

            // The failing handler throws on both events, yet the second handler and the second
            // event are still served.
            Raise("A", "A");
            WaitProcessed(2);

            Assert.Equal(2, failing.Names.Count);
            Assert.Equal(2, handler.Names.Count);
        }

        [Fact]
        public void StatisticsCountEventsNotificationsAndRates()
        {
            Handler first = new Handler { Stats = stats };
            manager.RegisterEvent(first, "A");
            manager.RegisterEvent(new Handler(), "A");

            // Received is 3. Each A reaches two handlers and B reaches none, giving 2 × 2 = 4
            // notifications.
            Raise("A", "B", "A");
            WaitProcessed(3);
            // Some time passes before Tick, and any rate from 0.1 to 30 per second for these 3
            // events is accepted.
            Thread.Sleep(100);
            Tick();

            Assert.Equal(3, stats.Received);
            Assert.Equal(0, stats.InQueue);
            Assert.Equal(4, stats.Notifications);
            // The event being notified still counts as in the queue, so it leaves the queue only
            // after its handlers ran.
            Assert.True(first.InQueueSeen >= 1, "an event being dispatched is still in the queue");
            Assert.InRange(stats.ReceivedInSecond, 0.1, 30);
            Assert.Equal(stats.ReceivedInSecond, stats.ProcessedInSecond);

            // Reset zeroes the counters, and the next Tick brings the rates to 0 as well.
            stats.Reset();
            Tick();
            Assert.Equal(new double[] { 0, 0, 0, 0, 0 }, new double[] { stats.Received, stats.Processed, stats.Notifications, stats.ReceivedInSecond, stats.ProcessedInSecond });
        }

        [Fact]
        public void ReceivedCountsRaisesFromSeveralThreads()
        {
            // 4 threads × 50000 raises = 200000, and Received must count every one of them with no
            // increment lost.
            const int threads = 4, raises = 50000;
            Parallel.For(0, threads, new ParallelOptions { MaxDegreeOfParallelism = threads }, t =>
            {
                for (int i = 0; i < raises; i++) Raise("unhandled");
            });

            WaitProcessed(threads * raises);
            Assert.Equal(threads * raises, stats.Received);
        }

        [Fact]
        public void DisposingTheContainerStopsDispatchAndIgnoresRegistration()
        {
            Handler handler = new Handler();
            manager.RegisterEvent(handler, "A");
            Raise("A");
            WaitProcessed(1);

            // After disposal, RegisterEvent(null, null) does not throw as it does in the
            // null-argument test, and the later raise is never processed.
            container.Dispose();
            manager.RegisterEvent(null, null);
            Raise("A");
            Thread.Sleep(300);

            Assert.Equal(1, stats.Processed);
            Assert.Single(handler.Names);
        }
    }
}
