/*
 * Loads the metal and glass splinter images embedded in the assembly as sprites, then applies
 * every Harmony patch in the assembly. A sprite that fails to load stays null, and
 * ShrapnelState.ResolveSprite then keeps the game's own sprite for that category.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ShrapnelVariants
{
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	public sealed class Plugin : BaseUnityPlugin
	{
		public const string PluginGuid = "local.casualtiesunknown.randomshrapnelpieces";

		public const string PluginName = "Random Shrapnel Pieces";

		public const string PluginVersion = "1.0.0";

		internal static Sprite MetalSprite { get; private set; }

		internal static Sprite GlassSprite { get; private set; }

		private void Awake()
		{
			MetalSprite = LoadEmbeddedSprite("metalSplinter.png", "Random Shrapnel Metal Splinter");
			GlassSprite = LoadEmbeddedSprite("glassSplinter.png", "Random Shrapnel Glass Splinter");
			new Harmony(PluginGuid).PatchAll();
			Logger.LogInfo("Random shrapnel source patch applied.");
		}

		/// <summary>
		/// Decodes one embedded image into a point-filtered sprite, pivoted at its centre at 100
		/// pixels per unit. On any failure it logs and returns null instead of throwing, so Awake
		/// still applies the patches.
		/// </summary>
		private Sprite LoadEmbeddedSprite(string resourceName, string spriteName)
		{
			try
			{
				byte[] data = ReadEmbeddedResource(resourceName);
				// The 2x2 size is a placeholder; LoadImage resizes the texture to the image's own
				// size.
				Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
				texture.name = spriteName + " Texture";
				texture.filterMode = FilterMode.Point;
				if (!ImageConversion.LoadImage(texture, data, false))
				{
					Logger.LogError("Failed to decode embedded image '" + resourceName + "'.");
					UnityEngine.Object.Destroy(texture);
					return null;
				}
				Rect rect = new Rect(0f, 0f, texture.width, texture.height);
				Sprite sprite = Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
				sprite.name = spriteName;
				return sprite;
			}
			catch (Exception e)
			{
				Logger.LogError(string.Format("Failed to load embedded shrapnel sprite '{0}': {1}", resourceName, e));
				return null;
			}
		}

		/// <summary>
		/// Throws FileNotFoundException when the name matches no manifest resource;
		/// LoadEmbeddedSprite catches it.
		/// </summary>
		private static byte[] ReadEmbeddedResource(string resourceName)
		{
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
			{
				if (stream == null)
				{
					throw new FileNotFoundException("Embedded resource was not found.", resourceName);
				}
				using (MemoryStream memory = new MemoryStream())
				{
					stream.CopyTo(memory);
					return memory.ToArray();
				}
			}
		}
	}
}
