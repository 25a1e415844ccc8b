// Stand-in for Android's Android.Content.Res.Resources and Android.Util.DisplayMetrics: only the display's density.
using Android.Util;
using AndroidStandIn.Host;

namespace Android.Content.Res
{
	public sealed class Resources
	{
		internal static readonly Resources Shared = new Resources();

		/// <summary>The display's metrics (DensityDpi is the host's AndroidStandIn.Host.Screen.DensityDpi).</summary>
		public DisplayMetrics DisplayMetrics => new DisplayMetrics();
	}
}

namespace Android.Util
{
	public enum DisplayMetricsDensity
	{
		Medium = 160,
	}

	public class DisplayMetrics
	{
		public DisplayMetricsDensity DensityDpi => (DisplayMetricsDensity)Screen.DensityDpi;
	}
}
