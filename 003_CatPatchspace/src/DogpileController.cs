/*
 * Gives sleeping, living bodies that lie close together a better sleep. Every quarter second of
 * real time it finds all eligible sleepers. It groups them into clusters in which each member is
 * within the configured radius of at least one other, and it boosts every cluster member except
 * the one that fell asleep first. Sleep start times are kept per body between scans. A boost state
 * per boosted body remembers the body's earlier forced sleep quality, so it can be put back once
 * the body leaves the cluster, wakes, dies, or the feature turns off. The forced quality is
 * written only on the server, while eye closing and the one-time local message happen on every
 * peer running this.
 */
using BepInEx;
using KrokoshaCasualtiesMP;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class DogpileController : MonoBehaviour
    {
        /// <summary>
        /// Scans are throttled to four per second, so sleep start times have this granularity, and
        /// bodies first seen in the same scan are ordered by instance ID.
        /// </summary>
        private const double ScanIntervalSeconds = 0.25;

        /// <summary>
        /// Time each body was first seen sleeping; an entry is dropped as soon as its body stops
        /// being an eligible sleeper, so falling asleep again gives a fresh, later time.
        /// </summary>
        private readonly Dictionary<Body, double> _sleepStartedAtByBody = new Dictionary<Body, double>();
        /// <summary>
        /// Bodies currently carrying a boost, with what is needed to undo it; an entry lives from
        /// the first ApplyBoost until ClearInactiveBoosts or ClearBoosts restores and removes it.
        /// </summary>
        private readonly Dictionary<Body, DogpileBoostState> _boostStatesByBody = new Dictionary<Body, DogpileBoostState>();
        /// <summary>
        /// Eligible sleepers from the latest scan; the indices and visited array in CollectCluster
        /// refer to positions in this list.
        /// </summary>
        private readonly List<Body> _sleepingBodies = new List<Body>();
        /// <summary>
        /// Bodies boosted in the current scan, rebuilt from empty each scan; any boost state whose
        /// body is not in it gets undone.
        /// </summary>
        private readonly HashSet<Body> _activeBoostedBodies = new HashSet<Body>();
        private double _nextScanAt;

        private void Update()
        {
            // When the feature is off, the network is down or the rules disable sleep, every boost
            // is restored and sleep times are forgotten, so all sleepers are timed afresh from the
            // next scan after it comes back.
            if (!IsDogpileAvailable())
            {
                ClearBoosts();
                _sleepStartedAtByBody.Clear();
                return;
            }

            // Real time is used so the scan rate does not follow the game's time scale.
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < _nextScanAt)
                return;

            _nextScanAt = now + ScanIntervalSeconds;
            UpdateDogpiles(now);
        }

        private void UpdateDogpiles(double now)
        {
            RefreshSleepingBodies(now);
            // Cleared before clustering so that ClearInactiveBoosts at the end sees only this
            // scan's boosts.
            _activeBoostedBodies.Clear();

            // With fewer than two sleepers no cluster can form; ClearInactiveBoosts then finds the
            // active set empty and restores every existing boost.
            if (_sleepingBodies.Count < 2)
            {
                ClearInactiveBoosts();
                return;
            }

            // Each sleeper ends up in exactly one cluster: a body visited by an earlier search is
            // skipped, and a lone body yields a cluster of one that is ignored.
            bool[] visited = new bool[_sleepingBodies.Count];
            List<Body> cluster = new List<Body>();
            for (int i = 0; i < _sleepingBodies.Count; i++)
            {
                if (visited[i])
                    continue;

                cluster.Clear();
                CollectCluster(i, visited, cluster);
                if (cluster.Count < 2)
                    continue;

                ApplyCluster(cluster);
            }

            ClearInactiveBoosts();
        }

        private void RefreshSleepingBodies(double now)
        {
            _sleepingBodies.Clear();
            Body[] allBodies = FindObjectsOfType<Body>();
            HashSet<Body> currentSleepers = new HashSet<Body>();
            for (int i = 0; i < allBodies.Length; i++)
            {
                Body body = allBodies[i];
                if (!IsEligibleSleeper(body))
                    continue;

                _sleepingBodies.Add(body);
                currentSleepers.Add(body);
                // An existing entry keeps its earlier time, so a body's start time comes from the
                // first scan that saw it asleep.
                if (!_sleepStartedAtByBody.ContainsKey(body))
                    _sleepStartedAtByBody[body] = now;
            }

            // Removals are collected first because the dictionary cannot be changed while it is
            // enumerated; destroyed bodies compare equal to null under Unity's equality and are
            // dropped too.
            List<Body> staleBodies = new List<Body>();
            foreach (KeyValuePair<Body, double> entry in _sleepStartedAtByBody)
            {
                if (entry.Key == null || !currentSleepers.Contains(entry.Key))
                    staleBodies.Add(entry.Key);
            }

            for (int i = 0; i < staleBodies.Count; i++)
                _sleepStartedAtByBody.Remove(staleBodies[i]);
        }

        /// <summary>
        /// Breadth-first search from startIndex that gathers every sleeper reachable through a
        /// chain of pairwise-close bodies, so closeness carries across the cluster. Example with
        /// radius 1.5: A and B are 1 apart, B and C are 1 apart, and A and C are 2 apart. Starting
        /// at A, B is queued from A and C from B, giving one cluster A, B, C. Each dequeued body is
        /// compared with every unvisited sleeper, so the cost is quadratic in the sleeper count.
        /// </summary>
        private void CollectCluster(int startIndex, bool[] visited, List<Body> cluster)
        {
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(startIndex);
            // Marking on enqueue rather than on dequeue keeps a body from being queued twice by
            // two neighbours.
            visited[startIndex] = true;

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                Body body = _sleepingBodies[current];
                cluster.Add(body);

                for (int i = 0; i < _sleepingBodies.Count; i++)
                {
                    if (visited[i])
                        continue;

                    if (!AreCloseEnough(body, _sleepingBodies[i]))
                        continue;

                    visited[i] = true;
                    queue.Enqueue(i);
                }
            }
        }

        private void ApplyCluster(List<Body> cluster)
        {
            // Example: A asleep since 10.0, and B and C both since 12.25 with C having the smaller
            // instance ID, sort as A, C, B; C and B are boosted.
            cluster.Sort(CompareSleepStartTime);

            // The earliest sleeper remains the anchor and keeps the normal sleep quality.
            for (int i = 1; i < cluster.Count; i++)
            {
                Body body = cluster[i];
                _activeBoostedBodies.Add(body);
                ApplyBoost(body);
            }
        }

        private void ApplyBoost(Body body)
        {
            if (body == null)
                return;

            // The original forced quality is captured only when the state is created, so repeated
            // boosts across scans never record GOOD as the original.
            if (!_boostStatesByBody.TryGetValue(body, out DogpileBoostState state))
            {
                state = new DogpileBoostState
                {
                    OriginalForcedSleepQuality = body.forcedSleepQuality
                };
                _boostStatesByBody[body] = state;
            }

            // Runs each scan the body stays boosted; eyeCloseTime is raised to at least 0.3 and
            // never lowered here.
            body.eyeCloseTime = Mathf.Max(body.eyeCloseTime, 0.3f);

            // AnnouncedLocally lives on the boost state, so the message appears once per boost
            // period and again only after the state has been removed and recreated.
            if (!state.AnnouncedLocally && IsLocalBody(body))
            {
                state.AnnouncedLocally = true;
                HugController.ShowLocalMessage("Dogpile sleep boost activated. Sleep quality: Good.");
            }

            // Dogpile sleep quality is server-authoritative.
            if (KrokoshaScavMultiplayer.is_server)
            {
                body.forcedSleepQuality = Body.SleepQuality.GOOD;
                // Set only on the server, so RestoreBoost on a client leaves forcedSleepQuality
                // untouched.
                state.AppliedForcedSleepQuality = true;
            }
        }

        private void ClearInactiveBoosts()
        {
            List<Body> staleBodies = new List<Body>();
            foreach (KeyValuePair<Body, DogpileBoostState> entry in _boostStatesByBody)
            {
                // A boost is undone when its body is destroyed, was not boosted this scan (it
                // became the anchor, left its cluster, or its cluster shrank to one), or is no
                // longer a living sleeper.
                if (entry.Key == null || !_activeBoostedBodies.Contains(entry.Key) || !IsEligibleSleeper(entry.Key))
                    staleBodies.Add(entry.Key);
            }

            for (int i = 0; i < staleBodies.Count; i++)
            {
                Body body = staleBodies[i];
                // Restore must run before Remove because RestoreBoost looks the state up in the
                // dictionary.
                RestoreBoost(body);
                _boostStatesByBody.Remove(body);
            }
        }

        private void ClearBoosts()
        {
            List<Body> bodies = new List<Body>(_boostStatesByBody.Keys);
            for (int i = 0; i < bodies.Count; i++)
                RestoreBoost(bodies[i]);

            _boostStatesByBody.Clear();
            _activeBoostedBodies.Clear();
        }

        private void RestoreBoost(Body body)
        {
            if (body == null)
                return;

            if (!_boostStatesByBody.TryGetValue(body, out DogpileBoostState state))
                return;

            // The saved quality is put back only if this controller set it and it still reads
            // GOOD; if anything else has changed it since, that value is kept. A null original
            // restores to no forced quality.
            if (state.AppliedForcedSleepQuality && body.forcedSleepQuality.HasValue && body.forcedSleepQuality.Value == Body.SleepQuality.GOOD)
                body.forcedSleepQuality = state.OriginalForcedSleepQuality;
        }

        private static bool IsEligibleSleeper(Body body)
        {
            return IsEligibleBody(body) && body.sleeping;
        }

        private static bool IsDogpileAvailable()
        {
            // All three conditions must hold, so dogpiles run only in a networked session.
            return CatPatchServerSettings.DogpileEnabled
                && KrokoshaScavMultiplayer.network_system_is_running
                && IsKrokSleepEnabled();
        }

        private static bool IsKrokSleepEnabled()
        {
            try
            {
                // If the rules cannot be read, default to allowed.
                KrokoshaMultiplayerGameRules rules = KrokoshaScavMultiplayer.rules;
                return rules.EnableSleep;
            }
            catch
            {
                return true;
            }
        }

        private static bool IsEligibleBody(Body body)
        {
            // Unity's overloaded null check also rejects destroyed bodies; inactive objects and
            // dead bodies are excluded.
            return body != null
                && body.gameObject != null
                && body.gameObject.activeInHierarchy
                && body.alive;
        }

        private static bool IsLocalBody(Body body)
        {
            NetPlayer local = NetPlayer.LOCAL_PLAYER;
            return local != null && local.body == body;
        }

        /// <summary>
        /// Compares only x and y positions and uses squared lengths to avoid a square root: with a
        /// radius of 2, bodies are close when the squared distance is at most 4, so a gap of
        /// exactly 2 counts.
        /// </summary>
        private static bool AreCloseEnough(Body bodyA, Body bodyB)
        {
            if (bodyA == null || bodyB == null)
                return false;

            float radius = CatPatchServerSettings.DogpileRadius;
            float maxDistanceSq = radius * radius;
            Vector2 delta = (Vector2)bodyA.transform.position - (Vector2)bodyB.transform.position;
            return delta.sqrMagnitude <= maxDistanceSq;
        }

        /// <summary>
        /// Orders by sleep start time, then by instance ID, so the anchor choice stays stable
        /// between scans when two bodies share a start time.
        /// </summary>
        private int CompareSleepStartTime(Body bodyA, Body bodyB)
        {
            double startA = GetSleepStartTime(bodyA);
            double startB = GetSleepStartTime(bodyB);
            int startComparison = startA.CompareTo(startB);
            if (startComparison != 0)
                return startComparison;

            int instanceA = bodyA != null ? bodyA.GetInstanceID() : 0;
            int instanceB = bodyB != null ? bodyB.GetInstanceID() : 0;
            return instanceA.CompareTo(instanceB);
        }

        /// <summary>
        /// Returns 0 for a body with no recorded time, which sorts it ahead of all recorded ones;
        /// cluster members always have a time because RefreshSleepingBodies records one for every
        /// sleeper.
        /// </summary>
        private double GetSleepStartTime(Body body)
        {
            if (body != null && _sleepStartedAtByBody.TryGetValue(body, out double startedAt))
                return startedAt;

            return 0d;
        }

        /// <summary>
        /// Per-body undo record: the forced quality before the first boost, whether the server
        /// wrote GOOD, and whether the local message has been shown.
        /// </summary>
        private sealed class DogpileBoostState
        {
            public Body.SleepQuality? OriginalForcedSleepQuality;
            public bool AppliedForcedSleepQuality;
            public bool AnnouncedLocally;
        }
    }
}
