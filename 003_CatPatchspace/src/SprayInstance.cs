/*
 * Component holding a spray's sprite renderer, local source path, id, owner client id and raw
 * image bytes.
 */
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class SprayInstance : MonoBehaviour
    {
        public SpriteRenderer Renderer { get; set; }
        public string SourceFilePath { get; set; }
        public string SprayId { get; set; }
        public ulong OwnerClientId { get; set; }
        public byte[] ImageBytes { get; set; }
    }
}
