using System;

namespace TalviMex.Manager
{
    public enum WorkingThreadState
    {
        Stopped = 0,
        Running = 1,
    }

    /// <summary>
    /// Lets a long evaluation be stopped from outside.
    /// </summary>
    public static class WorkingThread
    {
        /// <summary>
        /// Starts as Running. Once set to Stopped, every later Verify(true) throws until State is
        /// set back to Running.
        /// </summary>
        public static WorkingThreadState State { get; set; } = WorkingThreadState.Running;

        /// <summary>
        /// Tells whether the evaluation was stopped; throws InterruptCalculationException then if asked to.
        /// </summary>
        public static WorkingThreadState Verify(Boolean throwIfStopped)
        {
            if (State == WorkingThreadState.Stopped && throwIfStopped)
                throw new InterruptCalculationException();
            return State;
        }
    }
}
