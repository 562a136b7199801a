using System.Collections.Generic;
using KrokoshaCasualtiesMP;
using UnityEngine;

namespace CatPatchspace
{
    /// <summary>
    /// The lines said when a hug starts: the host picks one and every machine has the requester
    /// say it, so all players hear the same line.
    /// </summary>
    internal sealed class TalkerCatPatch
    {
        private static readonly List<string> HugLines = new List<string>
        {
            "Hugs!",
            "I needed that.",
            "Warm...",
            "Don't let go yet.",
            "Everything is a bit less awful now.",
            "Squeeze!"
        };

        /// <summary>
        /// Returns an empty line when either body is gone, so the hug starts without one.
        /// </summary>
        public string ChooseHugAcceptedLine(Body requesterBody, Body targetBody)
        {
            if (requesterBody == null || targetBody == null)
                return "";

            return HugLines[Random.Range(0, HugLines.Count)];
        }

        public void PlayHugAcceptedLine(knetid speakerClientId, string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            if (!NetPlayer.TryGetNetPlayerAndBodyFromClientId(speakerClientId, out NetPlayer player, out Body body))
                return;

            if (body == null || !body.alive || !body.conscious)
                return;

            Talker talker = body.talker != null ? body.talker : body.GetComponent<Talker>();
            if (talker == null)
                return;

            Talker_Talk_MultiplayerPatch.Force(talker, new List<string> { line }, null, true, true);
        }
    }
}
