// Stand-in for the Unity engine's renderers and bounds: a sprite renderer's bounds are its
// sprite's size in world units around the sprite's pivot, scaled by the transform.
namespace UnityEngine
{
    /// <summary>
    /// A sprite's bounds here use only its own local scale and leave out parent scale and any
    /// rotation, whereas Unity's bounds follow the renderer's full world transform.
    /// </summary>
    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public class Renderer : Component
    {
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 scale = transform.localScale;
                float w = sprite.rect.width / sprite.pixelsPerUnit * Mathf.Abs(scale.x);
                float h = sprite.rect.height / sprite.pixelsPerUnit * Mathf.Abs(scale.y);
                float px = sprite.rect.width > 0f ? sprite.pivot.x / sprite.rect.width : 0.5f;
                float py = sprite.rect.height > 0f ? sprite.pivot.y / sprite.rect.height : 0.5f;
                Vector3 p = transform.position;
                return new Bounds(new Vector3(p.x + (0.5f - px) * w, p.y + (0.5f - py) * h, p.z), new Vector3(w, h, 0f));
            }
        }
    }
}
