/*
 * Fetches spray image bytes by id on thread-pool workers and hands them to callbacks on whichever
 * thread calls Tick. GetOrRequest normalizes the id, answers at once from the cache, or records
 * the callback and starts a download unless one is already running for that id. DownloadWorker
 * always enqueues a result, even on exception. Tick drains that queue, caches non-empty bytes,
 * detaches the waiting callbacks, and then logs the failure or invokes the callbacks outside the
 * lock. All five collections are shared with workers and are touched only under _lock, so Tick
 * must be called regularly or callbacks never run.
 */
namespace CatPatchspace
{
    using BepInEx;
    using BepInEx.Logging;
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using UnityEngine;
    using Newtonsoft.Json;
    using BepInEx.Configuration;
    sealed class SprayDownloadCache
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Bytes keyed by normalized id. Only non-empty results are stored, and nothing here
        /// removes an entry once it is added.
        /// </summary>
        private readonly Dictionary<string, byte[]> _cachedBytes = new Dictionary<string, byte[]>();
        /// <summary>
        /// Callbacks waiting per id. The list is removed when that id's download completes, whether
        /// it succeeded or failed.
        /// </summary>
        private readonly Dictionary<string, List<Action<byte[]>>> _callbacksBySprayId =
            new Dictionary<string, List<Action<byte[]>>>();
        /// <summary>
        /// Ids with a worker outstanding, so repeated requests for one id share a single download
        /// until Tick sees its result.
        /// </summary>
        private readonly HashSet<string> _downloadsInProgress = new HashSet<string>();
        /// <summary>
        /// Results handed from worker threads to Tick; only Tick dequeues them.
        /// </summary>
        private readonly Queue<CompletedDownload> _completedDownloads = new Queue<CompletedDownload>();

        public void GetOrRequest(string sprayId, Action<byte[]> onReady)
        {
            if (string.IsNullOrWhiteSpace(sprayId) || onReady == null)
                return;

            // Example: " AbC " and "abc" both become "abc", so they share one cache entry, one
            // callback list and one download.
            sprayId = sprayId.Trim().ToLowerInvariant();

            lock (_lock)
            {
                byte[] bytes;
                if (_cachedBytes.TryGetValue(sprayId, out bytes))
                {
                    onReady(bytes);
                    return;
                }

                List<Action<byte[]>> callbacks;
                if (!_callbacksBySprayId.TryGetValue(sprayId, out callbacks))
                {
                    callbacks = new List<Action<byte[]>>();
                    _callbacksBySprayId[sprayId] = callbacks;
                }

                callbacks.Add(onReady);

                if (_downloadsInProgress.Contains(sprayId))
                    return;

                _downloadsInProgress.Add(sprayId);
            }

            // Queued outside the lock. The id was already marked in progress under the lock, so a
            // concurrent request for the same id only adds its callback.
            ThreadPool.QueueUserWorkItem(_ => DownloadWorker(sprayId));
        }

        public void Tick()
        {
            while (true)
            {
                CompletedDownload completed;
                List<Action<byte[]>> callbacks = null;

                lock (_lock)
                {
                    if (_completedDownloads.Count == 0)
                        return;

                    completed = _completedDownloads.Dequeue();
                    _downloadsInProgress.Remove(completed.SprayId);

                    if (completed.ImageBytes != null && completed.ImageBytes.Length > 0)
                        _cachedBytes[completed.SprayId] = completed.ImageBytes;

                    // The callback list is detached in the same lock step, so a later request
                    // either finds the bytes cached or starts a new list with its own download.
                    if (_callbacksBySprayId.TryGetValue(completed.SprayId, out callbacks))
                        _callbacksBySprayId.Remove(completed.SprayId);
                }

                // On failure the callbacks detached above are dropped without being invoked. A
                // later GetOrRequest for the id starts a fresh download because the id has left
                // the in-progress set.
                if (completed.ImageBytes == null || completed.ImageBytes.Length == 0)
                {
                    Plugin.Logger.LogWarning("Failed to download spray " + completed.SprayId + ": " + completed.Error);
                    continue;
                }

                // Callbacks run outside the lock, so slow callback work does not block workers
                // that are enqueueing results.
                for (int i = 0; callbacks != null && i < callbacks.Count; i++)
                    callbacks[i]?.Invoke(completed.ImageBytes);
            }
        }

        private void DownloadWorker(string sprayId)
        {
            CompletedDownload completed = new CompletedDownload
            {
                SprayId = sprayId
            };

            try
            {
                byte[] bytes;
                string error;
                if (ZaldetiaBackendClient.DownloadSpray(sprayId, out bytes, out error))
                    completed.ImageBytes = bytes;
                else
                    completed.Error = error;
            }
            catch (Exception ex)
            {
                // Turning the exception into Error still lets the result be enqueued, so the id is
                // released from the in-progress set on the next Tick.
                completed.Error = ex.Message;
            }

            lock (_lock)
            {
                _completedDownloads.Enqueue(completed);
            }
        }
        private sealed class CompletedDownload
        {
            public string SprayId;
            public byte[] ImageBytes;
            public string Error;
        }
    }
}
