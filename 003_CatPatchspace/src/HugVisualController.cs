/*
 * Drives the on-screen hug between two players for a limited stretch of real time. Start resolves
 * both client ids to bodies and stores them with an end time. UpdatePose and UpdateArms then run
 * per frame: the first steers both bodies toward facing spots, and the second pulls their arm
 * limbs around each other. The pair stays active until the time passes, a body is gone, or the
 * bodies are more than 6 units apart. At that point UpdatePose clears the state, while UpdateArms
 * only skips its work.
 */
using KrokoshaCasualtiesMP;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class HugVisualController
    {
        private Body _bodyA;
        private Body _bodyB;
        private double _endsAt;

        public void Start(knetid clientA, knetid clientB, float durationSeconds)
        {
            // If either id fails to resolve, the method returns before touching the fields, so any
            // hug already running continues.
            if (!NetPlayer.TryGetNetPlayerAndBodyFromClientId(clientA, out NetPlayer playerA, out Body bodyA))
            {
                return;
            }

            if (!NetPlayer.TryGetNetPlayerAndBodyFromClientId(clientB, out NetPlayer playerB, out Body bodyB))
            {
                return;
            }

            _bodyA = bodyA;
            _bodyB = bodyB;
            // Durations under a quarter second are raised to 0.25 s, so even a zero or negative
            // duration shows briefly.
            _endsAt = Time.realtimeSinceStartupAsDouble + Mathf.Max(0.25f, durationSeconds);
        }

        public void Stop()
        {
            _bodyA = null;
            _bodyB = null;
            _endsAt = 0;
        }

        public void UpdatePose()
        {
            if (!IsActive())
            {
                Stop();
                return;
            }

            ApplyHugPose(_bodyA, _bodyB);
        }

        public void UpdateArms()
        {
            if (!IsActive())
            {
                return;
            }

            ApplyHugArmVisuals(_bodyA, _bodyB);
        }

        private bool IsActive()
        {
            return _bodyA != null && _bodyB != null && Time.realtimeSinceStartupAsDouble < _endsAt && HugValidation.AreBodiesWithinDistance(_bodyA, _bodyB, 6f);
        }

        private static void ApplyHugPose(Body bodyA, Body bodyB)
        {
            if (bodyA == null || bodyB == null)
            {
                return;
            }

            Vector2 fromA = bodyA.transform.position;
            Vector2 toB = bodyB.transform.position;
            Vector2 delta = toB - fromA;

            // Bodies on the same spot have no direction, so a rightward axis is used instead of
            // normalizing a near-zero vector.
            if (delta.sqrMagnitude < 0.001f)
            {
                delta = Vector2.right;
            }

            Vector2 direction = delta.normalized;
            Vector2 midpoint = (fromA + toB) * 0.5f;

            // Each body aims 0.42 units from the midpoint, with its own y kept, and gets a
            // velocity 7.5 times its gap. For example, A at (0,0) and B at (2,0) give targets 0.58
            // and 1.42 and x velocities +4.35 and -4.35.
            Vector2 aTarget = midpoint - direction * 0.42f;
            Vector2 bTarget = midpoint + direction * 0.42f;
            aTarget.y = fromA.y;
            bTarget.y = toB.y;

            bodyA.SetVelocity((aTarget - fromA) * 7.5f);
            bodyB.SetVelocity((bTarget - toB) * 7.5f);

            // Eye close time is only raised, never lowered, to at least 0.2 on each frame of the
            // hug.
            bodyA.eyeCloseTime = Mathf.Max(bodyA.eyeCloseTime, 0.2f);
            bodyB.eyeCloseTime = Mathf.Max(bodyB.eyeCloseTime, 0.2f);
            ForceLookAt(bodyA, bodyB);
            ForceLookAt(bodyB, bodyA);
        }

        private static void ApplyHugArmVisuals(Body bodyA, Body bodyB)
        {
            if (bodyA == null || bodyB == null)
            {
                return;
            }

            Vector2 directionAtoB = bodyB.transform.position - bodyA.transform.position;
            if (directionAtoB.sqrMagnitude < 0.001f)
            {
                directionAtoB = Vector2.right;
            }

            Vector2 normalized = directionAtoB.normalized;
            Vector2 perpendicular = new Vector2(-normalized.y, normalized.x);

            // Each arm anchor sits 0.18 units in from the partner's position, toward the hugging
            // body.
            Vector2 aOnBShoulder = (Vector2)bodyB.transform.position - normalized * 0.18f;
            Vector2 bOnAShoulder = (Vector2)bodyA.transform.position + normalized * 0.18f;

            ApplyArmPair(bodyA,
                aOnBShoulder + perpendicular * 0.22f,
                aOnBShoulder - perpendicular * 0.22f);

            // B's perpendicular signs are swapped because its direction to A is reversed. So for
            // each body, the upper target lies on the side of its own direction turned a quarter
            // turn counterclockwise.
            ApplyArmPair(bodyB,
                bOnAShoulder - perpendicular * 0.22f,
                bOnAShoulder + perpendicular * 0.22f);
        }

        private static void ForceLookAt(Body source, Body target)
        {
            if (source == null || target == null)
            {
                return;
            }

            Vector3 targetPosition = target.transform.position;
            source.targetLookPos = new Vector2(targetPosition.x, targetPosition.y + 1f);
        }

        private static void ApplyArmPair(Body body, Vector2 upperTarget, Vector2 lowerTarget)
        {
            if (body == null || body.limbs == null || body.limbs.Length == 0)
            {
                return;
            }

            ResolveArmTargets(body, out Limb leftForearm, out Limb leftHand, out Limb rightForearm, out Limb rightHand);

            // Forearms move first. Each hand target is then taken 80% of the way from the
            // forearm's new position to the same target. For example, a forearm at (0,0) with
            // target (1,0) moves to (0.82,0), which gives the hand the target (0.964,0).
            ApplyArmLimbOverride(leftForearm, upperTarget);
            ApplyArmLimbOverride(leftHand, Vector2.Lerp(leftForearm != null ? (Vector2)leftForearm.transform.position : upperTarget, upperTarget, 0.8f));
            ApplyArmLimbOverride(rightForearm, lowerTarget);
            ApplyArmLimbOverride(rightHand, Vector2.Lerp(rightForearm != null ? (Vector2)rightForearm.transform.position : lowerTarget, lowerTarget, 0.8f));
        }

        private static void ResolveArmTargets(Body body, out Limb leftForearm, out Limb leftHand, out Limb rightForearm, out Limb rightHand)
        {
            // Fixed limb slots 4, 5, 7 and 8 are tried first. A slot is empty when it is out of
            // range, null or dismembered, and these slots are not checked for isArm.
            leftForearm = GetValidLimb(body, 4);
            leftHand = GetValidLimb(body, 5);
            rightForearm = GetValidLimb(body, 7);
            rightHand = GetValidLimb(body, 8);

            if (leftForearm != null && leftHand != null && rightForearm != null && rightHand != null)
            {
                return;
            }

            // Limbs already assigned to a slot are left out, so no limb gets two targets.
            var armLimbs = new System.Collections.Generic.List<Limb>();
            for (int i = 0; i < body.limbs.Length; i++)
            {
                Limb limb = body.limbs[i];
                if (limb == null || !limb.isArm || limb.dismembered || limb == leftForearm || limb == leftHand || limb == rightForearm || limb == rightHand)
                {
                    continue;
                }

                armLimbs.Add(limb);
            }

            // Empty slots are filled from the spare arm limbs in array order: left forearm, left
            // hand, right forearm, then right hand. With too few spares, the remaining slots stay
            // null and ApplyArmLimbOverride skips them.
            int next = 0;
            if (leftForearm == null && armLimbs.Count > next)
            {
                leftForearm = armLimbs[next++];
            }

            if (leftHand == null && armLimbs.Count > next)
            {
                leftHand = armLimbs[next++];
            }

            if (rightForearm == null && armLimbs.Count > next)
            {
                rightForearm = armLimbs[next++];
            }

            if (rightHand == null && armLimbs.Count > next)
            {
                rightHand = armLimbs[next++];
            }
        }

        private static Limb GetValidLimb(Body body, int index)
        {
            if (body == null || body.limbs == null || index < 0 || index >= body.limbs.Length)
            {
                return null;
            }

            Limb limb = body.limbs[index];
            if (limb == null || limb.dismembered)
            {
                return null;
            }

            return limb;
        }

        private static void ApplyArmLimbOverride(Limb limb, Vector2 targetPosition)
        {
            if (limb == null || limb.transform == null)
            {
                return;
            }

            // Each call closes 82% of the gap instead of snapping, and keeps the limb's own z.
            Vector2 adjusted = Vector2.Lerp(limb.transform.position, targetPosition, 0.82f);
            limb.transform.position = new Vector3(adjusted.x, adjusted.y, limb.transform.position.z);
        }
    }
}
