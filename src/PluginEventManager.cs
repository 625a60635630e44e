/*
 * Routes named plugin events from their raisers to registered handlers through one background
 * dispatch loop. RaiseEvent counts an event and queues it. The loop in worker_DoWork dequeues each
 * event, copies the handler list for its name under the shared lock, and notifies those handlers
 * in parallel. Two dictionaries, kept in step under that lock, map names to handlers and handlers
 * to names, so ReleaseEventHandler can drop every subscription of one handler. The abstract base
 * owns a statistics object whose timer turns the received and processed counters into per-second
 * rates, and it stops that timer when the manager is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Threading;
using System.Windows;

using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.SystemEx;

using NLog;
using System.Threading.Tasks;

namespace WELNEVEL.Framework.Rawe
{
    /// <summary>
    /// Base for event managers. It supplies the dispose-once guard and the statistics object, and
    /// leaves subscription, raising and subclass cleanup to Dispose(bool).
    /// </summary>
    public abstract class APluginEventManager : IPluginEventManager, IDisposable
    {
        private bool isDisposed;

        public abstract void RegisterEvent(IEventHandler handler, String name);

        public abstract void ReleaseEvent(IEventHandler handler, String name);

        public abstract void ReleaseEventHandler(IEventHandler handler);
        
        public abstract void RaiseEvent(object sender, PluginEvent e);

        /// <summary>
        /// DisposeImpl sets this before subclass cleanup runs; RegisterEvent checks it and ignores
        /// registrations that arrive after dispose.
        /// </summary>
        protected bool IsDisposed { get => isDisposed; set => isDisposed = value; }

        protected abstract void Dispose(bool disposing);

        public APluginEventManager()
        {
            IsDisposed = false;
            // Stats is created with the manager, so its 10-second timer starts as soon as any
            // manager is constructed.
            Stats = new EventManagerStats(this);
        }

        private EventManagerStats stats;
        internal EventManagerStats Stats { get => stats; set => stats = value; }

        /// <summary>
        /// Counters and per-second rates for one manager. Received is advanced by the raising
        /// threads under a lock on this object, Processed by the dispatch thread alone.
        /// </summary>
        public class EventManagerStats
        {
            /// <summary>
            /// Counter values at the previous tick. Each tick subtracts them from the current
            /// counters to get the growth in its window.
            /// </summary>
            long _lastReceived = 0;
            long _lastProcessed = 0;

            /// <summary>
            /// Measures the real length of each averaging window. It starts at construction, so the
            /// first tick covers the time from then.
            /// </summary>
            System.Diagnostics.Stopwatch _sinceLastTick = System.Diagnostics.Stopwatch.StartNew();

            System.Timers.Timer _avgTimer;
            APluginEventManager _manager;

            long received;
            double receivedInSecond;
            long processed;
            double processedInSecond;
            long notifications;

            public EventManagerStats(APluginEventManager manager)
            {
                _manager = manager;

                // AutoReset keeps its default of true, so Elapsed keeps firing until Stop disposes
                // the timer.
                this._avgTimer = new System.Timers.Timer(10000);
                this._avgTimer.Elapsed += new System.Timers.ElapsedEventHandler(_avgTimer_Elapsed);
                this._avgTimer.Enabled = true;
            }

            public long Received { get => received; internal set => received = value; }

            public double ReceivedInSecond { get => receivedInSecond; internal set => receivedInSecond = value; }

            public long Processed { get => processed; internal set => processed = value; }

            public double ProcessedInSecond { get => processedInSecond; internal set => processedInSecond = value; }

            public long Notifications { get => notifications; internal set => notifications = value; }

            internal long InQueue
            {
                // Counts events RaiseEvent has counted whose dispatch has not finished, including
                // the one being notified. For example, 120 received and 100 processed gives 20.
                // The two counters are read separately, so the result is only a snapshot.
                get { return (Received - Processed); }
            }

            /// <summary>
            /// Clears the counters and the last-tick snapshot, so the next tick measures from here.
            /// </summary>
            public void Reset()
            {
                Received = 0;
                ReceivedInSecond = 0;
                Processed = 0;
                ProcessedInSecond = 0;
                Notifications = 0;
                _lastReceived = 0;
                _lastProcessed = 0;
                _sinceLastTick.Restart();
            }

            public void Stop()
            {
                if (_avgTimer != null)
                {
                    _avgTimer.Stop();
                    _avgTimer.Dispose();
                }
            }

            /// <summary>
            /// Called on a thread-pool thread every 10 seconds. Each rate is the counter's growth
            /// divided by the time elapsed since the last tick on a monotonic clock, not by the
            /// nominal 10 seconds.
            /// For example, 250 more processed events over 10.2 s gives about 24.5 per second. The
            /// clock restarts as it is read and the last values are taken after the division, so
            /// the next tick measures only its own window.
            /// </summary>
            void _avgTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
            {
                double secondsSinceLastTick = _sinceLastTick.Elapsed.TotalSeconds;
                _sinceLastTick.Restart();
                ProcessedInSecond = (Processed - _lastProcessed) / secondsSinceLastTick;
                ReceivedInSecond = (Received - _lastReceived) / secondsSinceLastTick;
                _lastProcessed = Processed;
                _lastReceived = Received;
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing, because DisposeImpl checks IsDisposed first.
            DisposeImpl(true);
            GC.SuppressFinalize(this);
        }

        private void DisposeImpl(bool disposing)
        {
            if (!IsDisposed)
            {
                // The flag is set before any cleanup, so a re-entrant call made during Stop or the
                // subclass Dispose returns at once.
                IsDisposed = true;

                if (Stats != null)
                {
                    Stats.Stop();
                }

                Dispose(disposing);
            }
        }
    }

    /// <summary>
    /// Exported to MEF as a shared IPluginEventManager, so every importer in a container gets this
    /// same instance and its single queue.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IPluginEventManager))]
    public sealed class PluginEventManager : APluginEventManager
    {
        #region Classes

        /// <summary>
        /// Pairs one handler with one event. eventWorker_DoNotify requires an instance of exactly
        /// this type as its DoWorkEventArgs.Argument.
        /// </summary>
        private class EventWorker
        {
            private IEventHandler eventHandler;
            private PluginEvent pluginEvent;

            public IEventHandler EventHandler { get => eventHandler; set => eventHandler = value; }
            public PluginEvent PluginEvent { get => pluginEvent; set => pluginEvent = value; }
        }

        #endregion

        #region Variables

        /// <summary>
        /// Guards both dictionaries. Every read or write of them takes this lock, including the
        /// lookup in the dispatch loop.
        /// </summary>
        private object _locker = new Object();
        /// <summary>
        /// Reverse index from a handler to the names it subscribed. ReleaseEventHandler walks it. A
        /// handler registered twice for one name appears twice here and in _register.
        /// </summary>
        private Dictionary<IEventHandler, List<String>> _handlers = new Dictionary<IEventHandler, List<String>>();
        /// <summary>
        /// Forward index from an event name to its handlers, in registration order. A list emptied
        /// by ReleaseEvent stays in the dictionary under its name.
        /// </summary>
        private Dictionary<String, List<IEventHandler>> _register = new Dictionary<String, List<IEventHandler>>();

        /// <summary>
        /// RaiseEvent fills this from any thread, and worker_DoWork is the only consumer.
        /// </summary>
        private BlockingQueue<PluginEvent> _eventsQueue = new BlockingQueue<PluginEvent>();

        private ThreadWorker _worker = new ThreadWorker();
        private const int EVENT_WORKER_COUNT = 3;
        /// <summary>
        /// Holds EVENT_WORKER_COUNT workers. Each worker is returned here by
        /// eventWorker_RunWorkerCompleted after its job.
        /// </summary>
        private ResourcePool<ThreadWorker> _eventWorkerPool = new ResourcePool<ThreadWorker>();
        #endregion



        #region Globals
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        #region Methods
        public PluginEventManager()
        {
            _worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            // The dispatch loop starts at once. An event goes to whichever handlers are registered
            // when it is dequeued, or to none, not to those registered when it was raised.
            _worker.RunWorkerAsync(null);

            ThreadWorker ew;
            // Each pool worker notifies one handler of one event, then releases itself back to the
            // pool.
            for(int i=0; i<EVENT_WORKER_COUNT; i++)
            {
                ew = new ThreadWorker();
                ew.DoWork += new DoWorkEventHandler(eventWorker_DoNotify);
                ew.RunWorkerCompleted += new RunWorkerCompletedEventHandler(eventWorker_RunWorkerCompleted);
                _eventWorkerPool.Add(ew);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The field is cleared before the abort, so a second pass finds null and aborts
                // nothing.
                ThreadWorker w = _worker;
                _worker = null;
                if (w != null)
                {
                    w.Abort();
                }
            }
        }

        public override void RegisterEvent(IEventHandler handler, string name)
        {
            if (IsDisposed) return;
            if (handler == null) throw new PluginEventException("Handler can't be NULL.");
            if (name == null) throw new PluginEventException("Event name can't be NULL.");

            lock(_locker)
            {
                List<IEventHandler> ihs;
                // The first subscription to a name creates its list. There is no duplicate check,
                // so registering the same pair twice notifies that handler twice for each event.
                if(_register.TryGetValue(name, out ihs) == false)
                {
                    ihs = new List<IEventHandler>();
                    _register.Add(name, ihs);
                }
                ihs.Add(handler);
                
                List<string> ns;
                // The reverse index is updated in the same locked step, so the two dictionaries
                // never disagree when another thread looks.
                if (_handlers.TryGetValue(handler, out ns) == false)
                {
                    ns = new List<string>();
                    _handlers.Add(handler, ns);
                }
                ns.Add(name);                
            }
        }

        public override void ReleaseEventHandler(IEventHandler handler)
        {
            if (handler == null) throw new PluginEventException("Handler can't be NULL.");
            lock(_locker)
            {
                List<string> regNames;
                if (_handlers.TryGetValue(handler, out regNames))
                {
                    // The names are copied because ReleaseEvent removes from regNames, and may
                    // remove the handler's key, while this loop runs. ReleaseEvent takes _locker
                    // again, which works because a Monitor lock can be re-entered by the thread
                    // that holds it.
                    foreach (string name in regNames.ToArray())
                    {
                        ReleaseEvent(handler, name);
                    }
                }
            }
        }

        public override void ReleaseEvent(IEventHandler handler, string name)
        {
            if (handler == null) throw new PluginEventException("Handler can't be NULL.");
            if (name == null) throw new PluginEventException("Event name can't be NULL.");

            lock(_locker)
            {
                List<IEventHandler> ihs;
                // Releasing a pair that was never registered changes nothing. List.Remove drops
                // only the first occurrence, so a pair registered twice needs two releases.
                if (_register.TryGetValue(name, out ihs))
                {
                    ihs.Remove(handler);
                }

                List<string> ns;
                if (_handlers.TryGetValue(handler, out ns))
                {
                    ns.Remove(name);
                    // The handler's key is dropped once it has no names left, so the reverse index
                    // keeps only handlers that still have subscriptions.
                    if (ns.Count == 0)
                    {
                        _handlers.Remove(handler);
                    }
                }
            }
        }

        public override void RaiseEvent(object sender, PluginEvent e)
        {
            if (sender == null) throw new PluginEventException("Message sender can't be NULL", e);
            if (e == null) throw new PluginEventException("Raised event can't be null reference", e);
            // Counted before the enqueue, so an event is never processed before it is received.
            lock (Stats) Stats.Received++;
            _eventsQueue.Enqueue(e);
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            IEventHandler[] eventHandlers;

            List<IEventHandler> registeredHandlers;

            // The state is tested for equality, so any state with an extra flag, such as
            // AbortRequested, fails both checks and ends the loop.
            while (Thread.CurrentThread.ThreadState == ThreadState.Background || Thread.CurrentThread.ThreadState == ThreadState.Running)
            {
                try
                {
                    PluginEvent pluginEvent = _eventsQueue.Get();
                    // Only the lookup and copy run under the lock. Handlers run outside it, so a
                    // handler can register or release events without blocking the loop.
                    lock (_locker)
                    {
                        _register.TryGetValue(pluginEvent.Name, out registeredHandlers);
                        if (registeredHandlers != null)
                        {
                            // The array is a snapshot. A registration or release made during
                            // notification takes effect from the next dequeued event.
                            eventHandlers = registeredHandlers.ToArray();
                        }
                        else
                        {
                            eventHandlers = null;
                        }
                    }

                    if(eventHandlers != null)
                    {
                        // Handlers of one event run concurrently. Parallel.ForEach returns only
                        // when all of them have finished, so events are still dispatched one at a
                        // time, in queue order.
                        Parallel.ForEach(eventHandlers, eh =>
                        {
                            if(eh == null)
                            {
                                logger.Fatal("EventHandler is NULL reference");
                            }
                            DateTime start = DateTime.Now;
                            try
                            {
                                // The sender is passed as null; the raiser given to RaiseEvent is
                                // not forwarded to handlers.
                                eh.NotifyEvent(null, pluginEvent);
                            }
                            catch (Exception ex)
                            {
                                // A failing handler is logged and reported in a message box, and
                                // counting goes on, so one handler's exception does not stop the
                                // others.
                                logger.ErrorException(ex.Message, ex);
                                MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "Error: Notify event");
                            }
                            // Locked because the parallel bodies increment Notifications from
                            // several threads.
                            lock (Stats) Stats.Notifications++;

                            if(logger.IsTraceEnabled)
                            {
                                IPlugin plugin = eh as IPlugin;
                                if (plugin == null)
                                {
                                    // Durations are DateTime ticks of 100 ns, so a handler that
                                    // took 2 ms logs 20000.
                                    logger.Trace(string.Format("Notified[Event.Name={0}] => [time={1}]", pluginEvent.Name, (DateTime.Now - start).Ticks));
                                }   
                                else
                                {
                                    logger.Trace(string.Format("Notified[Plugin.ID={0}, Event.Name={1}] => [time={2}]", plugin.Id, pluginEvent.Name, (DateTime.Now - start).Ticks));
                                }
                            }
                        });
                    }
                }
                catch (ThreadAbortException)
                {
                    // Reached when the dispatch thread is aborted, as Dispose does.
                    logger.Info("PluginManager worker thread has been terminated.");
                }
                catch (Exception ex)
                {
                    // Failures outside a handler, such as in the dequeue or the lookup, are
                    // reported the same way, and the loop moves on.
                    logger.ErrorException(ex.Message, ex);
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "Error");
                }
                // Incremented once per dequeued event, whether or not it had handlers and even if
                // one failed. Notifications counts each handler notified, above.
                Stats.Processed++;
            }
        }

        private void eventWorker_DoNotify(object sender, DoWorkEventArgs e)
        {
            // Runs on a pool worker. It notifies one handler of the event carried in an
            // EventWorker argument and catches any failure itself, logging it and showing it in a
            // message box.
            if (!(sender is ThreadWorker))
            {
                logger.FatalException("Sender must be type of 'ThreadWorker'", new ArgumentException());
            }
            else
            {
                try
                {
                    if (!(e.Argument is EventWorker)) throw new ArgumentException("Event background worker must get 'EventWorker' instance as argument.");

                    EventWorker eventAndHandler = (EventWorker)e.Argument;
                    eventAndHandler.EventHandler.NotifyEvent(null, eventAndHandler.PluginEvent);
                }
                catch (Exception ex)
                {
                    logger.ErrorException(ex.Message, ex);
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "Error");
                }
            }
        }

        private void eventWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!(sender is ThreadWorker))
            {
                logger.FatalException("Sender must be type of 'ThreadWorker'", new ArgumentException());
            }

            // Returns the worker to the pool after each job, so it can take the next one.
            _eventWorkerPool.Release((ThreadWorker)sender);
        }
        #endregion
    }
}
