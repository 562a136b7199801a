/*
 * Exposes the BepInEx-bound client settings: a spray visibility toggle, the update-manifest URL
 * and the spray-backend URL. Bind must run once with the plugin's config file. Until then, each
 * getter falls back to a default: false for the toggle, or the updater's and backend client's
 * default URLs. A set of ShowSprays before Bind is kept only in memory.
 */
using BepInEx.Configuration;

namespace CatPatchspace
{
    internal static class CatPatchClientSettings
    {
        private static ConfigFile _config;
        private static ConfigEntry<bool> _showSprays;
        private static ConfigEntry<string> _updateManifestUrl;
        private static ConfigEntry<string> _sprayBackendUrl;
        /// <summary>
        /// Cached copy of the toggle. It is returned before Bind and refreshed on every get once
        /// bound. Bind overwrites it with the stored value, so a set made earlier is lost.
        /// </summary>
        private static bool _showSpraysValue;

        public static bool ShowSprays
        {
            get
            {
                if (_showSprays != null)
                    _showSpraysValue = _showSprays.Value;
                return _showSpraysValue;
            }
            set
            {
                _showSpraysValue = value;
                if (_showSprays != null)
                {
                    _showSprays.Value = value;
                    // Writes the config file on every change of the toggle once it is bound.
                    _config?.Save();
                }
            }
        }

        public static string UpdateManifestUrl
        {
            get
            {
                return _updateManifestUrl != null ? _updateManifestUrl.Value : CatPatchUpdater.DefaultUrl;
            }
        }

        public static string SprayBackendUrl => _sprayBackendUrl != null ? _sprayBackendUrl.Value : ZaldetiaBackendClient.DefaultBackendBaseUrl;

        public static void Bind(ConfigFile config)
        {
            _config = config;
            _showSprays = config.Bind(
                "Client Settings",
                "ShowSprays",
                false,
                "Show CatPatch sprays placed by players.");
            _showSpraysValue = _showSprays.Value;
            _updateManifestUrl = config.Bind(
                "Client Settings",
                "UpdateManifestUrl",
                CatPatchUpdater.DefaultUrl,
                "Raw URL for the CatPatch update manifest.");
            _sprayBackendUrl = config.Bind("Client Settings", "SprayBackendUrl", ZaldetiaBackendClient.DefaultBackendBaseUrl, "Base URL of the spray service.");
        }
    }
}
