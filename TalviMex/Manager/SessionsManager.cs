/*
 * Keeps one SessionProfile per session id in a static dictionary. FetchProfile creates a profile
 * on first request and applies the given options on every request. The file-access methods throw
 * NotSupportedException here, so a derived manager must override them and set Current before
 * languages, units or presentation settings can load. ReloadLanguages adds newly found .lang files
 * to GlobalProfile.AvailableLanguages. SessionProfile calls the two Int methods back to load units
 * and presentation files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalviMex.Manager
{
    public class SessionsManager
    {
        #region static members
        public static SessionsManager Current { get; protected set; }

        static Dictionary<String, SessionProfile> Sessions = new Dictionary<String, SessionProfile>();

        static readonly object lockObj = new Object();

        public static SessionProfile FetchProfile(SessionOptions options)
        {
            return FetchProfile(null, options);
        }

        /// <summary>
        /// A null id maps to one shared default session, and null options to an empty set that
        /// changes nothing. The lock covers only lookup and creation, so Update runs after it is
        /// released. A new session requires a language in the options.
        /// </summary>
        public static SessionProfile FetchProfile(String sessionId, SessionOptions options)
        {
            if (GlobalProfile.AvailableLanguages == null)
                throw new Exception("List of Available Languages is not loaded.");

            if (options == null)
                options = new SessionOptions();

            if (sessionId == null)
                sessionId = "Default_Session_Id";

            SessionProfile profile;

            lock (lockObj)
            {
                if (!Sessions.TryGetValue(sessionId, out profile))
                {
                    if (String.IsNullOrEmpty(options.Lang3Letter))
                        throw new Exception("No Language set to load initial Params.");

                    // The profile is built with the manager in Current, and its constructor also
                    // makes it the global current profile.
                    profile = new SessionProfile(Current);
                    Sessions.Add(sessionId, profile);
                }
            }

            profile.Update(options);

            return profile;
        }
        #endregion


        public virtual List<String> GetFilesByExtension(String extension)
        {
            throw new NotSupportedException();
        }

        public virtual Stream GetFileByName(String fileName)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Compares file names without extension, ignoring case under the current culture, against
        /// the languages already published in GlobalProfile.AvailableLanguages.
        /// </summary>
        static Boolean IsLanguageInstalled(String name)
        {
            if (GlobalProfile.AvailableLanguages == null)
                return false;

            foreach (LanguageInfo langInfoTmp in GlobalProfile.AvailableLanguages)
            {
                if (Path.GetFileNameWithoutExtension(langInfoTmp.FileName).Equals(name, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the already published languages and appends new ones. The array is replaced only
        /// after every file has been processed, so an error leaves GlobalProfile.AvailableLanguages
        /// as it was.
        /// </summary>
        public static void ReloadLanguages()
        {
            List<LanguageInfo> AvailableLanguagesList = new List<LanguageInfo>(GlobalProfile.AvailableLanguages ?? new LanguageInfo[0]);

            // Loading Languages...
            foreach (String fileName in Current.GetFilesByExtension(".lang"))
            {
                try
                {
                    // Skip already loaded languages
                    if (IsLanguageInstalled(Path.GetFileNameWithoutExtension(fileName)))
                        continue;

                    Guid namingType;
                    using (Stream stream = Current.GetFileByName(fileName))
                    {
                        AvailableLanguagesList.Add(LanguageInfo.LoadLanguage(stream, fileName, false, out namingType));
                    }
                }
                catch
                {
                    // Any error while reading or parsing a language file is replaced by the first
                    // fatal error message, and the original exception is dropped.
                    throw new Exception(GlobalProfile.FatalErrors[0]);
                }
            }

            // Converting to array GlobalProfile.AvailableLanguages
            GlobalProfile.AvailableLanguages = AvailableLanguagesList.ToArray();
        }

        public void LoadUnitsInt(SessionProfile sessionProfile)
        {
            UnitsManager.Load(this, sessionProfile, GetFilesByExtension(".xml"));
        }

        public void LoadPresentationSettingsInt(SessionProfile sessionProfile, String name, int? size)
        {
            // Each .prop file is loaded into the profile's drawing manager in turn with the same
            // name and size. A failure stops the loop and rethrows with the original message
            // formatted into the second fatal error text.
            foreach (String fileName in GetFilesByExtension(".prop"))
            {
                try
                {
                    using (Stream stream = this.GetFileByName(fileName))
                    {
                        sessionProfile.Drawing.Load(stream, name, size);
                    }
                }
                catch (Exception e)
                {
                    throw new Exception(String.Format(GlobalProfile.FatalErrors[1], e.Message));
                }
            }
        }
    }
}
