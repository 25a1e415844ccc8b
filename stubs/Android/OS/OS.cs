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

		public Bundle(Bundle other)
		{
			if (other != null)
				foreach (var pair in other.map)
					map[pair.Key] = pair.Value;
		}

		public bool IsEmpty => map.Count == 0;
		public int Size() => map.Count;
		public bool ContainsKey(string key) => key != null && map.ContainsKey(key);
		public ICollection<string> KeySet() => new List<string>(map.Keys);
		public void Remove(string key) { if (key != null) map.Remove(key); }
		public void Clear() => map.Clear();
		public object Get(string key) => key != null && map.TryGetValue(key, out var v) ? v : null;

		internal void PutObject(string key, object value) => map[key] = value;

		T GetAs<T>(string key, T defaultValue) => Get(key) is T t ? t : defaultValue;

		public void PutByteArray(string key, byte[] value) => map[key] = value;
		public byte[] GetByteArray(string key) => GetAs<byte[]>(key, null);

		public void PutString(string key, string value) => map[key] = value;
		public string GetString(string key) => GetAs<string>(key, null);
		public string GetString(string key, string defaultValue) => Get(key) is string s ? s : defaultValue;

		public void PutInt(string key, int value) => map[key] = value;
		public int GetInt(string key) => GetAs(key, 0);
		public int GetInt(string key, int defaultValue) => GetAs(key, defaultValue);

		public void PutLong(string key, long value) => map[key] = value;
		public long GetLong(string key) => GetAs(key, 0L);
		public long GetLong(string key, long defaultValue) => GetAs(key, defaultValue);

		public void PutFloat(string key, float value) => map[key] = value;
		public float GetFloat(string key) => GetAs(key, 0f);
		public float GetFloat(string key, float defaultValue) => GetAs(key, defaultValue);

		public void PutDouble(string key, double value) => map[key] = value;
		public double GetDouble(string key) => GetAs(key, 0d);
		public double GetDouble(string key, double defaultValue) => GetAs(key, defaultValue);

		public void PutBoolean(string key, bool value) => map[key] = value;
		public bool GetBoolean(string key) => GetAs(key, false);
		public bool GetBoolean(string key, bool defaultValue) => GetAs(key, defaultValue);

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

		/// <summary>Same as UptimeMillis here (the virtual device never sleeps).</summary>
		public static long ElapsedRealtime() => Interlocked.Read(ref uptime);

		internal static void Set(long value) => Interlocked.Exchange(ref uptime, value);
	}
}
