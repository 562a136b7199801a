/*
 * Builds spray objects from image bytes and keeps a list of the live ones. A GIF contributes its
 * first frame; other bytes go through Texture2D.LoadImage. Each sprite is scaled so its longer
 * side spans 1.5 world units. Each object carries a SprayInstance that records its id, bytes and
 * owner, which is what the clear methods match on. One visibility flag covers every listed spray
 * and also applies to sprays created later.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CatPatchspace
{
    /// <summary>
    /// Creates the spray objects in the scene and keeps the list of live ones, so they can be
    /// cleared, by owner or one by one, and shown or hidden together.
    /// </summary>
    internal sealed class SprayVisualController
    {
        /// <summary>
        /// A spray's longer side spans this many world units, whatever the image's size.
        /// </summary>
        private const float SprayWorldSize = 1.5f;
        /// <summary>
        /// Two sprays count as the same place when they are within 0.01 units, compared as squares
        /// (0.0001).
        /// </summary>
        private const float SamePositionTolerance = 0.01f;

        private readonly List<SprayInstance> _activeSprays = new List<SprayInstance>();
        /// <summary>
        /// New sprays take this flag, so a spray created while sprays are hidden starts hidden.
        /// </summary>
        private bool _visible = true;

        public bool TryCreateSpray(string sprayId, byte[] imageBytes, Vector2 position, ulong ownerClientId, out GameObject spray, out string status)
        {
            spray = null;
            if (imageBytes == null || imageBytes.Length == 0)
            {
                status = "Spray image is empty.";
                return false;
            }

            Texture2D texture;
            if (GifAnimationDecoder.IsGifBytes(imageBytes))
            {
                if (!GifAnimationDecoder.TryCreateFirstFrameTexture(imageBytes, out texture, out string error))
                {
                    status = error;
                    return false;
                }
            }
            else
            {
                // The 2×2 size is temporary; LoadImage resizes the texture to the decoded image.
                // On failure the texture is destroyed so it does not linger.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(imageBytes))
                {
                    UnityEngine.Object.Destroy(texture);
                    status = "Spray image could not be decoded.";
                    return false;
                }
            }

            texture.wrapMode = TextureWrapMode.Clamp;
            // Example: a 300 × 150 image gives 200 pixels per unit, so it shows as 1.5 × 0.75
            // units.
            float pixelsPerUnit = Mathf.Max(texture.width, texture.height) / SprayWorldSize;
            // A centre pivot puts the image's middle on the spray position.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), pixelsPerUnit);

            spray = new GameObject("CatPatch Spray " + sprayId);
            spray.transform.position = new Vector3(position.x, position.y, 0f);
            SpriteRenderer renderer = spray.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            SprayInstance instance = spray.AddComponent<SprayInstance>();
            instance.Renderer = renderer;
            instance.SprayId = sprayId;
            instance.ImageBytes = imageBytes;
            instance.OwnerClientId = ownerClientId;
            spray.SetActive(_visible);
            _activeSprays.Add(instance);
            status = "Spray created.";
            return true;
        }

        public int ClearActiveSprays()
        {
            return ClearActiveSpraysByOwner(null);
        }

        /// <summary>
        /// A null owner clears every spray.
        /// </summary>
        public int ClearActiveSpraysByOwner(ulong? ownerClientId)
        {
            int cleared = 0;
            // Going backwards keeps RemoveAt from skipping entries. Destroyed entries are always
            // removed whatever the owner, but Destroy returns false for them, so they are not
            // counted.
            for (int i = _activeSprays.Count - 1; i >= 0; i--)
            {
                SprayInstance spray = _activeSprays[i];
                if (spray != null && ownerClientId.HasValue && spray.OwnerClientId != ownerClientId.Value)
                    continue;

                _activeSprays.RemoveAt(i);
                if (Destroy(spray))
                    cleared++;
            }

            return cleared;
        }

        public bool ClearActiveSpray(string sprayId, Vector2 position)
        {
            for (int i = 0; i < _activeSprays.Count; i++)
            {
                SprayInstance spray = _activeSprays[i];
                // Both the id and the position must match, so two sprays with the same id in
                // different spots are told apart.
                if (spray == null || spray.SprayId != sprayId ||
                    ((Vector2)spray.transform.position - position).sqrMagnitude > SamePositionTolerance * SamePositionTolerance)
                    continue;

                _activeSprays.RemoveAt(i);
                // Only the first match is removed; duplicates at the same spot need further calls.
                return Destroy(spray);
            }

            return false;
        }

        public void SetSpraysVisible(bool visible)
        {
            // Nothing is done when the state is unchanged.
            if (_visible == visible)
                return;

            _visible = visible;
            for (int i = 0; i < _activeSprays.Count; i++)
            {
                if (_activeSprays[i] != null)
                    _activeSprays[i].gameObject.SetActive(visible);
            }
        }

        private static bool Destroy(SprayInstance spray)
        {
            if (spray == null)
                return false;

            // The texture was made for this spray alone, so it is destroyed along with the object.
            if (spray.Renderer != null && spray.Renderer.sprite != null)
                UnityEngine.Object.Destroy(spray.Renderer.sprite.texture);
            UnityEngine.Object.Destroy(spray.gameObject);
            return true;
        }
    }
}
