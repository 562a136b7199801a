/*
 * Holds the fixed set of emotes shown on the wheel and resolves an emote id to its definition with
 * a case-insensitive lookup.
 */
using System;

namespace CatPatchspace
{
    internal static class EmoteCatalog
    {
        /// <summary>
        /// Wheel slots follow this order; all three share the same body and arm states and differ
        /// only in their eye, freeze, sit and hold settings.
        /// </summary>
        private static readonly EmoteDefinition[] Emotes =
        {
            new EmoteDefinition("sit",   "Sit",   "ExperimentSit", "ArmsSit"),
            new EmoteDefinition("lay",   "Lay",   "ExperimentSit", "ArmsSit", keepEyesClosed: false, freezeAtEnd: true, startFromSit: false, sitPrepSeconds: 0f, transitionSeconds: 0f,    holdNormalizedTime: 0.55f),
            new EmoteDefinition("sleep", "Sleep", "ExperimentSit", "ArmsSit", keepEyesClosed: true,  freezeAtEnd: true, startFromSit: false, sitPrepSeconds: 0f, transitionSeconds: 0f,    holdNormalizedTime: 0.99f)
        };

        public static EmoteDefinition[] All
        {
            get { return Emotes; }
        }

        /// <summary>
        /// Linear scan of the table; null or whitespace ids fail at once, and matching ignores
        /// case, so "SLEEP" finds the sleep entry and callers get back its stored Id.
        /// </summary>
        public static bool TryGet(string id, out EmoteDefinition emote)
        {
            emote = null;
            if (string.IsNullOrWhiteSpace(id))
                return false;

            for (int i = 0; i < Emotes.Length; i++)
            {
                if (string.Equals(Emotes[i].Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    emote = Emotes[i];
                    return true;
                }
            }

            return false;
        }
    }
}
