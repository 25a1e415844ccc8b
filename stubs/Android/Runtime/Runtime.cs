// Stand-in for Android's Android.Runtime (Mono.Android interop): only the names TalviMex uses.
using System;

namespace Android.Runtime
{
	/// <summary>A Java peer. In the stand-in nothing lives on the Java side: Handle is always zero.</summary>
	public interface IJavaObject : IDisposable
	{
		IntPtr Handle { get; }
	}

	/// <summary>Marks a parameter or return value whose int was turned into an enum by the binding generator.</summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class GeneratedEnumAttribute : Attribute
	{
	}

	/// <summary>Called by the generated Resource class; nothing to update in the stand-in.</summary>
	public static class ResourceIdManager
	{
		public static void UpdateIdValues()
		{
		}
	}
}
