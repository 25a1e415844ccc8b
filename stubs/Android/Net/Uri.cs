// Stand-in for Android's Android.Net.Uri: parses scheme, authority, path, query and fragment like android.net.Uri.parse.
using System;

namespace Android.Net
{
	public class Uri
	{
		readonly string text;

		Uri(string text)
		{
			this.text = text;
			string rest = text;
			int colon = text.IndexOf(':');
			int firstSep = text.IndexOfAny(new[] { '/', '?', '#' });
			if (colon > 0 && (firstSep < 0 || colon < firstSep)) {
				Scheme = text.Substring(0, colon);
				rest = text.Substring(colon + 1);
			}
			int hash = rest.IndexOf('#');
			if (hash >= 0)
				rest = rest.Substring(0, hash);
			if (Scheme != null && !rest.StartsWith("/", StringComparison.Ordinal)) {
				// opaque, e.g. mailto:x
				return;
			}
			if (rest.StartsWith("//", StringComparison.Ordinal)) {
				int end = rest.IndexOfAny(new[] { '/', '?' }, 2);
				rest = end < 0 ? "" : rest.Substring(end);
			}
			int q = rest.IndexOf('?');
			if (q >= 0)
				rest = rest.Substring(0, q);
			// Only the path is kept: the authority, query and fragment are cut off, and unlike
			// android.net.Uri this stub gives no getters for them.
			EncodedPath = rest;
		}

		public static Uri Parse(string uriString)
		{
			if (uriString == null)
				throw new ArgumentNullException(nameof(uriString));
			return new Uri(uriString);
		}

		static string Decode(string s) => s == null ? null : System.Uri.UnescapeDataString(s);

		public string Scheme { get; }
		/// <summary>The percent-encoded path (null for opaque Uris).</summary>
		public string EncodedPath { get; }
		/// <summary>The decoded path (null for opaque Uris).</summary>
		public string Path => Decode(EncodedPath);

		public override string ToString() => text;
		public override bool Equals(object obj) => obj is Uri u && u.text == text;
		public override int GetHashCode() => text.GetHashCode();
	}
}
