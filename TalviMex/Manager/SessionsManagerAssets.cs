/*
 * Serves the sessions manager with files read from the root of the app's Android assets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content.Res;

namespace TalviMex.Manager
{
    /// <summary>
    /// The sessions manager that reads the program's files from the Android assets.
    /// </summary>
    public class SessionsManagerAssets : SessionsManager
    {
        public AssetManager Assets { get; private set; }

        /// <summary>
        /// Private, so Create is the only way to build one.
        /// </summary>
        SessionsManagerAssets(AssetManager assets)
        {
            Assets = assets;
        }

        public static void Create(AssetManager assets)
        {
            Current = new SessionsManagerAssets(assets);
            // Runs only after Current has been replaced by the new manager.
            ReloadLanguages();
        }

        public override List<String> GetFilesByExtension(String extension)
        {
            // Only the assets root is listed; the suffix match ignores case, so ".xml" finds
            // "Lang.XML".
            return Assets.List("").Where(name => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public override Stream GetFileByName(String fileName)
        {
            // The caller owns the returned stream and should dispose of it.
            return Assets.Open(fileName);
        }
    }
}
