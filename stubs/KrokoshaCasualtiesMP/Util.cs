// Stand-in for the multiplayer mod's helpers (namespace KrokoshaCasualtiesUtils).
using UnityEngine;

namespace KrokoshaCasualtiesUtils
{
    public static class Util
    {
        /// <summary>The body of this machine's player: the one the player camera follows.</summary>
        public static bool TryGetLocalBody(out Body body)
        {
            body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            return body != null;
        }
    }
}
