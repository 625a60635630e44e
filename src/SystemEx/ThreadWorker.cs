using System;
using System.ComponentModel;
using System.Threading;

namespace WELNEVEL.SystemEx
{
    /// <summary>
    /// Runs DoWork on a background thread of its own, then raises RunWorkerCompleted on that thread.
    /// Unlike BackgroundWorker, the thread can be aborted.
    /// </summary>
    public class ThreadWorker
    {
        private Thread _thread;

        public event DoWorkEventHandler DoWork;

        public event RunWorkerCompletedEventHandler RunWorkerCompleted;

        public void RunWorkerAsync(object argument)
        {
            _thread = new Thread(() => Run(argument)) { IsBackground = true };
            _thread.Start();
        }

        public void Abort()
        {
            _thread?.Abort();
        }

        private void Run(object argument)
        {
            DoWorkEventArgs args = new DoWorkEventArgs(argument);
            Exception error = null;
            try
            {
                DoWork?.Invoke(this, args);
            }
            catch (Exception exc)
            {
                error = exc;
            }
            RunWorkerCompleted?.Invoke(this, new RunWorkerCompletedEventArgs(args.Result, error, args.Cancel));
        }
    }
}
