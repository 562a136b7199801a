using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace CatPatchspace
{
    /// <summary>
    /// Reads and uploads spray files off the main thread, because the backend calls block; Tick
    /// hands the results back on the main thread.
    /// </summary>
    internal sealed class SprayUploadQueue
    {
        private readonly ConcurrentQueue<Action> _completed = new ConcurrentQueue<Action>();

        public void EnqueueFile(string path, Action<string, byte[], string> onUploaded, Action<string> onFailed)
        {
            Task.Run(delegate
            {
                try
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    ZaldetiaSprayUploadResponse response;
                    string error;
                    if (!ZaldetiaBackendClient.UploadSpray(bytes, out response, out error))
                    {
                        _completed.Enqueue(() => onFailed?.Invoke(error));
                        return;
                    }

                    // A success with no body, or one without an id, gives nothing to place.
                    if (response == null || string.IsNullOrWhiteSpace(response.spray_id))
                    {
                        _completed.Enqueue(() => onFailed?.Invoke("empty_response"));
                        return;
                    }

                    string sprayId = response.spray_id;
                    _completed.Enqueue(() => onUploaded?.Invoke(sprayId, bytes, path));
                }
                catch (Exception e)
                {
                    _completed.Enqueue(() => onFailed?.Invoke(e.Message));
                }
            });
        }

        public void Tick()
        {
            while (_completed.TryDequeue(out Action callback))
            {
                try
                {
                    callback();
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogWarning("Spray upload callback failed: " + e.Message);
                }
            }
        }
    }
}
