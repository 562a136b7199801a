/*
 * Loads one audio clip per character at startup from the plugin folder, either by parsing a WAV
 * file or by reading raw float samples from a .bin file, then adds aliases from an optional JSON
 * link map. Harmony patches on Talker check each talker's text every frame, and when it changes
 * they play the clip for its last character at the talker's position. Per-talker pitch and last
 * text live in a static dictionary keyed by Talker, which is filled on first update and emptied on
 * destroy. A console command changes the stored pitch of the local player's talker.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

using Newtonsoft.Json;

namespace Animalese
{
    [BepInPlugin("com.fennebex.animalese", "Animalese", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Dictionary<Talker, TalkerData> talkers = new Dictionary<Talker, TalkerData>();
        public static Dictionary<char, AudioClip> clips = new Dictionary<char, AudioClip>();
        public static bool krokMpEnabled = false;
        private void Awake()
        {
            Harmony harmony = new Harmony("com.fennebex.animalese");
            harmony.PatchAll();
            clips = new Dictionary<char, AudioClip>();
            List<string> files = new List<string>(Directory.GetFiles("BepInEx/plugins/animalese/"));
            // The link map is removed from the list so it is not loaded as a clip, and hasLinks
            // records whether it was present.
            bool hasLinks = files.Remove("BepInEx/plugins/animalese/00_links.json");
            (char, bool)[] names = new (char, bool)[files.Count];
            for (int i = 0; i < files.Count; i++)
            {
                string[] pathParsed = files[i].Split("/");
                // Only the first character of the file name is kept, and the path is rebuilt from
                // it. So a file must be named by that one character, as in "k.wav" giving ('k',
                // true). Any non-.wav file is read as ".bin", and two files sharing a first
                // character make clips.Add throw.
                names[i] = (pathParsed[pathParsed.Length - 1][0], files[i].EndsWith(".wav"));
            }
            foreach ((char, bool) it in names)
            {
                if (it.Item2)
                    clips.Add(it.Item1, LoadWav("BepInEx/plugins/animalese/" + it.Item1.ToString()));
                else
                    clips.Add(it.Item1, LoadAudio(it.Item1.ToString()));
            }
            if (!hasLinks)
            {
                return;
            }
            AnimaleseLinks links = JsonConvert.DeserializeObject<AnimaleseLinks>(File.ReadAllText("BepInEx/plugins/animalese/00_links.json"));
            foreach (KeyValuePair<char, char> keyValuePair in links.links)
            {
                // Each link target must already be a loaded clip, or the lookup throws. The alias
                // then shares that same AudioClip.
                clips.Add(keyValuePair.Key, clips[keyValuePair.Value]);
            }
        }
        public AudioClip LoadAudio(string id, int channels = 1, int frequency = 48000)
        {
            byte[] buffer = File.ReadAllBytes("BepInEx/plugins/animalese/" + id + ".bin");
            // The bytes are reinterpreted as 32-bit floats. For example, 96000 bytes give 24000
            // samples, which is 0.5 s of mono audio at 48000 Hz.
            float[] floats = new float[buffer.Length / sizeof(float)];
            Buffer.BlockCopy(buffer, 0, floats, 0, buffer.Length);
            AudioClip audioClip = AudioClip.Create("LoadedAudioClip", floats.Length / channels, channels, frequency, false);
            audioClip.SetData(floats, 0);
            return audioClip;
        }
        public static AudioClip LoadWav(string absolutePath)
        {
            absolutePath += ".wav";
            var buffer = File.ReadAllBytes(absolutePath);
            // Channel count and sample rate are read at the fixed offsets of a canonical RIFF/WAV
            // header.
            int channels = BitConverter.ToInt16(buffer, 22);
            int sampleRate = BitConverter.ToInt32(buffer, 24);
            // The scan starts past the 12-byte RIFF header and looks for the "data" chunk id,
            // whose next four bytes hold the chunk size in bytes.
            int offset = 12;
            while(offset < buffer.Length - 4)
            {
                if (buffer[offset] == 'd' && buffer[offset + 1] == 'a' && buffer[offset + 2] == 't' && buffer[offset + 3] == 'a')
                {
                    offset += 4;
                    break;
                }
                offset += 1;
            }
            int blockSize = BitConverter.ToInt32(buffer, offset);
            offset += 4;

            // Samples are read as 16-bit PCM, two bytes each, and divided by 32768 to map them
            // into -1..1. For example, 88200 bytes of stereo give 44100 samples, or 22050 frames.
            int size = blockSize / 2;
            var data = new float[size];
            for (var i = 0; i < size; ++i)
            {
                data[i] = BitConverter.ToInt16(buffer, offset + i * 2) / 32768.0f;
            }
            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(absolutePath), size / channels, channels, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
    public class AnimaleseLinks
    {
        public Dictionary<char, char> links;
    }
    public class TalkerData
    {
        public string? lastString = null;
        public float pitch = 1;
    }
    [HarmonyPatch(typeof(Talker), "Update")]
    internal class TalkerUpdatePatch
    {
        private static void Postfix(Talker __instance)
        {
            // Talkers with neither a body nor a trader are ignored.
            if (null == __instance.body && null == __instance.trader)
            {
                return;
            }

            TalkerData talker = null;
            // Basically, tries to get value inside dictionary, if doesn't exist, then create it
            if (!Plugin.talkers.TryGetValue(__instance, out talker))
            {
                talker = new TalkerData();
                Plugin.talkers.Add(__instance, talker);
                
                __instance.talkSoundCustom = null;
                UnityEngine.Object.Destroy(Resources.Load("Sounds/speech"));
                UnityEngine.Object.Destroy(Resources.Load("Sounds/speechbad"));
            }

            // Comparing with the last seen text plays a sound once per change rather than every
            // frame. If the text grows from "Hel" to "Hell", an 'l' sound plays.
            if (__instance.text.text == talker.lastString) return;
            talker.lastString = __instance.text.text;

            // Empty text is still recorded as lastString but plays nothing.
            if (0 >= __instance.text.text.Length) return;
            char lastChar = __instance.text.text[__instance.text.text.Length - 1];

            // Lowercasing makes 'A' use the 'a' clip. Characters with no clip stay silent.
            lastChar = char.ToLower(lastChar);

            AudioClip clip;
            if (!Plugin.clips.TryGetValue(lastChar, out clip)) return;

            float pitch = talker.pitch;
            if (__instance.trader)
            {
                // Trader character 1 speaks higher and character 2 lower, while other traders keep
                // the stored pitch.
                if (1 == __instance.trader.character) pitch = 1.2f;
                else if (2 == __instance.trader.character) pitch = 0.8f;
            }
            Sound.Play(clip, __instance.transform.position, false, true, null, 1, pitch, false, false);
        }
    }

    [HarmonyPatch(typeof(Talker), "OnDestroy")]
    internal class TalkerOnDestroyPatch
    {
        private static void Postfix(Talker __instance)
        {
            // Without this, destroyed talkers would stay as dictionary keys.
            Plugin.talkers.Remove(__instance);
        }
    }

    [HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
    internal class ConsoleScriptPatch
    {
        private static void Postfix()
        {
            ConsoleScript.Commands.Add(new Command(
                "animalese",
                "Changes pitch of a local body. Doesn't synched in MP",
                args =>
                {
                    // args[0] is the command name, so the pitch is args[1].
                    if (2 > args.Length)
                    {
                        Debug.LogError("Insufficent arguments! Expect: animalese {pitch}");
                        return;
                    }
                    if (null == PlayerCamera.main || null == PlayerCamera.main.body)
                    {
                        Debug.LogError("Unable to get local body. Is world created?");
                        return;
                    }
                    // Non-numeric input makes float.Parse throw, and the range shown in the hint
                    // is not checked.
                    float pitch = float.Parse(args[1]);
                    // The indexer throws if the Update patch has not yet registered the local
                    // talker.
                    Plugin.talkers[PlayerCamera.main.body.talker].pitch = pitch;
                    Debug.Log(string.Format("Succesfully set pitch to {0}", pitch));
                },
                new Dictionary<int, List<string>>(),
                new[]
                {
                    ("pitch", "Value between 0.5 and 2.0")
                }
            ));
        }
    }
}
