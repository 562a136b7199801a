/*
 * Picks the closest other player within 4.5 units of a point whose body is alive and conscious, as
 * the target of a kiss or hug request. It keeps no state between calls.
 */
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class HugTargetFinder
    {
        public KrokoshaCasualtiesMP.NetPlayer FindNearestHuggableTarget(KrokoshaCasualtiesMP.NetPlayer localPlayer, Vector2 position)
        {
            if (localPlayer == null)
            {
                return null;
            }

            System.Collections.Generic.List<KrokoshaCasualtiesMP.NetPlayer> players = KrokoshaCasualtiesMP.NetPlayer.GetPlayersInRadius(position, 4.5f);
            KrokoshaCasualtiesMP.NetPlayer bestTarget = null;
            float bestDistance = float.PositiveInfinity;

            for (int i = 0; i < players.Count; i++)
            {
                KrokoshaCasualtiesMP.NetPlayer candidate = players[i];
                // The local player is skipped, so a player never picks themselves.
                if (candidate == null || candidate == localPlayer || candidate.body == null)
                {
                    continue;
                }

                if (!HugValidation.IsBodyHuggable(candidate.body))
                {
                    continue;
                }

                float distance = Vector2.Distance(position, candidate.body.transform.position);
                // A strict less-than keeps the first candidate found when two are at equal
                // distance. If no candidate passes the filters, the result stays null.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestTarget = candidate;
                }
            }

            return bestTarget;
        }
    }
}
