// Stand-in for Android's Android.Text and Android.Graphics.Drawables: they are imported by TalviMex, nothing in them is used, so they only need to exist.
namespace Android.Text
{
	internal static class NamespaceAnchor
	{
	}
}

namespace Android.Graphics.Drawables
{
	internal static class NamespaceAnchor
	{
	}
}
