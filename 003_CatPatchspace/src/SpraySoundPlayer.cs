using UnityEngine;

namespace CatPatchspace
{
    /// <summary>
    /// Plays the spray can sound at the point under the mouse, where a spray is being placed.
    /// </summary>
    internal sealed class SpraySoundPlayer : MonoBehaviour
    {
        private AudioClip _sprayClip;

        private void Awake()
        {
            _sprayClip = Resources.Load<AudioClip>("Sounds/spray");
        }

        public void PlaySprayRequestSound()
        {
            // A game without the clip just stays silent.
            if (_sprayClip == null)
                return;

            Vector3 position = Camera.main != null ? Camera.main.ScreenToWorldPoint(Input.mousePosition) : Vector3.zero;
            Sound.Play(_sprayClip, new Vector3(position.x, position.y, 0f), false, true);
        }
    }
}
