/*
 * Adapts a WPF Dispatcher to ISynchronizeInvoke, so code written against that interface runs its
 * delegates on the dispatcher's thread. BeginInvoke wraps the queued operation in a
 * DispatcherAsyncResult. EndInvoke unwraps that result, blocks until the operation finishes and
 * returns its value.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace gardaNix.Sync
{
    internal class DispatcherSynchronizingObject : ISynchronizeInvoke
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherSynchronizingObject(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }


        public bool InvokeRequired
        {
            // Always true, so callers always marshal, even when already on the dispatcher thread.
            get { return true; }
        }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            return new DispatcherAsyncResult(_dispatcher.BeginInvoke(method, args));
        }


        public object EndInvoke(IAsyncResult result)
        {
            // For a result that is not a DispatcherAsyncResult, every step yields null, so nothing
            // is waited on and null is returned.
            var dispatcherAsyncResult = result as DispatcherAsyncResult;
            var dispatcherOperation = dispatcherAsyncResult?.AsyncState as DispatcherOperation;
            dispatcherOperation?.Wait();
            return dispatcherOperation?.Result;
        }

        public object Invoke(Delegate method, object[] args)
        {
            return _dispatcher.Invoke(method, args);
        }
    }
}
