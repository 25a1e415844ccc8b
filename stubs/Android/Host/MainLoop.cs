// Stand-in for Android's main Looper, host side (namespace AndroidStandIn.Host, not Android's): a single-threaded SynchronizationContext with delayed messages on the virtual SystemClock.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Android.OS;

namespace AndroidStandIn.Host
{
	/// <summary>
	/// The UI thread's message queue. Install() it as the SynchronizationContext first thing in Main
	/// (UserControl captures SynchronizationContext.Current when its InvokeHelper is first touched).
	/// Post() may be called from any thread; messages only run when the host pumps: RunPending(),
	/// or AdvanceBy/AdvanceTo, which move the virtual clock and run the delayed messages (gesture
	/// timers) that fall due on the way.
	/// An exception thrown by a message propagates to the pumping call.
	/// </summary>
	public sealed class MainLoop : SynchronizationContext
	{
		sealed class Message
		{
			public long Due;
			public SendOrPostCallback Callback;
			public object State;
			public object Token;
		}

		public static MainLoop Instance { get; } = new MainLoop();

		readonly object gate = new object();
		readonly List<Message> queue = new List<Message>();

		MainLoop()
		{
		}

		/// <summary>Makes the loop the current thread's SynchronizationContext; returns it.</summary>
		public static MainLoop Install()
		{
			SetSynchronizationContext(Instance);
			return Instance;
		}

		/// <summary>The virtual uptime (SystemClock.UptimeMillis()).</summary>
		public long Now => SystemClock.UptimeMillis();

		public override SynchronizationContext CreateCopy() => this;

		public override void Post(SendOrPostCallback d, object state)
		{
			Enqueue(Now, d, state, null);
		}

		/// <summary>Runs inline on the loop's thread; from another thread, posts and waits until the host pumps it.</summary>
		public override void Send(SendOrPostCallback d, object state)
		{
			if (Current == this) {
				d(state);
				return;
			}
			using var done = new ManualResetEventSlim();
			Exception error = null;
			Enqueue(Now, s => {
				try { d(s); } catch (Exception e) { error = e; } finally { done.Set(); }
			}, state, null);
			done.Wait();
			if (error != null)
				throw new TargetInvocationException(error);
		}

		/// <summary>Runs <paramref name="action"/> when the clock reaches <paramref name="uptimeMillis"/>; returns a token for RemoveCallbacks.</summary>
		public object PostAtTime(Action action, long uptimeMillis)
		{
			var token = new object();
			Enqueue(uptimeMillis, _ => action(), null, token);
			return token;
		}

		public void RemoveCallbacks(object token)
		{
			if (token == null) return;
			lock (gate)
				queue.RemoveAll(m => m.Token == token);
		}

		void Enqueue(long due, SendOrPostCallback callback, object state, object token)
		{
			if (callback == null) throw new ArgumentNullException(nameof(callback));
			lock (gate) {
				var m = new Message { Due = due, Callback = callback, State = state, Token = token };
				int i = queue.Count;
				while (i > 0 && queue[i - 1].Due > due)
					i--;
				queue.Insert(i, m);
				Monitor.PulseAll(gate);
			}
		}

		bool TryTake(long limit, bool moveClock, out Message message)
		{
			lock (gate) {
				if (queue.Count == 0 || queue[0].Due > limit) {
					message = null;
					return false;
				}
				message = queue[0];
				queue.RemoveAt(0);
				// Unlike Android's Looper, time never passes on its own here. AdvanceTo jumps the
				// virtual clock to each message's due time as it takes that message.
				if (moveClock && message.Due > Now)
					SystemClock.Set(message.Due);
				return true;
			}
		}

		/// <summary>Runs every message due now, including those they post for now. Returns how many ran.</summary>
		public int RunPending()
		{
			int n = 0;
			while (TryTake(Now, false, out var m)) {
				m.Callback(m.State);
				n++;
			}
			return n;
		}

		/// <summary>Moves the virtual clock to <paramref name="uptimeMillis"/>, running each message as its due time is reached (the clock reads that time meanwhile).</summary>
		public void AdvanceTo(long uptimeMillis)
		{
			while (TryTake(uptimeMillis, true, out var m))
				m.Callback(m.State);
			if (uptimeMillis > Now)
				SystemClock.Set(uptimeMillis);
		}

		public void AdvanceBy(long millis) => AdvanceTo(Now + Math.Max(0, millis));

		/// <summary>Before an input event: bring the clock up to its time (running timers due before it).</summary>
		internal void CatchUp(long eventTime)
		{
			if (eventTime > Now)
				AdvanceTo(eventTime);
		}
	}
}
