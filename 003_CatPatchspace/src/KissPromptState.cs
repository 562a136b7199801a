/*
 * Holds the one incoming kiss prompt a player may answer. Set opens an 8-second window for a
 * requester, HasIncomingPrompt reports whether it is still open, and Update or Clear reset it to
 * no requester.
 */
using KrokoshaCasualtiesMP;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class KissPromptState
    {
        public knetid RequesterClientId { get; private set; } = CatPatchNetId.None;
        public string RequesterName { get; private set; } = "";
        public double ExpiresAt { get; private set; }

        /// <summary>
        /// Needs both a real requester id and an unexpired window; Update clears the state once the
        /// window has expired.
        /// </summary>
        public bool HasIncomingPrompt
        {
            get { return !CatPatchNetId.IsNone(RequesterClientId) && Time.realtimeSinceStartupAsDouble < ExpiresAt; }
        }

        public void Set(knetid requesterClientId, string requesterName)
        {
            RequesterClientId = requesterClientId;
            RequesterName = string.IsNullOrWhiteSpace(requesterName) ? "Player" : requesterName;
            ExpiresAt = Time.realtimeSinceStartupAsDouble + 8.0;
        }

        public void Update()
        {
            if (!CatPatchNetId.IsNone(RequesterClientId) && Time.realtimeSinceStartupAsDouble >= ExpiresAt)
                Clear();
        }

        public void Clear()
        {
            RequesterClientId = CatPatchNetId.None;
            RequesterName = "";
            ExpiresAt = 0d;
        }
    }

}
