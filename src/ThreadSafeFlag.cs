using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using NationalInstruments.Core;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace NationalInstruments.LVNXG.COMServer
{
    public class ThreadSafeFlag : Disposable
    {
        private ThreadSafeFlag() { }

        /// <summary>
        /// Creates a <see cref="ThreadSafeFlag"/> instance.
        /// </summary>
        /// <typeparam name="T">Event args type.</typeparam>
        /// <param name="register">Registers the event handler.</param>
        /// <param name="unregister">Unregisters the event handler.</param>
        /// <param name="eventTriggered">Callback to be invoked when event is triggered, which returns a <see cref="bool"/> value indicating if current event needs to trigger a flag.</param>
        /// <returns>An instance of <see cref="ThreadSafeFlag"/>.</returns>
        public static ThreadSafeFlag Create<T>(
            Action<EventHandler<T>> register,
            Action<EventHandler<T>> unregister,
            Func<object, T, bool> eventTriggered
            ) where T : EventArgs
        {
            using (var holder = new DisposableHolder<ThreadSafeFlag>(() => new ThreadSafeFlag()))
            {
                var instance = holder.Value;
                // The unregister lambda captures this same delegate, so the event is removed with
                // exactly the handler that was added.
                EventHandler<T> handler = (sender, args) =>
                {
                    if (eventTriggered(sender, args))
                        instance.Flag = true;
                };
                // register runs before _unregister is set, so if it throws, disposal has nothing
                // to unregister. Release hands the instance out of the holder; a throw before that
                // point leaves the instance to the holder's using block.
                register(handler);
                instance._unregister = () => unregister(handler);
                return holder.Release();
            }
        }

        /// <summary>
        /// Creates a <see cref="ThreadSafeFlag"/> instance.
        /// </summary>
        /// <typeparam name="T">Event args type.</typeparam>
        /// <param name="register">Registers the event handler.</param>
        /// <param name="unregister">Unregisters the event handler.</param>
        public static ThreadSafeFlag Create<T>(
            Action<EventHandler<T>> register,
            Action<EventHandler<T>> unregister
            ) where T : EventArgs
        {
            // Every raise sets the flag.
            return Create(register, unregister, (_, __) => true);
        }

        /// <summary>
        /// Creates a <see cref="ThreadSafeFlag"/> instance.
        /// </summary>
        /// <param name="init">Callback invoked on the newly created <see cref="ThreadSafeFlag"/> instance to wire events.</param>
        /// <param name="dispose">Callback invoked on disposal of the <see cref="ThreadSafeFlag"/> to unwire any wired events.</param>
        public static ThreadSafeFlag Create(Action<ThreadSafeFlag> init, Action<ThreadSafeFlag> dispose)
        {
            using (var holder = new DisposableHolder<ThreadSafeFlag>(() => new ThreadSafeFlag()))
            {
                var instance = holder.Value;
                // init runs before _unregister is set. If init throws, dispose is never called for
                // this instance.
                init(instance);
                instance._unregister = () => dispose(instance);
                return holder.Release();
            }
        }

        #region Fields

        private readonly ManualResetEvent _event = new ManualResetEvent(false);

        private Action _unregister;

        #endregion

        #region Properties

        /// <summary>
        /// Thread safe flag.
        /// </summary>
        public bool Flag
        {
            // WaitOne(0) tests the event without blocking. Once true, the flag stays true until it
            // is set to false, however many raises follow.
            get { return _event.WaitOne(0); }
            set
            {
                if (value)
                    _event.Set();
                else
                    _event.Reset();
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Waits until the flag is set to true asynchronously, respecting the given <paramref name="timeoutMs"/>.
        /// </summary>
        /// <param name="operation">Name of the operation for better diagnostics when timed out.</param>
        /// <param name="timeoutMs">Timeout.</param>
        /// <returns>A <see cref="Task"/> instance.</returns>
        public Task WaitUntilSet(string operation, int timeoutMs)
        {
            // Polls Flag through WaitForAsync. The operation text becomes the TimeoutException
            // message.
            return WaitForAsync(operation, timeoutMs, () => Flag);
        }

        #endregion

        #region Protected Methods

        protected override void DisposeManagedResources()
        {
            base.DisposeManagedResources();
            // Handlers are removed before the event handle is disposed, so a later raise cannot
            // set a disposed handle. Clearing _unregister keeps a second dispose from
            // unregistering twice.
            _unregister?.Invoke();
            _unregister = null;
            _event.Dispose();
        }

        #endregion

        #region Static Methods

        public static Task WaitForAsync(
            string message,
            int timeout,
            Func<bool> func,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0
        )
        {
            // Caller info is passed on explicitly. Letting the next overload fill it in would
            // record this method instead of the original caller.
            return WaitForAsync(() => message, timeout, func, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Waits asynchronously until the given condition becomes true; throws a <see cref="TimeoutException"/> when the timeout elapses first.
        /// </summary>
        /// <param name="message">A message describing the wait, used when the timeout elapses.</param>
        /// <param name="timeout">The amount of time to wait "in ms" for the condition.</param>
        /// <param name="func">A function to evaluate.</param>
        /// <returns>A task that completes once the condition is true.</returns>
        public static Task WaitForAsync(
            Func<string> message,
            int timeout,
            Func<bool> func,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0
        )
        {
            // func is called again on every poll, not once.
            return WaitForAsync(message, timeout, () => func().CompletedTaskFromBoolean(), memberName, sourceFilePath, sourceLineNumber);
        }

        public static async Task WaitForAsync(
            Func<string> message,
            int timeout,
            Func<Task<bool>> func,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0
        )
        {
            // Polls func with a backoff of 1, 2, ... up to 10 ms between calls. remainingTime
            // shrinks only by these sleeps, not by time spent inside func, so the real wait can
            // run longer than timeout. Example with timeout 20: sleeps of 1, 2, 3, 4 and 5 ms
            // leave 5, then the next delay of 6 exceeds -1 and the method throws after about 15 ms
            // of sleeping.
            int delay = 0;
            var remainingTime = timeout;
            while (true)
            {
                var work = func();
                // Each pass races a fresh func result against the remaining time, so a func task
                // still running when that delay ends counts as a timeout. A timeout of -1 makes
                // the first delay infinite; any other negative value makes Task.Delay throw.
                var tasks = new[] { work, Task.Delay(remainingTime) };
                var finished = await Task.WhenAny(tasks);

                if (ReferenceEquals(finished, tasks[0]))
                {
                    // A faulted work task makes Result throw an AggregateException, which ends the
                    // wait. A false result falls through to the backoff and func is called again.
                    if (work.Result)
                    {
                        // Yield makes the caller's continuation resume asynchronously instead of
                        // inline with this completion.
                        await Task.Yield();
                        return;
                    }
                }
                else if (ReferenceEquals(finished, tasks[1]))
                {
                    var failureMessage = message() + "; " + CombineFileInfo(memberName, sourceFilePath, sourceLineNumber);
                    throw new TimeoutException(failureMessage);
                }
                delay = Math.Min(delay + 1, 10);
                remainingTime -= delay;
                // Throwing once the next sleep would not fit also keeps remainingTime at 1 or more
                // for the next Task.Delay(remainingTime).
                if (delay > remainingTime)
                {
                    var failureMessage = message() + "; " + CombineFileInfo(memberName, sourceFilePath, sourceLineNumber);
                    throw new TimeoutException(failureMessage);
                }
                await Task.Delay(delay);
            }
        }

        /// <summary>
        /// Combines the message about member, file and line number to better diagnose failures.
        /// </summary>
        /// <param name="memberName">Member name signaled the failure.</param>
        /// <param name="sourceFilePath">The file path of the source file that contains the caller.</param>
        /// <param name="sourceLineNumber">The line number in the source file.</param>
        /// <returns>The combined message.</returns>
        public static string CombineFileInfo(string memberName, string sourceFilePath, int sourceLineNumber)
        {
            // Gives text such as "Path.cs(42)".
            return $"{sourceFilePath}({sourceLineNumber})";
        }

        #endregion
    }
}
