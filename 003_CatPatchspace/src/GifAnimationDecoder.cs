/*
 * Turns GIF bytes into one RGBA32 texture per frame plus a delay in seconds for each, using
 * StbImageSharp to decode. GifAnimationData then holds the frames and finds the one showing at a
 * looping playback time. Callers own the textures: a failed load destroys any it made,
 * TryCreateFirstFrameTexture keeps only the first, and DestroyTextures frees the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using UnityEngine;

namespace CatPatchspace
{
    /// <summary>
    /// Decodes GIF files into one texture per frame, with each frame's delay.
    /// </summary>
    internal static class GifAnimationDecoder
    {
        /// <summary>
        /// GIFs use 10 ms units and many set 0; such frames are shown for 100 ms, as browsers do.
        /// </summary>
        private const float MinimumFrameSeconds = 0.02f;
        /// <summary>
        /// Used when a frame's delay is zero or negative.
        /// </summary>
        private const float DefaultFrameSeconds = 0.1f;

        /// <summary>
        /// Six bytes is the length of a full GIF header, though only the first four are compared.
        /// </summary>
        public static bool IsGifBytes(byte[] bytes)
        {
            // "GIF8" starts both GIF87a and GIF89a.
            return bytes != null && bytes.Length >= 6 &&
                   bytes[0] == (byte)'G' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F' && bytes[3] == (byte)'8';
        }

        /// <summary>
        /// A read failure, such as a missing file, comes back as the exception's message with a
        /// false result instead of throwing.
        /// </summary>
        public static bool TryLoadFromFile(string path, out GifAnimationData animation, out string error)
        {
            animation = null;
            try
            {
                return TryLoad(File.ReadAllBytes(path), out animation, out error);
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        public static bool TryLoad(byte[] bytes, out GifAnimationData animation, out string error)
        {
            animation = null;
            error = null;
            if (!IsGifBytes(bytes))
            {
                error = "Not a GIF.";
                return false;
            }

            var frames = new List<Texture2D>();
            var delays = new List<float>();
            try
            {
                using (var stream = new MemoryStream(bytes))
                {
                    foreach (AnimatedFrameResult frame in ImageResult.AnimatedGifFramesFromStream(stream, ColorComponents.RedGreenBlueAlpha))
                    {
                        frames.Add(CreateTexture(frame));
                        // Delays are in milliseconds here: 0 gives 0.1 s, 50 gives 0.05 s, and 10
                        // gives 0.01 s, raised to the 0.02 s minimum.
                        delays.Add(frame.DelayInMs <= 0 ? DefaultFrameSeconds : Mathf.Max(MinimumFrameSeconds, frame.DelayInMs / 1000f));
                    }
                }
            }
            catch (Exception e)
            {
                // Frames decoded before the failure are destroyed, so a broken GIF leaves no
                // textures behind.
                foreach (Texture2D texture in frames)
                    UnityEngine.Object.Destroy(texture);
                error = "GIF decode failed: " + e.Message;
                return false;
            }

            // A GIF that decodes without error but yields nothing is still a failure, which means
            // a successful result always has at least one frame.
            if (frames.Count == 0)
            {
                error = "GIF has no frames.";
                return false;
            }

            animation = new GifAnimationData(frames.ToArray(), delays.ToArray());
            return true;
        }

        /// <summary>
        /// Only the first frame is kept; the others are destroyed.
        /// </summary>
        public static bool TryCreateFirstFrameTexture(byte[] bytes, out Texture2D texture, out string error)
        {
            texture = null;
            if (!TryLoad(bytes, out GifAnimationData animation, out error))
                return false;

            // Index zero always exists, since TryLoad fails when there are no frames.
            texture = animation.Frames[0];
            for (int i = 1; i < animation.Frames.Length; i++)
                UnityEngine.Object.Destroy(animation.Frames[i]);
            return true;
        }

        /// <summary>
        /// The decoder's rows run top to bottom and a texture's bottom to top, so rows are flipped.
        /// </summary>
        private static Texture2D CreateTexture(ImageResult frame)
        {
            int width = frame.Width;
            int height = frame.Height;
            var pixels = new Color32[width * height];
            byte[] data = frame.Data;
            for (int y = 0; y < height; y++)
            {
                // Each row is width × 4 bytes because RGBA was requested. With height 4, texture
                // row 0 reads source row 3 and row 3 reads source row 0.
                int source = (height - 1 - y) * width * 4;
                for (int x = 0; x < width; x++)
                {
                    int i = source + x * 4;
                    pixels[y * width + x] = new Color32(data[i], data[i + 1], data[i + 2], data[i + 3]);
                }
            }

            // No mipmaps; Apply below uploads the pixels to the GPU.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
    }

    /// <summary>
    /// The decoded frames of a GIF and how long each one shows; playback loops.
    /// </summary>
    internal sealed class GifAnimationData
    {
        public readonly Texture2D[] Frames;
        public readonly float[] FrameSeconds;
        /// <summary>
        /// The sum of all frame delays, set once in the constructor; it is the length of one loop.
        /// </summary>
        public readonly double TotalSeconds;

        public GifAnimationData(Texture2D[] frames, float[] frameSeconds)
        {
            Frames = frames;
            FrameSeconds = frameSeconds;
            for (int i = 0; i < FrameSeconds.Length; i++)
                TotalSeconds += FrameSeconds[i];
        }

        public bool IsValid
        {
            // A zero total would make the modulo in GetFrame divide by zero, so it counts as
            // invalid.
            get { return Frames.Length > 0 && Frames.Length == FrameSeconds.Length && TotalSeconds > 0.0; }
        }

        /// <summary>
        /// The frame showing at the given time since playback started, looping over the delays.
        /// </summary>
        public Texture2D GetFrame(double seconds)
        {
            if (!IsValid)
                return null;

            // Example: delays 0.1 and 0.2 s give a total of 0.3, so 0.45 s becomes 0.15; that is
            // past frame 0 (0.15 − 0.1 = 0.05), which falls inside frame 1. Zero or negative times
            // show frame 0.
            double time = seconds <= 0.0 ? 0.0 : seconds % TotalSeconds;
            for (int i = 0; i < Frames.Length; i++)
            {
                if (time < FrameSeconds[i])
                    return Frames[i];
                time -= FrameSeconds[i];
            }

            // Reached only when rounding leaves the remainder at or just past the last frame's
            // end.
            return Frames[Frames.Length - 1];
        }

        public void DestroyTextures()
        {
            for (int i = 0; i < Frames.Length; i++)
            {
                // Entries that are already destroyed are skipped.
                if (Frames[i] != null)
                    UnityEngine.Object.Destroy(Frames[i]);
            }
        }
    }
}
