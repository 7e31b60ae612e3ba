using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelviNia.Tests
{
    /// <summary>
    /// Mono binds Windows Forms to the first thread that uses it, so one thread runs every form,
    /// tray icon and message loop of the test run, and creates Logger.Default (its LogWindow).
    /// </summary>
    static class UiThread
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static Control marshal;
        static Thread thread;

        /// <summary>
        /// Started outside the type initializer, which the thread itself would wait for.
        /// </summary>
        static void EnsureStarted()
        {
            lock (work)
            {
                if (thread != null)
                    return;
                StartThread();
            }
        }

        static void StartThread()
        {
            var ready = new ManualResetEventSlim();
            thread = new Thread(() =>
            {
                marshal = new Control();
                IntPtr handle = marshal.Handle;
                Logger.Default.ErrorLevel = Logger.ERRORLEVEL.DEBUG;
                ready.Set();
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }

        /// <summary>
        /// Starts an action, such as a message loop, on the UI thread; the task ends with it.
        /// </summary>
        public static Task Start(Action action)
        {
            EnsureStarted();
            var done = new TaskCompletionSource<bool>();
            work.Add(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            return done.Task;
        }

        /// <summary>
        /// Runs an action on the UI thread while no message loop runs there.
        /// </summary>
        public static void Run(Action action)
        {
            try
            {
                Start(action).Wait();
            }
            catch (AggregateException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>
        /// Runs an action on the UI thread while a message loop runs there.
        /// </summary>
        public static void Invoke(Action action)
        {
            marshal.Invoke(action);
        }
    }

    /// <summary>
    /// Every test class is in this collection, so the UI thread exists before any test runs.
    /// </summary>
    [CollectionDefinition(Name)]
    public class UiCollection : ICollectionFixture<UiCollection.Fixture>
    {
        public const string Name = "UI";

        public class Fixture
        {
            public Fixture()
            {
                UiThread.Run(() => { });
            }
        }
    }
}
