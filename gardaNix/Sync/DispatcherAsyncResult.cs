/*
 * Wraps a WPF DispatcherOperation as an IAsyncResult. AsyncState returns the operation itself,
 * which is how EndInvoke recovers it. No wait handle is offered, so waiting has to go through the
 * operation.
 */
using System;
using System.Windows.Threading;

namespace gardaNix.Sync
{
    internal class DispatcherAsyncResult : IAsyncResult
    {
        private readonly DispatcherOperation _dispatcherOperation;

        public DispatcherAsyncResult(DispatcherOperation dispatcherOperation)
        {
            _dispatcherOperation = dispatcherOperation;
        }

        public object AsyncState
        {
            get
            {
                return _dispatcherOperation;
            }
        }

        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get
            {
                return null;
            }
        }

        public bool CompletedSynchronously
        {
            get
            {

                return false;
            }
        }

        public bool IsCompleted
        {
            get
            {
                // True only in the Completed status; a pending, executing or aborted operation
                // reports false.
                return this._dispatcherOperation.Status == DispatcherOperationStatus.Completed;
            }
        }
    }
}
