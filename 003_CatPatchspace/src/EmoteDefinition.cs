/*
 * Immutable description of one emote: its id, its wheel label, the body and arm state names to
 * play, and the eye, freeze, sit and timing options the catalog sets per emote.
 */
using KrokoshaCasualtiesMP;
using LiteNetLib.Utils;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class EmoteDefinition
    {
        public readonly string Id;
        public readonly string Label;
        public readonly string BodyState;
        public readonly string ArmsState;
        public readonly bool KeepEyesClosed;
        public readonly bool FreezeAtEnd;
        public readonly bool StartFromSit;
        public readonly float SitPrepSeconds;
        public readonly float TransitionSeconds;
        public readonly float HoldNormalizedTime;

        /// <summary>
        /// Only the id, label and the two state names are required; omitted options default to
        /// false, zero seconds, and -1 for the hold time, which the sit emote keeps.
        /// </summary>
        public EmoteDefinition(
            string id,
            string label,
            string bodyState,
            string armsState,
            bool keepEyesClosed = false,
            bool freezeAtEnd = false,
            bool startFromSit = false,
            float sitPrepSeconds = 0f,
            float transitionSeconds = 0f,
            float holdNormalizedTime = -1f)
        {
            Id = id;
            Label = label;
            BodyState = bodyState;
            ArmsState = armsState;
            KeepEyesClosed = keepEyesClosed;
            FreezeAtEnd = freezeAtEnd;
            StartFromSit = startFromSit;
            SitPrepSeconds = sitPrepSeconds;
            TransitionSeconds = transitionSeconds;
            HoldNormalizedTime = holdNormalizedTime;
        }
    }
}
