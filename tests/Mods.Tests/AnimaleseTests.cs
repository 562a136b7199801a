/*
 * Checks the voice plugin through the host game. Voice files written to its plugin folder load as
 * audio clips. A talker whose text changes plays the clip of its newest letter at the talker's
 * position, a trader's pitch comes from its character, and a console command sets the local
 * player's pitch. Tests read the plugin's static dictionaries by reflection and drive it by
 * setting a talker's text and running one engine frame while the log is captured. The Game
 * collection runs them one at a time on a shared world, so tests destroy the talkers they create
 * and reset the pitch they change.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace Mods.Tests
{
    [Collection("Game")]
    public class AnimaleseTests
    {
        private const string Folder = "BepInEx/plugins/animalese/";

        /// <summary>Lays out the voice folder before the plugins load: a stereo WAV with a chunk before its data, a .bin and links.</summary>
        internal static void WriteVoices()
        {
            // Deleting first keeps stale files from an earlier run out of the folder, so the clip
            // count the first test expects holds.
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.CreateDirectory(Folder);
            var wav = new MemoryStream();
            // BinaryWriter writes little-endian integers and ASCII chars as single bytes, matching
            // the WAV layout.
            var w = new BinaryWriter(wav);
            w.Write("RIFF".ToCharArray()); w.Write(48); w.Write("WAVEfmt ".ToCharArray()); w.Write(16);
            // fmt fields: format 1 (PCM), 2 channels, 8000 Hz, 32000 bytes a second (8000 frames ×
            // 4 bytes), 4-byte frames and 16 bits per sample.
            w.Write((short)1); w.Write((short)2); w.Write(8000); w.Write(32000); w.Write((short)4); w.Write((short)16);
            // A LIST chunk holding 4 bytes sits between fmt and data, so the loader has to step
            // over a chunk it doesn't use to reach the samples.
            w.Write("LIST".ToCharArray()); w.Write(4); w.Write("INFO".ToCharArray());
            w.Write("data".ToCharArray()); w.Write(8);
            // The 8 data bytes are four 16-bit samples, two stereo frames; divided by 32768 they
            // give 0.5, -1, 0 and 32767/32768, as the first test expects.
            foreach (short s in new short[] { 16384, -32768, 0, 32767 }) w.Write(s);
            File.WriteAllBytes(Folder + "a.wav", wav.ToArray());
            // Raw 4-byte floats in the machine's byte order with no header; the first test expects
            // them as a mono clip at 48000 Hz.
            File.WriteAllBytes(Folder + "b.bin", new[] { 0.25f, -0.5f, 1f }.SelectMany(BitConverter.GetBytes).ToArray());
            // The link makes the letter c share clip a, so clips['c'] must be the very same object
            // as clips['a'].
            File.WriteAllText(Folder + "00_links.json", "{\"links\": {\"c\": \"a\"}}");
        }

        /// <summary>
        /// GetValue(null) reads a static field; the cast needs the field to be a dictionary, whose
        /// keys the tests look up.
        /// </summary>
        private static IDictionary Plugin(string field) =>
            (IDictionary)Game.Plugin("com.fennebex.animalese").GetType("Animalese.Plugin").GetField(field).GetValue(null);

        /// <summary>
        /// samples counts frames, so stereo clip a needs 2 × 2 = 4 floats, read interleaved.
        /// </summary>
        private static float[] Samples(AudioClip clip)
        {
            var data = new float[clip.samples * clip.channels];
            clip.GetData(data, 0);
            return data;
        }

        /// <summary>
        /// The capture covers just this frame, so the result is what the plugin logged in reaction
        /// to this text; an empty string means nothing played.
        /// </summary>
        private static string Say(Talker talker, string text)
        {
            talker.text.text = text;
            using (var log = new LogCapture())
            {
                Engine.Frame();
                return log.Text;
            }
        }

        /// <summary>
        /// The position (1, 2, 3) is what shows as "at (1.00, 2.00, 3.00)" in the logged Sound.Play
        /// lines.
        /// </summary>
        private static Talker NewTalker(string name)
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(1f, 2f, 3f);
            Talker talker = go.AddComponent<Talker>();
            talker.text = go.AddComponent<TextMeshPro>();
            return talker;
        }

        [Fact]
        public void VoiceFilesAndLinksLoadAsClips()
        {
            IDictionary clips = Plugin("clips");
            // Three entries: a from the WAV, b from the .bin and c from the link; the links file
            // adds no clip of its own.
            Assert.Equal(3, clips.Count);
            var a = (AudioClip)clips['a'];
            Assert.Equal((2, 2, 8000), (a.samples, a.channels, a.frequency));
            Assert.Equal(new[] { 0.5f, -1f, 0f, 32767f / 32768f }, Samples(a));
            var b = (AudioClip)clips['b'];
            Assert.Equal((3, 1, 48000), (b.samples, b.channels, b.frequency));
            Assert.Equal(new[] { 0.25f, -0.5f, 1f }, Samples(b));
            Assert.Same(a, clips['c']);
        }

        [Fact]
        public void VoicedTalkerPlaysItsNewestLetterInsteadOfTheGameSpeech()
        {
            Talker talker = NewTalker("Speaker");
            // A Body makes the talker voiced; the frame that follows lets the plugin act on it,
            // clearing its custom sound and the game's speech clips.
            talker.body = talker.gameObject.AddComponent<Body>();
            talker.talkSoundCustom = AudioClip.Create("custom", 1, 1, 1000, false);
            Engine.Frame();
            Assert.Null(talker.talkSoundCustom);
            // Assert.False relies on Object's bool conversion, which is false for a null or
            // destroyed object, so the game's own speech clips must be gone.
            Assert.False(Resources.Load("Sounds/speech"));
            Assert.False(Resources.Load("Sounds/speechbad"));

            // The newest letter of "hA" is A and it plays clip a, so letters match clip keys
            // regardless of case; pitch and volume stay 1 here.
            Assert.Equal("[Info   :   Unity Log] Sound.Play a at (1.00, 2.00, 3.00) pitch 1 volume 1" + Environment.NewLine, Say(talker, "hA"));
            // The same text again brings no new letter, so nothing plays.
            Assert.Equal("", Say(talker, "hA"));
            // x has no clip, so this new letter stays silent.
            Assert.DoesNotContain("Sound.Play", Say(talker, "hAx"));
            // c plays a's clip through the link.
            Assert.Contains("Sound.Play a ", Say(talker, "hAxc"));
            // A text replaced by "b" still counts as new; the clip built from the .bin is logged
            // as LoadedAudioClip.
            Assert.Contains("Sound.Play LoadedAudioClip ", Say(talker, "b"));

            UnityEngine.Object.Destroy(talker.gameObject);
            // IDictionary.Contains checks keys, so destroying the object must drop the talker from
            // the plugin's talkers.
            Assert.False(Plugin("talkers").Contains(talker));
        }

        [Fact]
        public void TradersSpeakAtTheirCharactersPitch()
        {
            Talker talker = NewTalker("Trader");
            talker.trader = talker.gameObject.AddComponent<Trader>();
            // Characters 1, 2 and 3 give pitch 1.2, 0.8 and 1; each text ends in b so a clip
            // plays, and the leading digit makes every text differ from the last.
            foreach (var (character, pitch) in new[] { (1, "1.2"), (2, "0.8"), (3, "1") })
            {
                talker.trader.character = character;
                Assert.Contains("pitch " + pitch + " ", Say(talker, character + "b"));
            }
            // A talker with neither a body nor a trader stays silent.
            Assert.Equal("", Say(NewTalker("Nobody"), "b"));
            UnityEngine.Object.Destroy(talker.gameObject);
            // Found by name because the silent talker was never kept in a variable.
            UnityEngine.Object.Destroy(GameObject.Find("Nobody"));
        }

        [Fact]
        public void ConsoleCommandSetsTheLocalPitch()
        {
            Talker player = GameWorld.Camera.body.talker;
            using (var log = new LogCapture())
            {
                GameWorld.RunConsoleLine("animalese 1.5");
                Assert.Contains("Succesfully set pitch to 1.5", log.Text);
                GameWorld.RunConsoleLine("animalese");
                Assert.Contains("Insufficent arguments! Expect: animalese {pitch}", log.Text);
                GameWorld.RunConsoleLine("animalese abc");
                // A pitch that isn't a number only logs a FormatException, so the command run goes
                // on.
                Assert.Contains("FormatException", log.Text);
                Body body = GameWorld.Camera.body;
                // With no body on the camera the command can't reach the local player; the body is
                // put back before asserting, so a failed assertion leaves the world intact.
                GameWorld.Camera.body = null;
                GameWorld.RunConsoleLine("animalese 3");
                GameWorld.Camera.body = body;
                Assert.Contains("Unable to get local body. Is world created?", log.Text);
            }
            // 1.5 still applies, so neither failed command changed the pitch.
            Assert.Contains("pitch 1.5 ", Say(player, "a"));
            // Resets the pitch and empties the player's text, so later tests start at pitch 1 and
            // any text they give the player is new.
            GameWorld.RunConsoleLine("animalese 1");
            Say(player, "");
        }
    }
}
