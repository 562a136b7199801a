/*
 * Keeps per-body emote poses in place: Start saves the body's animator state and starts the
 * emote's states, LateTick re-applies each pose every frame, and the emote is undone by Restore
 * when it ends. Timing uses unscaled real time, so a time scale change does not alter sit prep or
 * transitions. Entries live in one dictionary keyed by body, shared by Start, LateTick and
 * StopAll. Restore must run before an entry is dropped, or the animator stays frozen at speed zero
 * in the emote's state.
 */
using System.Collections.Generic;
using KrokoshaCasualtiesMP;
using UnityEngine;

namespace CatPatchspace
{
    /// <summary>
    /// Poses bodies for their emotes: the body and arm animator layers play the emote's states,
    /// held at the emote's hold time when it freezes, with eyes kept shut when asked. Any number of
    /// bodies can emote at once; an emote ends when its body dies, passes out or walks off.
    /// </summary>
    internal sealed class EmoteVisualController
    {
        private const int BodyLayer = 0;
        private const int ArmsLayer = 1;
        private const float WalkOffDistance = 0.75f;

        /// <summary>
        /// One running emote, with the animator state and speed captured at start so Restore can
        /// put the body back where it was.
        /// </summary>
        private sealed class ActiveEmote
        {
            public Body Body;
            public Animator Animator;
            public EmoteDefinition Emote;
            public double StartedAt;
            public Vector2 StartPosition;
            public AnimatorStateInfo PreviousBodyState;
            public AnimatorStateInfo PreviousArmsState;
            public float PreviousSpeed;
        }

        /// <summary>
        /// Keyed by body, so each body holds at most one emote at a time.
        /// </summary>
        private readonly Dictionary<Body, ActiveEmote> _active = new Dictionary<Body, ActiveEmote>();

        /// <summary>
        /// A new emote on a body that is already emoting replaces the old one.
        /// </summary>
        public void Start(knetid clientId, EmoteDefinition emote)
        {
            if (emote == null || !NetPlayer.TryGetNetPlayerAndBodyFromClientId(clientId, out NetPlayer player, out Body body) || body == null)
                return;

            // Restoring first returns the animator to its pre-emote state, so the new entry
            // captures that state and not the old emote's pose.
            if (_active.TryGetValue(body, out ActiveEmote previous))
                Restore(previous);

            Animator animator = body.GetComponentInChildren<Animator>();
            var active = new ActiveEmote
            {
                Body = body,
                Animator = animator,
                Emote = emote,
                StartedAt = Time.realtimeSinceStartupAsDouble,
                StartPosition = body.transform.position
            };
            // With no animator the emote still runs, but only the eye-closing part of Apply has an
            // effect.
            if (animator != null)
            {
                active.PreviousBodyState = animator.GetCurrentAnimatorStateInfo(BodyLayer);
                active.PreviousArmsState = animator.GetCurrentAnimatorStateInfo(ArmsLayer);
                active.PreviousSpeed = animator.speed;
                // Emotes that start from a sit play the sit first, for their prep time.
                string firstState = emote.StartFromSit && emote.SitPrepSeconds > 0f ? "ExperimentSit" : emote.BodyState;
                animator.Play(firstState, BodyLayer, 0f);
                animator.Play(emote.ArmsState, ArmsLayer, 0f);
            }

            // Apply runs at once so eyes close and a freeze starts on the same frame, not one
            // frame later.
            _active[body] = active;
            Apply(active);
        }

        public void LateTick()
        {
            List<Body> ended = null;
            // Ended bodies are gathered and removed after the loop, because removing from a
            // dictionary while enumerating it throws.
            foreach (KeyValuePair<Body, ActiveEmote> pair in _active)
            {
                ActiveEmote active = pair.Value;
                Body body = active.Body;
                // The squared distance avoids a square root; the limit is 0.75² = 0.5625, so a
                // move of 0.8 units (0.64) ends the emote. A destroyed body also ends it.
                bool stillPosed = body != null && body.alive && body.conscious &&
                                  ((Vector2)body.transform.position - active.StartPosition).sqrMagnitude <= WalkOffDistance * WalkOffDistance;
                if (stillPosed)
                {
                    Apply(active);
                    continue;
                }

                (ended ?? (ended = new List<Body>())).Add(pair.Key);
            }

            if (ended == null)
                return;

            for (int i = 0; i < ended.Count; i++)
            {
                Restore(_active[ended[i]]);
                _active.Remove(ended[i]);
            }
        }

        public void StopAll()
        {
            // Every entry is restored before the clear, so no animator is left frozen.
            foreach (ActiveEmote active in _active.Values)
                Restore(active);
            _active.Clear();
        }

        private static void Apply(ActiveEmote active)
        {
            EmoteDefinition emote = active.Emote;
            // Elapsed time counts from Start, so each call works out the pose from scratch and
            // does not depend on how often it runs.
            float elapsed = (float)(Time.realtimeSinceStartupAsDouble - active.StartedAt);
            // Mathf.Max keeps the eyes shut for at least 0.2 s past each tick without shortening a
            // longer close set elsewhere.
            if (emote.KeepEyesClosed && active.Body != null)
                active.Body.eyeCloseTime = Mathf.Max(active.Body.eyeCloseTime, 0.2f);

            Animator animator = active.Animator;
            if (animator == null)
                return;

            // A negative value means the sit prep is still running, so the sit state keeps playing
            // untouched.
            float posed = elapsed - (emote.StartFromSit ? emote.SitPrepSeconds : 0f);
            if (posed < 0f)
                return;

            if (!emote.FreezeAtEnd)
            {
                // The body state is restarted only when the layer has left it, so a looping emote
                // is not reset to frame zero every tick; the arms layer is not checked here.
                if (!animator.GetCurrentAnimatorStateInfo(BodyLayer).IsName(emote.BodyState))
                    animator.Play(emote.BodyState, BodyLayer, 0f);
                return;
            }

            // A freezing emote eases into its hold time over the transition and then stops there.
            float hold = emote.HoldNormalizedTime >= 0f ? emote.HoldNormalizedTime : 1f;
            // Example: hold 0.6, transition 0.5 s, posed 0.25 s gives t = 0.5 and normalized time
            // 0.3. With no transition the pose jumps straight to the hold time.
            float t = emote.TransitionSeconds > 0f ? Mathf.Clamp01(posed / emote.TransitionSeconds) : 1f;
            // Speed zero stops the animator from moving past the time set by Play below.
            animator.speed = 0f;
            animator.Play(emote.BodyState, BodyLayer, hold * t);
            animator.Play(emote.ArmsState, ArmsLayer, hold * t);
        }

        private static void Restore(ActiveEmote active)
        {
            Animator animator = active.Animator;
            if (animator == null)
                return;

            animator.speed = active.PreviousSpeed;
            // Replays the saved states at their saved normalized times, so the previous clips go
            // on from where the emote interrupted them.
            animator.Play(active.PreviousBodyState.shortNameHash, BodyLayer, active.PreviousBodyState.normalizedTime);
            animator.Play(active.PreviousArmsState.shortNameHash, ArmsLayer, active.PreviousArmsState.normalizedTime);
        }
    }
}
