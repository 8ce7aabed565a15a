// Stand-in for Mono.Android's Android.OS (the Android host is not here): a real looper per thread
// (a time-ordered queue with real delays), the main looper with the SynchronizationContext that
// Android gives its main thread, Handler, HandlerThread, a wake lock that records whether it is
// held, and the platform version (API 29, the level of Debian's framework resources, unless set).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    /// <summary>
    /// Each looper keeps its actions sorted by due tick, with equal ticks in posting order. Loop
    /// waits on the queue's monitor until the head is due or Quit wakes it. Handler and the main
    /// thread's synchronization context both feed Enqueue.
    /// </summary>
    public class Bundle : Java.Lang.Object
    {
    }

    public interface IBinder
    {
    }

    public enum BuildVersionCodes { O = 26, Q = 29 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The device's API level; a run or a test may play an older device.</summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Q;
        }
    }

    public sealed class Looper
    {
        [ThreadStatic] static Looper t_current;

        readonly List<(long when, Action action)> _queue = new List<(long, Action)>();
        bool _quit;

        public static Looper MainLooper { get; private set; }

        public static Looper MyLooper() => t_current;

        /// <summary>
        /// Replaces any looper the thread already has, where Android throws on a second Prepare.
        /// </summary>
        public static void Prepare() => t_current = new Looper();

        /// <summary>Makes the calling thread the main (UI) thread.</summary>
        public static void PrepareMainLooper()
        {
            Prepare();
            MainLooper = t_current;
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(MainLooper));
        }

        /// <summary>Runs the calling thread's queue until Quit.</summary>
        public static void Loop()
        {
            var looper = t_current;
            for (var action = looper.Next(); action != null; action = looper.Next())
                action();
        }

        public bool IsCurrentThread => t_current == this;

        public void Quit()
        {
            lock (_queue)
            {
                _quit = true;
                Monitor.PulseAll(_queue);
            }
        }

        internal void Enqueue(Action action, long delayMillis)
        {
            var when = Environment.TickCount64 + Math.Max(0, delayMillis);
            lock (_queue)
            {
                var index = _queue.FindIndex(e => e.when > when);
                _queue.Insert(index < 0 ? _queue.Count : index, (when, action));
                Monitor.PulseAll(_queue);
            }
        }

        internal void Remove(Action action)
        {
            lock (_queue)
                _queue.RemoveAll(e => e.action.Equals(action));
        }

        Action Next()
        {
            lock (_queue)
            {
                while (!_quit)
                {
                    if (_queue.Count == 0)
                    {
                        Monitor.Wait(_queue);
                        continue;
                    }
                    var wait = _queue[0].when - Environment.TickCount64;
                    if (wait <= 0)
                    {
                        var action = _queue[0].action;
                        _queue.RemoveAt(0);
                        return action;
                    }
                    Monitor.Wait(_queue, (int)Math.Min(wait, int.MaxValue));
                }
                return null;
            }
        }
    }

    /// <summary>Continuations of awaits on the main thread come back to the main looper, as on Android.</summary>
    class LooperSynchronizationContext : SynchronizationContext
    {
        readonly Looper _looper;

        public LooperSynchronizationContext(Looper looper) => _looper = looper;

        public override void Post(SendOrPostCallback d, object state) => _looper.Enqueue(() => d(state), 0);

        public override void Send(SendOrPostCallback d, object state)
        {
            if (_looper.IsCurrentThread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                _looper.Enqueue(() => { try { d(state); } finally { done.Set(); } }, 0);
                done.Wait();
            }
        }
    }

    public class Handler
    {
        public Handler(Looper looper) => Looper = looper;

        public Looper Looper { get; }

        public bool Post(Action action) => PostDelayed(action, 0);

        public bool PostDelayed(Action action, long delayMillis)
        {
            Looper.Enqueue(action, delayMillis);
            // Always true here, even after Quit, where Android returns false once the looper is
            // quitting.
            return true;
        }

        public void RemoveCallbacks(Action action) => Looper.Remove(action);
    }

    public class HandlerThread
    {
        readonly Thread _thread;
        readonly ManualResetEventSlim _ready = new ManualResetEventSlim();
        Looper _looper;

        public HandlerThread(string name)
        {
            _thread = new Thread(() =>
            {
                Looper.Prepare();
                _looper = Looper.MyLooper();
                _ready.Set();
                Looper.Loop();
            }) { Name = name };
        }

        public bool Daemon
        {
            get => _thread.IsBackground;
            set => _thread.IsBackground = value;
        }

        /// <summary>Waits until the started thread has its looper.</summary>
        public Looper Looper
        {
            get
            {
                _ready.Wait();
                return _looper;
            }
        }

        public void Start() => _thread.Start();

        public bool Quit()
        {
            Looper.Quit();
            return true;
        }
    }

    [Flags]
    public enum WakeLockFlags { Partial = 1 }

    public class PowerManager
    {
        public List<WakeLock> WakeLocks { get; } = new List<WakeLock>();

        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag)
        {
            var wakeLock = new WakeLock();
            lock (WakeLocks)
                WakeLocks.Add(wakeLock);
            return wakeLock;
        }

        public class WakeLock
        {
            public bool IsHeld { get; private set; }

            /// <summary>
            /// One flag, so one Release undoes any number of Acquires, where Android's wake locks
            /// count references by default.
            /// </summary>
            public void Acquire() => IsHeld = true;

            public void Release() => IsHeld = false;
        }
    }
}
