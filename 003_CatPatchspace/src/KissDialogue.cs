/*
 * Chooses a random line from a fixed list and makes a player's body say it, either at once or
 * after a delay. ChooseLine draws the text. PlayLine and PlayLineDelayed take a client id and the
 * text, resolve the speaker's body at the moment of speaking, and pass the line to its talker
 * through the multiplayer talk patch. Blank text, an unknown client, or a speaker who is dead or
 * unconscious each end the call without speaking.
 */
using System.Collections;
using System.Collections.Generic;
using KrokoshaCasualtiesMP;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class KissDialogue
    {
        /// <summary>
        /// Static and filled once; nothing in this class adds or removes entries.
        /// </summary>
        private static readonly List<string> KissLines = new List<string>
        {
            "...!!",
            "Well... that happened.",
            "Tactical kiss.",
            "We are never explaining this.",
            "worth it.",
            "This is how rumors start.",
            "absolutely normal workplace behavior.",
            "okay, back to surviving.",
            "Mwah!",
            "Charge me doctor",
            "I've always wanted to do this..",
            "They would never let us do this back on Earth.",
            "Only on the Grey planet~",
            "I hope no one saw that.",
            "Cutie~",
            "I don't know how to kiss, but I hope that was good enough.",
            "My rival, my idol, you got me suisidal, my love, your rage our dying cling to fame...",
            "I don't know what to say, but I hope that was good enough.",
            "You taste really good.",
            "*Slurping noises*",
            "Maybe let's stick to hugging for now.",
            "I hope that was good enough.",
            "I learned from my handler.",
            "Last time I tried this, a Dune nearly ripped my jaw off",
            "Uh... no homo?",
            "Oh... we are so gay",
            "Congrats! You\'re gay now.",
            "I'm sorry Gary",
            "I hope I don't catch the gay",
            "MmmmMMhghgf",
            "That... wasn't a hug...",
            "I hope they got this on record!",
            "Platonically kissing you was the best thing ever!",
            "You better write about this in your pod tonight.",
            "We could always just let another group find the cargo~",
            "Our captors can suck my wiggly dick.",
            "My handler had a bit to much of a \"hands on\" approch to teaching...",
            "boop :3c",
            "Whats this, I got it, how could I have forgotten, the physical touch of another, it makes me feel so warm",
            "My mango, is to blow up, and act like i don't know nobody",
            "I just drank fent btw",
            "The 10 hour expie kissing scene is plot relevant, I swear!",
            "With the power of yaoi, we shall prevail!",
            "Wanna share a syringe after this?",
            "I saw this on a blueprint once",
            "I don't know if we should take this any further...",
            "We should stop at this...",
            "This is like that one gif.",
            "What's my gender? kiss me again and find out~",
            "I assume this means you\'ll be treat me to dinner.",
            "A little less tongue next time, yeah?",
            "If anyone asks, yes, we\'re a thing now.",
            "Fine... I guess I\'ll be your little pog champ",
            "I KNEW YOU WERE GAY ALL ALONG",
            "I guess i'll endure your affection just this once",
            "LESS TEETH YOU BUGGY FUCK",
            "Yummers",
            "34 rules about to be violated tonight",
            "Call me a spike stabber the way I... Fuck I forgot, nevermind.",
            "They gonna have to rename this to the freakpatch",
            "With the power of yuri, we shall prevail!",
            "pixelfox42 was here :3c",
            "i guess im trans now",
            "Oh yeah keep jorking me oh yeah ong ong",
            "Quillmoss approved mod"
        };

        public string ChooseLine()
        {
            if (KissLines.Count == 0)
            {
                return "";
            }

            // Random.Range with int arguments excludes the upper bound, so indexes run from 0 to
            // Count - 1 and every line can be drawn.
            return KissLines[UnityEngine.Random.Range(0, KissLines.Count)];
        }

        public void PlayLine(knetid speakerClientId, string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            // The speaker is resolved when the line plays, not when it was chosen, so a player who
            // has gone in the meantime says nothing.
            if (!KrokoshaCasualtiesMP.NetPlayer.TryGetNetPlayerAndBodyFromClientId(speakerClientId, out KrokoshaCasualtiesMP.NetPlayer player, out Body body))
            {
                return;
            }

            if (body == null)
            {
                return;
            }

            TrySayExactLine(body, line);
        }

        public void PlayLineDelayed(knetid speakerClientId, string line, float delaySeconds)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            // Without a plugin instance there is no behaviour to run the coroutine, so the line
            // plays immediately, as it also does for zero or negative delays.
            if (Plugin.Instance == null || delaySeconds <= 0f)
            {
                PlayLine(speakerClientId, line);
                return;
            }

            // The coroutine runs on the plugin's behaviour, so it stops if that behaviour is
            // disabled or destroyed before the delay ends.
            Plugin.Instance.StartCoroutine(PlayLineAfterDelay(speakerClientId, line, delaySeconds));
        }

        private IEnumerator PlayLineAfterDelay(knetid speakerClientId, string line, float delaySeconds)
        {
            // WaitForSeconds counts scaled game time, so a time scale of 0 holds the line until
            // time resumes.
            yield return new WaitForSeconds(delaySeconds);
            PlayLine(speakerClientId, line);
        }

        private static void TrySayExactLine(Body body, string line)
        {
            // Alive and conscious are checked here at speaking time, since the body may have
            // changed state during a delay.
            if (body == null || !body.alive || !body.conscious)
            {
                return;
            }

            // The body's talker field is preferred, with a component lookup on the same object as
            // the fallback.
            Talker talker = body.talker;
            if (talker == null)
            {
                talker = body.GetComponent<Talker>();
            }

            if (talker == null)
            {
                return;
            }

            // The text is wrapped in a one-item list, the form Force takes for its lines.
            Talker_Talk_MultiplayerPatch.Force(talker, new List<string> { line }, null, true, true);
        }
    }
}
