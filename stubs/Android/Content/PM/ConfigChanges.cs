// Stand-in for Android's Android.Content.PM: the configuration-change flags of the Activity attribute.
using System;

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges
	{
		Orientation = 0x80,
		ScreenSize = 0x400,
	}
}
