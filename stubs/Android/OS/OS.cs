// Stand-in for Android's Android.OS: Bundle, IBinder and SystemClock (a virtual clock the host advances through AndroidStandIn.Host.MainLoop).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
	/// <summary>A key/value map for saved instance state.</summary>
	public sealed class Bundle
	{
		readonly Dictionary<string, object> map = new Dictionary<string, object>();

		public Bundle() { }

		public bool IsEmpty => map.Count == 0;
		public object Get(string key) => key != null && map.TryGetValue(key, out var v) ? v : null;

		internal void PutObject(string key, object value) => map[key] = value;

		T GetAs<T>(string key, T defaultValue) => Get(key) is T t ? t : defaultValue;

		public void PutByteArray(string key, byte[] value) => map[key] = value;
		public byte[] GetByteArray(string key) => GetAs<byte[]>(key, null);

		public void PutString(string key, string value) => map[key] = value;

		public override string ToString() => "Bundle[" + string.Join(", ", map.Keys) + "]";
	}

	/// <summary>Marker for window tokens (View.WindowToken).</summary>
	public interface IBinder
	{
	}

	/// <summary>
	/// Android's uptime clock, here virtual: it starts at 0 and only moves when the host advances
	/// it (AndroidStandIn.Host.MainLoop.AdvanceBy/AdvanceTo, or a touch event with a later EventTime).
	/// </summary>
	public static class SystemClock
	{
		static long uptime;

		/// <summary>Milliseconds of virtual uptime.</summary>
		public static long UptimeMillis() => Interlocked.Read(ref uptime);

		internal static void Set(long value) => Interlocked.Exchange(ref uptime, value);
	}
}
