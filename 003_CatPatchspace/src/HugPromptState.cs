/*
 * Holds at most one incoming hug prompt for 10 seconds, and a new Set replaces any earlier one.
 * HasIncomingPrompt needs both a requester and time left, while Update clears the fields once time
 * runs out.
 */
using UnityEngine;
using KrokoshaCasualtiesMP;

namespace CatPatchspace
{
    internal sealed class HugPromptState
    {
        public knetid RequesterClientId { get; private set; } = CatPatchNetId.None;
        public string RequesterName { get; private set; } = "";
        public bool HasIncomingPrompt
        {
            get
            {
                return !CatPatchNetId.IsNone(RequesterClientId) && Time.realtimeSinceStartupAsDouble < ExpiresAt;
            }
        }
        public double ExpiresAt { get; private set; }

        public void Set(knetid requesterClientId, string requesterName)
        {
            RequesterClientId = requesterClientId;
            // Blank names fall back to "Player" followed by the display form of the id.
            RequesterName = string.IsNullOrWhiteSpace(requesterName) ? "Player " + CatPatchNetId.ToDisplay(requesterClientId) : requesterName;
            ExpiresAt = Time.realtimeSinceStartupAsDouble + 10.0;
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
            ExpiresAt = 0.0;
        }
    }
}
