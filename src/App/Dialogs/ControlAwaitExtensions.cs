/*
 * Lets code await a task and then continue on a Windows Forms UI thread. AwaitOnForm checks the
 * control on the calling thread and creates a WindowsFormsSynchronizationContext there. It then
 * wraps the task in a struct that serves as its own awaiter. When the task finishes, a
 * continuation runs on whatever thread completed it and posts the caller's continuation to that
 * context. Results and exceptions still come from the task's own awaiter.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Strings;

namespace App.Dialogs;

internal static class ControlAwaitExtensions
{
    /// <summary>
    /// The caller must be on the control's UI thread and the control must have a live handle,
    /// because a context created on that thread posts back to its message loop. Otherwise this
    /// throws before any awaiting starts.
    /// </summary>
    private static SynchronizationContext CaptureContext(Control control)
    {
        if (control.IsDisposed || !control.IsHandleCreated || control.InvokeRequired)
        {
            throw new InvalidOperationException(StringTable.LookupString674());
        }
        return new WindowsFormsSynchronizationContext();
    }

    public static ControlTaskAwaiter AwaitOnForm(this Task task, Control control)
    {
        return new ControlTaskAwaiter(task, CaptureContext(control));
    }

    public static ControlResultAwaiter<T> AwaitOnForm<T>(this Task<T> task, Control control)
    {
        return new ControlResultAwaiter<T>(task, CaptureContext(control));
    }

    internal struct ControlTaskAwaiter : INotifyCompletion
    {
        private readonly Task task;

        private readonly SynchronizationContext context;

        public ControlTaskAwaiter(Task task, SynchronizationContext context)
        {
            this.task = task;
            this.context = context;
        }

        /// <summary>
        /// Returning itself lets await be applied to the struct directly.
        /// </summary>
        public ControlTaskAwaiter GetAwaiter()
        {
            return this;
        }

        public bool IsCompleted
        {
            get
            {
                return task.IsCompleted;
            }
        }

        public void GetResult()
        {
            // Going through the task's awaiter rethrows the original exception rather than an
            // AggregateException.
            task.GetAwaiter().GetResult();
        }

        public void OnCompleted(Action continuation)
        {
            SynchronizationContext target = context;
            // ConfigureAwait(false) stops the inner continuation from capturing the current
            // context. The hop to the UI thread happens only through Post, which queues the
            // caller's continuation as a message instead of running it inline.
            task.ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().OnCompleted(() => target.Post(state => continuation(), null));
        }
    }

    internal struct ControlResultAwaiter<T> : INotifyCompletion
    {
        private readonly Task<T> task;

        private readonly SynchronizationContext context;

        public ControlResultAwaiter(Task<T> task, SynchronizationContext context)
        {
            this.task = task;
            this.context = context;
        }

        public ControlResultAwaiter<T> GetAwaiter()
        {
            return this;
        }

        public bool IsCompleted
        {
            get
            {
                return task.IsCompleted;
            }
        }

        public T GetResult()
        {
            return task.GetAwaiter().GetResult();
        }

        public void OnCompleted(Action continuation)
        {
            SynchronizationContext target = context;
            // Same posting scheme as the non-generic awaiter. GetResult then returns the task's
            // value on the UI thread.
            task.ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().OnCompleted(() => target.Post(state => continuation(), null));
        }
    }
}
