/*
 * Gives both hug participants a random happiness bonus scaled by a per-client cooldown of 600
 * seconds. A client with no active cooldown gets the full 1 to 5 (Random.Range with ints excludes
 * the upper bound). The scale stays 0 until 70% of the cooldown, 420 seconds, has passed, then
 * eases from 0.01 up to 1 at 600 seconds. Every hug restarts both clients' cooldowns, even when
 * the reward was zero.
 */
using System.Collections.Generic;
using UnityEngine;
using KrokoshaCasualtiesMP;

namespace CatPatchspace
{
    internal sealed class HugPositiveEffects
    {
        private const double MoodCooldownDurationSeconds = 600.0;
        private const double MoodCooldownFreeWindowSeconds = 10.0;
        private const float MoodCooldownTailStartFraction = 0.7f;
        private const float MoodCooldownFloor = 0.01f;

        private readonly Dictionary<knetid, double> _hugCooldownStartedAtByClientId = new Dictionary<knetid, double>();

        public void TryApplyHugMoodReward(knetid clientA, Body bodyA, knetid clientB, Body bodyB)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            float moodDeltaA = ComputeMoodDeltaForClient(clientA, now);
            float moodDeltaB = ComputeMoodDeltaForClient(clientB, now);
            ApplyMoodReward(bodyA, moodDeltaA);
            ApplyMoodReward(bodyB, moodDeltaB);
            ApplyCooldown(clientA, clientB, now);
        }

        private float ComputeMoodDeltaForClient(knetid clientId, double now)
        {
            float moodScale = GetMoodScaleForClient(clientId, now);
            if (moodScale <= 0f)
                return 0f;

            return Random.Range(1, 6) * moodScale;
        }

        private float GetMoodScaleForClient(knetid clientId, double now)
        {
            if (!TryGetCooldownElapsedSeconds(clientId, now, out double elapsedSeconds))
                return 1f;

            if (elapsedSeconds < MoodCooldownFreeWindowSeconds)
                return 0f;

            double cooldownDuration = MoodCooldownDurationSeconds;
            if (cooldownDuration <= 0.01)
                return 1f;

            // Example: 510 seconds elapsed gives fraction 0.85, tail t = 0.15/0.3 = 0.5, 0.5^1.6 ≈
            // 0.33, and a scale of about 0.34.
            float elapsedFraction = Mathf.Clamp01((float)(elapsedSeconds / cooldownDuration));
            if (elapsedFraction < MoodCooldownTailStartFraction)
                return 0f;

            if (elapsedFraction >= 1f)
                return 1f;

            float tailRecoveryT = Mathf.Clamp01((elapsedFraction - MoodCooldownTailStartFraction) / (1f - MoodCooldownTailStartFraction));
            float eased = Mathf.Pow(tailRecoveryT, 1.6f);
            return Mathf.Lerp(MoodCooldownFloor, 1f, eased);
        }

        private bool TryGetCooldownElapsedSeconds(knetid clientId, double now, out double elapsedSeconds)
        {
            elapsedSeconds = 0.0;
            if (!_hugCooldownStartedAtByClientId.TryGetValue(clientId, out double startedAt))
                return false;

            // A negative gap is clamped to zero. Entries at or past the full duration are removed,
            // so the client counts as fresh again.
            elapsedSeconds = System.Math.Max(0.0, now - startedAt);
            if (elapsedSeconds >= MoodCooldownDurationSeconds)
            {
                _hugCooldownStartedAtByClientId.Remove(clientId);
                return false;
            }

            return true;
        }

        private void ApplyCooldown(knetid clientA, knetid clientB, double now)
        {
            _hugCooldownStartedAtByClientId[clientA] = now;
            _hugCooldownStartedAtByClientId[clientB] = now;
        }

        private static void ApplyMoodReward(Body body, float moodDelta)
        {
            if (body == null || moodDelta <= 0f)
                return;
            // Happiness is kept within -100 to 100.
            body.happiness = Mathf.Clamp(body.happiness + moodDelta, -100f, 100f);
        }
    }
}
