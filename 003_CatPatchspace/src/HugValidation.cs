/*
 * Static checks shared by the hug and kiss code: whether a body can take part, whether two client
 * ids resolve to distinct players who are alive and conscious, and whether two bodies are close
 * enough in the 2D plane.
 */
using KrokoshaCasualtiesMP;
using UnityEngine;

namespace CatPatchspace
{
    internal static class HugValidation
    {
        public static bool IsBodyHuggable(Body body)
        {
            return body != null && body.alive && body.conscious;
        }

        public static bool CanStartHug(knetid clientA, knetid clientB, out NetPlayer playerA, out Body bodyA, out NetPlayer playerB, out Body bodyB)
        {
            // Outputs are cleared first, so the same-client return leaves all four null.
            playerA = null;
            bodyA = null;
            playerB = null;
            bodyB = null;

            // A client cannot pair with itself.
            if (clientA == clientB)
            {
                return false;
            }

            if (!NetPlayer.TryGetNetPlayerAndBodyFromClientId(clientA, out playerA, out bodyA))
            {
                return false;
            }

            if (!NetPlayer.TryGetNetPlayerAndBodyFromClientId(clientB, out playerB, out bodyB))
            {
                return false;
            }

            return IsBodyHuggable(bodyA) && IsBodyHuggable(bodyB);
        }

        public static bool CanStartHugWithinDistance(knetid clientA, knetid clientB, float maxDistance, out NetPlayer playerA, out Body bodyA, out NetPlayer playerB, out Body bodyB)
        {
            if (!CanStartHug(clientA, clientB, out playerA, out bodyA, out playerB, out bodyB))
            {
                return false;
            }

            return AreBodiesWithinDistance(bodyA, bodyB, maxDistance);
        }

        public static bool AreBodiesWithinDistance(Body bodyA, Body bodyB, float maxDistance)
        {
            if (bodyA == null || bodyB == null)
            {
                return false;
            }

            // Squared lengths avoid a square root, and z is dropped. With maxDistance 6 the limit
            // is 36, so bodies 3 and 4 units apart on x and y give 25 and pass.
            return ((Vector2)bodyA.transform.position - (Vector2)bodyB.transform.position).sqrMagnitude <= maxDistance * maxDistance;
        }
    }
}
