/*
 * Loads the plugin's config and Harmony patches, then checks for the sort hotkey after each
 * PlayerCamera.HandleInput call. When the key is pressed and SortContextGuard finds no blocking
 * state, ContainerSorter.TrySort reorders the open container. Log output appears only when
 * EnableLog is on.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

[BepInPlugin("com.ixveria.autosort", "Auto Sort", "1.0.0")]
public class AutoSortPlugin : BaseUnityPlugin
{
	internal static AutoSortPlugin Instance;
	internal static ConfigEntry<KeyCode> SortKey;
	internal static ConfigEntry<bool> EnableLog;

	private Harmony _harmony;

	private void Awake()
	{
		// Log writes only once Instance is set, so this comes first.
		Instance = this;

		SortKey = Config.Bind(
			"General",
			"SortKey",
			KeyCode.E,
			"Hotkey used to sort the currently opened container.");

		EnableLog = Config.Bind(
			"General",
			"EnableLog",
			false,
			"Enable debug logging for container sorting.");

		_harmony = new Harmony("com.ixveria.autosort");
		// Applies the HarmonyPatch classes in this assembly, including the HandleInput postfix
		// below.
		_harmony.PatchAll();

		Log("Auto Sort loaded");
	}

	internal static void Log(string message)
	{
		if (EnableLog.Value && Instance != null)
		{
			Instance.Logger.LogInfo(message);
		}
	}
}

[HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
internal static class PlayerCameraHandleInputPatch
{
	/// <summary>
	/// Runs after the game's own HandleInput; GetKeyDown is true only on the frame the key goes
	/// down, so holding it sorts once.
	/// </summary>
	private static void Postfix(PlayerCamera __instance)
	{
		if (!Input.GetKeyDown(AutoSortPlugin.SortKey.Value))
		{
			return;
		}

		if (!SortContextGuard.CanSort(__instance))
		{
			return;
		}

		ContainerSorter.TrySort(__instance);
	}
}

internal static class SortContextGuard
{
	/// <summary>
	/// The first blocking state found logs its reason and returns false; a null camera or missing
	/// container returns false without logging.
	/// </summary>
	public static bool CanSort(PlayerCamera camera)
	{
		if (camera == null || camera.currentContainer == null)
		{
			return false;
		}

		if (PauseHandler.paused)
		{
			AutoSortPlugin.Log("Skipped sort: game is paused.");
			return false;
		}

		if (camera.dragItem != null)
		{
			AutoSortPlugin.Log("Skipped sort: player is dragging an item.");
			return false;
		}

		if (camera.tradeMenu != null && camera.tradeMenu.activeSelf)
		{
			AutoSortPlugin.Log("Skipped sort: trade menu is open.");
			return false;
		}

		if (camera.craftingPanel != null && camera.craftingPanel.activeSelf)
		{
			AutoSortPlugin.Log("Skipped sort: crafting panel is open.");
			return false;
		}

		if (MinigameBase.main != null && MinigameBase.main.currentMinigame != null)
		{
			AutoSortPlugin.Log("Skipped sort: minigame is active.");
			return false;
		}

		return true;
	}
}
