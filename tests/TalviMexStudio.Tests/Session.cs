using System.Globalization;
using Android.App;
using TalviMex.Manager;

namespace TalviMexStudio.Tests
{
    /// <summary>
    /// The session as MainActivity starts it: the sessions manager over the assets, then the profile of the device's culture.
    /// </summary>
    public static class Session
    {
        static readonly object gate = new object();
        static SessionProfile profile;

        public static SessionProfile Profile
        {
            get
            {
                // The asset manager and profile are created only once, even when tests ask in
                // parallel.
                lock (gate)
                {
                    if (profile == null)
                    {
                        SessionsManagerAssets.Create(Application.Context.Assets);
                        profile = SessionsManager.FetchProfile(new SessionOptions(CultureInfo.InvariantCulture));
                    }
                    // Made global on every access, so each caller runs with this profile as the
                    // global one.
                    profile.MakeGlobal();
                    return profile;
                }
            }
        }
    }
}
