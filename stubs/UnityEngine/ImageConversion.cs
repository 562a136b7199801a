// Stand-in for the Unity engine's image decoding (ImageConversion): PNG, JPG and the other formats
// StbImageSharp reads, decoded into a texture's pixels.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>Decodes the image into the texture, resizing it to the image; false when the data is no image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Reinitialize(image.Width, image.Height);
            // The image's rows run top down; a texture's first row is its bottom one.
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            return true;
        }
    }
}
