// Stand-in for the game's sound player: each sound played is logged with its position and pitch.
using UnityEngine;

public class Sound
{
    public static void Play(AudioClip clip, Vector3 position, bool a, bool b, Transform parent = null, float volume = 1f, float pitch = 1f, bool c = false, bool d = false)
    {
        Debug.Log($"Sound.Play {(clip == null ? "(none)" : clip.name)} at {position} pitch {pitch:0.##} volume {volume:0.##}");
    }
}
