// Stand-in for the game's talker: the speech of a body or a trader, shown as text. Each frame
// (Update) a change in the shown text plays the talker's speech sound: its own custom sound, or
// the game's speech sound from Resources.
using TMPro;
using UnityEngine;

public class Talker : MonoBehaviour
{
    public Body body;
    public Trader trader;
    public AudioClip talkSoundCustom;
    public TextMeshPro text;
    private string shown = "";

    private void Update()
    {
        if (text == null || text.text == shown) return;
        shown = text.text;
        AudioClip sound = talkSoundCustom ? talkSoundCustom : Resources.Load("Sounds/speech") as AudioClip;
        if (sound) Sound.Play(sound, transform.position, false, true);
    }

    private void OnDestroy()
    {
    }
}
