/*
 * Tracks whether the server host seems to lack the mod, so client features that need the host can
 * be blocked with one on-screen warning per session. Clients start optimistic: nothing is blocked
 * until MarkHostMissing is called, and the host itself is never blocked.
 */
using KrokoshaCasualtiesMP;

namespace CatPatchspace
{
    internal static class CatPatchHostCompatibility
    {
        private static bool _hostMissingCatPatch;
        private static bool _warnedThisSession;

        public static bool HostMissingCatPatch
        {
            get { return _hostMissingCatPatch; }
        }

        public static bool CanSendHostFeature(string featureName)
        {
            if (KrokoshaScavMultiplayer.is_server || !_hostMissingCatPatch)
                return true;

            ShowHostMissingMessage(featureName);
            return false;
        }

        public static void MarkHostMissing(string featureName)
        {
            if (KrokoshaScavMultiplayer.is_server)
                return;

            _hostMissingCatPatch = true;
            ShowHostMissingMessage(featureName);
        }

        /// <summary>
        /// Clears only the missing flag; the warned flag stays set, so a later MarkHostMissing
        /// blocks silently until Reset.
        /// </summary>
        public static void MarkHostResponded()
        {
            _hostMissingCatPatch = false;
        }

        public static void Reset()
        {
            _hostMissingCatPatch = false;
            _warnedThisSession = false;
        }

        private static void ShowHostMissingMessage(string featureName)
        {
            if (_warnedThisSession)
                return;

            _warnedThisSession = true;

            // A null or blank feature name falls back to a generic label.
            string name = string.IsNullOrWhiteSpace(featureName) ? "CatPatch features" : featureName;
            HugController.ShowLocalMessage("Host does not appear to have CatPatch. " + name + " is disabled on this server.");
        }
    }
}
