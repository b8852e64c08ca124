/*
 * Gives timers that tick from the host's RenderFrame event: Init hooks that event, enabled timers
 * sit in one static list, and each frame fires Tick on every enabled timer whose Interval in
 * milliseconds has passed since it started or last ticked.
 */
using System;
using System.Collections.Generic;
using Decal.Adapter;
using Decal.Adapter.Wrappers;

namespace MyClasses
{
    /// <summary>
    ///  A timer that ticks on the plugin's thread, driven by the host's frames.
    /// </summary>
    public class MyTimer : iMyTimer
    {
        private static CoreManager _core;
        private static List<MyTimer> _timers = new List<MyTimer>();

        private bool _enabled;
        private int _last;

        public event EventHandler Tick;
        public int Interval { get; set; }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                _last = Environment.TickCount;
                if (value) _timers.Add(this);
                else _timers.Remove(this);
            }
        }

        // Hooks the host's per-frame event, once for each host.
        public static void Init(PluginHost host)
        {
            // Calling Init again under the same CoreManager does nothing; a new one empties the
            // list and hooks its RenderFrame.
            if (_core == CoreManager.Current) return;
            _core = CoreManager.Current;
            _timers.Clear();
            _core.RenderFrame += new EventHandler<EventArgs>(_RenderFrame);
        }

        private static void _RenderFrame(object sender, EventArgs e)
        {
            // A copy is walked so that Tick handlers can start or stop timers during the loop.
            foreach (MyTimer t in _timers.ToArray())
            {
                if (t._enabled && Environment.TickCount - t._last >= t.Interval)
                {
                    // Timing restarts from this frame: with Interval 500, a start at 0 and a frame
                    // at 530 ms, the next tick is due at 1030.
                    t._last = Environment.TickCount;
                    if (t.Tick != null) t.Tick(t, EventArgs.Empty);
                }
            }
        }

        public void Start()
        {
            Enabled = true;
        }

        public void Stop()
        {
            Enabled = false;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
