// Stand-in for the windowing toolkit (System.Windows.Forms), which does not run on this system: a form
// that only carries the members the host's hidden form uses, and a message loop that runs the work
// invoked or posted to it (its synchronization context) until it is closed.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;

namespace System.Windows.Forms
{
    public enum AutoScaleMode
    {
        None,
        Font,
        Dpi,
        Inherit,
    }

    public class Form : Component, ISynchronizeInvoke
    {
        private readonly BlockingCollection<Action> m_work = new();
        private Thread? m_loopThread;

        public event EventHandler? Load;
        public event EventHandler? Shown;

        public bool Visible { get; set; } = true;
        public bool ShowInTaskbar { get; set; } = true;
        public bool ShowIcon { get; set; } = true;
        public double Opacity { get; set; } = 1.0;
        public string Name { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public SizeF AutoScaleDimensions { get; set; }
        public AutoScaleMode AutoScaleMode { get; set; }
        public Size ClientSize { get; set; }

        public void SuspendLayout()
        {
        }

        public void ResumeLayout(bool performLayout)
        {
        }

        /// <summary>
        /// Ends the message loop once the work already invoked has run.
        /// </summary>
        public void Close()
        {
            m_work.CompleteAdding();
        }

        public bool InvokeRequired => m_loopThread != null && Thread.CurrentThread != m_loopThread;

        public IAsyncResult BeginInvoke(Delegate method, params object?[]? args)
        {
            var result = new TaskCompletionSource<object?>();
            Action work = () =>
            {
                try
                {
                    result.SetResult(method.DynamicInvoke(args));
                }
                catch (Exception ex)
                {
                    result.SetException(ex);
                }
            };
            try
            {
                m_work.Add(work);
            }
            catch (InvalidOperationException)
            {
                // The form is closed: the work is not run.
                result.SetCanceled();
            }
            return result.Task;
        }

        public object? EndInvoke(IAsyncResult result)
        {
            return ((Task<object?>)result).GetAwaiter().GetResult();
        }

        public object? Invoke(Delegate method, params object?[]? args)
        {
            return InvokeRequired ? EndInvoke(BeginInvoke(method, args)) : method.DynamicInvoke(args);
        }

        /// <summary>
        /// As in the toolkit, an await on the form's thread goes on through the form's work.
        /// </summary>
        private sealed class LoopContext(Form form) : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object? state) => form.BeginInvoke(callback, state);
        }

        internal void RunLoop()
        {
            m_loopThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new LoopContext(this));
            Load?.Invoke(this, EventArgs.Empty);
            Shown?.Invoke(this, EventArgs.Empty);
            foreach (var work in m_work.GetConsumingEnumerable())
            {
                work();
            }
        }
    }

    public static class Application
    {
        /// <summary>
        /// Raises the form's Load and Shown, then runs the work invoked on it until it is closed.
        /// </summary>
        public static void Run(Form form)
        {
            form.RunLoop();
        }
    }
}
