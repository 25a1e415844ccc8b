using System;

namespace TalviMex.Control
{
    public delegate void TickEventHandler(object sender, EventArgs e);

    /// <summary>
    /// A timer raising Raise at each interval.
    /// </summary>
    public class Timer : System.Timers.Timer
    {
        public event TickEventHandler Raise;

        public Timer()
        {
            this.Elapsed += (sender, e) =>
            {
                var raise = this.Raise;
                if (raise != null)
                    raise(this, EventArgs.Empty);
            };
        }
    }
}
