// Stand-in for WPF's Application, Window, Dispatcher and DispatcherTimer, which have no runtime on
// Linux. Plain versions, only so that the code that names them compiles and its other paths run:
// the browser-dialog login that uses them needs an STA thread, which this platform lacks.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows
{
    public class Window
    {
        public string Title { get; set; } = "";
        public bool Topmost { get; set; }

        public bool Activate()
        {
            return false;
        }
    }

    public class Application
    {
        public static Application Current { get; private set; }

        public List<Window> Windows { get; } = new List<Window>();

        public Application()
        {
            Current = this;
        }
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// A queue of actions run in order by Run until InvokeShutdown.
    /// </summary>
    public class Dispatcher
    {
        [ThreadStatic]
        private static Dispatcher _Current;
        private readonly Queue<Delegate> _Queue = new Queue<Delegate>();
        private bool _ShutDown;

        public static Dispatcher CurrentDispatcher
        {
            get { return _Current ??= new Dispatcher(); }
        }

        public void BeginInvoke(Delegate method)
        {
            lock (_Queue)
            {
                _Queue.Enqueue(method);
                Monitor.PulseAll(_Queue);
            }
        }

        public void InvokeShutdown()
        {
            lock (_Queue)
            {
                _ShutDown = true;
                Monitor.PulseAll(_Queue);
            }
        }

        public static void Run()
        {
            Dispatcher dispatcher = CurrentDispatcher;
            while (true)
            {
                Delegate next;
                lock (dispatcher._Queue)
                {
                    while (dispatcher._Queue.Count == 0 && !dispatcher._ShutDown)
                    {
                        Monitor.Wait(dispatcher._Queue);
                    }
                    if (dispatcher._Queue.Count == 0)
                    {
                        return;
                    }
                    next = dispatcher._Queue.Dequeue();
                }
                next.DynamicInvoke();
            }
        }
    }

    public class DispatcherTimer
    {
        private readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;
        private Timer _Timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            _Timer = new Timer(_ => _Dispatcher.BeginInvoke(new Action(() => Tick?.Invoke(this, EventArgs.Empty))), null, Interval, Interval);
        }

        public void Stop()
        {
            _Timer?.Dispose();
        }
    }
}
