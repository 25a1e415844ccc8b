/*
 * Raises a parameterless Tick on every Elapsed of System.Timers.Timer, which fires on a
 * thread-pool thread rather than the UI thread.
 */
using System;

namespace TalviMex.Control
{
    public delegate void TickEventHandler(object sender, EventArgs e);

    /// <summary>
    /// A timer raising Tick at each interval.
    /// </summary>
    public class Timer : System.Timers.Timer
    {
        public event TickEventHandler Tick;

        public Timer()
        {
            this.Elapsed += (sender, e) =>
            {
                // Reading the handler into a local first means a handler removed between the check
                // and the call cannot cause a null call.
                var tick = this.Tick;
                if (tick != null)
                    tick(this, EventArgs.Empty);
            };
        }
    }
}
