/*
 * Drives a short two-body pose between the bodies of two network clients. Start resolves both
 * bodies and sets a deadline. Per-frame callers then invoke UpdatePose, which pulls the bodies to
 * facing positions, closes eyes and aims gaze, and UpdateHands, which pulls forearm and hand limbs
 * toward points near the partner. Both read the shared _bodyA/_bodyB/_endsAt state and gate on
 * IsActive, which fails once either body is gone, the deadline passes or the bodies are no longer
 * within 5.5 units. Only UpdatePose clears that state through Stop.
 */
using KrokoshaCasualtiesMP;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class KissVisualController
    {
        /// <summary>
        /// Half the gap kept along the line between the bodies, so their centres settle 1.64 units
        /// apart.
        /// </summary>
        private const float BodyHalfSpacing = 0.82f;
        private Body _bodyA;
        private Body _bodyB;
        /// <summary>
        /// Deadline on the realtime clock, so Time.timeScale does not stretch it; Stop sets it to
        /// 0, which makes IsActive false.
        /// </summary>
        private double _endsAt;

        /// <summary>
        /// If either client has no player and body, it returns before touching any field, so a
        /// running session keeps its old pair and deadline. Duration is floored at 0.25 s, so a
        /// requested 0 still runs for a quarter second.
        /// </summary>
        public void Start(knetid clientA, knetid clientB, float durationSeconds)
        {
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
            _endsAt = Time.realtimeSinceStartupAsDouble + Mathf.Max(0.25f, durationSeconds);
        }

        public void Stop()
        {
            _bodyA = null;
            _bodyB = null;
            _endsAt = 0.0;
        }

        /// <summary>
        /// The first call after the session expires or breaks resets the state, so later calls do
        /// nothing.
        /// </summary>
        public void UpdatePose()
        {
            if (!IsActive())
            {
                Stop();
                return;
            }

            ApplyKissPose(_bodyA, _bodyB);
        }

        /// <summary>
        /// Unlike UpdatePose, this does not call Stop when inactive; the state is cleared only by
        /// UpdatePose or an explicit Stop.
        /// </summary>
        public void UpdateHands()
        {
            if (IsActive())
            {
                ApplyHandHoldVisuals(_bodyA, _bodyB);
            }
        }

        private bool IsActive()
        {
            return _bodyA != null &&
                   _bodyB != null &&
                   Time.realtimeSinceStartupAsDouble < _endsAt &&
                   HugValidation.AreBodiesWithinDistance(_bodyA, _bodyB, 5.5f);
        }

        private static void ApplyKissPose(Body bodyA, Body bodyB)
        {
            if (bodyA == null || bodyB == null)
            {
                return;
            }

            Vector2 positionA = bodyA.transform.position;
            Vector2 positionB = bodyB.transform.position;
            Vector2 delta = positionB - positionA;
            // Coincident bodies give no usable direction; falling back to +X avoids normalizing a
            // zero vector and puts A on the left of B.
            if (delta.sqrMagnitude < 0.001f)
            {
                delta = Vector2.right;
            }

            Vector2 direction = delta.normalized;
            Vector2 midpoint = (positionA + positionB) * 0.5f;
            Vector2 targetA = midpoint - direction * BodyHalfSpacing;
            Vector2 targetB = midpoint + direction * BodyHalfSpacing;
            // Each target keeps its body's own height, so the velocity passed below has a zero
            // vertical part and only horizontal spacing is corrected.
            targetA.y = positionA.y;
            targetB.y = positionB.y;
            // Velocity is the remaining offset times 7, so motion slows near the target. For
            // example, with A at x=0 and B at x=3, the midpoint is 1.5, targetA is 0.68, and A
            // gets 4.76 to the right.
            bodyA.SetVelocity((targetA - positionA) * 7f);
            bodyB.SetVelocity((targetB - positionB) * 7f);
            // Keeps eyes closed for at least 0.25 s, refreshed on every update, without shortening
            // a longer close that is already set.
            bodyA.eyeCloseTime = Mathf.Max(bodyA.eyeCloseTime, 0.25f);
            bodyB.eyeCloseTime = Mathf.Max(bodyB.eyeCloseTime, 0.25f);
            ForceLookAt(bodyA, bodyB);
            ForceLookAt(bodyB, bodyA);
        }

        private static void ApplyHandHoldVisuals(Body bodyA, Body bodyB)
        {
            if (bodyA == null || bodyB == null)
            {
                return;
            }

            Vector2 delta = bodyB.transform.position - bodyA.transform.position;
            if (delta.sqrMagnitude < 0.001f)
            {
                delta = Vector2.right;
            }

            Vector2 direction = delta.normalized;
            Vector2 perpendicular = new Vector2(-direction.y, direction.x);
            // Each body reaches to a point 0.36 units short of its partner. With A at (0,0) and B
            // at (2,0), A's target is (1.64,0) and B's is (0.36,0).
            Vector2 handTargetA = (Vector2)bodyB.transform.position - direction * 0.36f;
            Vector2 handTargetB = (Vector2)bodyA.transform.position + direction * 0.36f;
            // The perpendicular offsets of ±0.22 split each body's two targets; B gets them in
            // swapped order, so A's upper and B's lower target lie on the same side.
            ApplyArmPair(bodyA, handTargetA + perpendicular * 0.22f, handTargetA - perpendicular * 0.22f);
            ApplyArmPair(bodyB, handTargetB - perpendicular * 0.22f, handTargetB + perpendicular * 0.22f);
        }

        private static void ForceLookAt(Body source, Body target)
        {
            if (source == null || target == null)
            {
                return;
            }

            Vector3 targetPosition = target.transform.position;
            // The look target is one unit above the partner's transform origin.
            source.targetLookPos = new Vector2(targetPosition.x, targetPosition.y + 1f);
        }

        /// <summary>
        /// Forearms go to the targets. Each hand goes 80% of the way from its forearm toward the
        /// target, or straight to the target when no forearm was found. The forearm is moved first,
        /// so the hand reads its updated position.
        /// </summary>
        private static void ApplyArmPair(Body body, Vector2 upperTarget, Vector2 lowerTarget)
        {
            if (body == null || body.limbs == null || body.limbs.Length == 0)
            {
                return;
            }

            ResolveArmTargets(body, out Limb leftForearm, out Limb leftHand, out Limb rightForearm, out Limb rightHand);
            ApplyLimbOverride(leftForearm, upperTarget);
            ApplyLimbOverride(leftHand, Vector2.Lerp(leftForearm != null ? (Vector2)leftForearm.transform.position : upperTarget, upperTarget, 0.8f));
            ApplyLimbOverride(rightForearm, lowerTarget);
            ApplyLimbOverride(rightHand, Vector2.Lerp(rightForearm != null ? (Vector2)rightForearm.transform.position : lowerTarget, lowerTarget, 0.8f));
        }

        /// <summary>
        /// Fixed indices are tried first; if any role is missing, only the missing ones are filled
        /// from the n-th usable arm limb.
        /// </summary>
        private static void ResolveArmTargets(Body body, out Limb leftForearm, out Limb leftHand, out Limb rightForearm, out Limb rightHand)
        {
            leftForearm = GetValidLimb(body, 4);
            leftHand = GetValidLimb(body, 5);
            rightForearm = GetValidLimb(body, 7);
            rightHand = GetValidLimb(body, 8);
            if (leftForearm != null && leftHand != null && rightForearm != null && rightHand != null)
            {
                return;
            }

            leftForearm = leftForearm ?? GetNthArm(body, 0);
            leftHand = leftHand ?? GetNthArm(body, 1);
            rightForearm = rightForearm ?? GetNthArm(body, 2);
            rightHand = rightHand ?? GetNthArm(body, 3);
        }

        /// <summary>
        /// Counts only non-null, non-dismembered arm limbs in array order; it returns null when
        /// fewer than armIndex+1 exist.
        /// </summary>
        private static Limb GetNthArm(Body body, int armIndex)
        {
            if (body == null || body.limbs == null)
            {
                return null;
            }

            int armCount = 0;
            for (int i = 0; i < body.limbs.Length; i++)
            {
                Limb limb = body.limbs[i];
                if (limb == null || !limb.isArm || limb.dismembered)
                {
                    continue;
                }

                if (armCount == armIndex)
                {
                    return limb;
                }

                armCount++;
            }

            return null;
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

        private static void ApplyLimbOverride(Limb limb, Vector2 targetPosition)
        {
            if (limb == null || limb.transform == null)
            {
                return;
            }

            // Moves the limb 85% of the way to the target by setting the transform directly and
            // keeping its z; repeated each frame, the gap shrinks to 15% per call.
            Vector2 blended = Vector2.Lerp(limb.transform.position, targetPosition, 0.85f);
            limb.transform.position = new Vector3(blended.x, blended.y, limb.transform.position.z);
        }
    }
}
