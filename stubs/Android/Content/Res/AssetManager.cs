// Stand-in for Android's Android.Content.Res.AssetManager: assets are plain files under a folder on disk.
using System;
using System.Collections.Generic;
using System.IO;

namespace Android.Content.Res
{
	/// <summary>
	/// Reads assets from <see cref="Root"/>, by default &lt;AppContext.BaseDirectory&gt;/Assets.
	/// One shared instance serves every Context.
	/// </summary>
	public sealed class AssetManager
	{
		internal static readonly AssetManager Shared = new AssetManager();

		string root;

		internal AssetManager()
		{
		}

		/// <summary>Host-only: the folder that holds the assets.</summary>
		public string Root {
			get => root ?? Path.Combine(AppContext.BaseDirectory, "Assets");
			set => root = value;
		}

		string Resolve(string path)
		{
			path = (path ?? "").Replace('\\', '/').TrimStart('/');
			return path.Length == 0 ? Root : Path.Combine(Root, path);
		}

		/// <summary>The names (not paths) of the files and folders directly in <paramref name="path"/>, sorted ordinally; empty if there is no such folder.</summary>
		public string[] List(string path)
		{
			var dir = Resolve(path);
			if (!Directory.Exists(dir))
				return Array.Empty<string>();
			var names = new List<string>();
			foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
				names.Add(Path.GetFileName(entry));
			names.Sort(StringComparer.Ordinal);
			return names.ToArray();
		}

		/// <summary>Opens an asset for reading. A missing asset throws FileNotFoundException, as on Android.</summary>
		public Stream Open(string fileName)
		{
			var file = Resolve(fileName);
			if (!File.Exists(file))
				throw new FileNotFoundException(fileName, file);
			return File.OpenRead(file);
		}
	}
}
