/*
 * Sets up the plugin when it loads: binds five item-and-amount settings for the altar recipe,
 * loads the prefab, sprites and audio from an asset bundle, then starts the transmog UI and
 * applies the Harmony patches. The other parts of this partial class share these assets through
 * static fields.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExtendedItemDataFramework;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PriteTix
{
	[BepInPlugin(GUID, PluginName, PluginVersion)]
	public partial class PriteTix: BaseUnityPlugin
	{
		private const string GUID = "PriteTix";
		private const string PluginName = "PriteTix";
		private const string PluginVersion = "1.5.0";
		private static AudioSource AUsrc;
		private static AssetBundle asset;
		private static Sprite IconReplacement;

		private static GameObject Altar;
		private static GameObject UIconPart;
		private static ConfigEntry<string>[] ReqNames = new ConfigEntry<string>[5];
		private static ConfigEntry<int>[] ReqNumbers = new ConfigEntry<int>[5];
		/// <summary>
		/// A null graphics device means no rendering, which indicates a headless server.
		/// </summary>
		private static bool IsServer => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
		private static bool IsAdmin => Player.m_debugMode;

		private void Awake()
		{
			for (int i = 0; i < ReqNames.Length; i++)
			{
				// Only slots 1 and 2 have defaults (Stone ×10, Wood ×10); slots 3 to 5 start empty
				// with amount 0.
				ReqNames[i] = Config.Bind("Altar", "Item " + (i + 1), i switch { 0 => "Stone", 1 => "Wood", _ => "" }, "");
				ReqNumbers[i] = Config.Bind("Altar", "Amount " + (i + 1), i < 2 ? 10 : 0, "");
			}
			asset = GetAssetBundle("pritetix");
			Altar = asset.LoadAsset<GameObject>("TransmogAltar");
			// The component is added to the loaded prefab, so spawned altars should carry it.
			Altar.AddComponent<AltarComponent>();
			UIconPart = asset.LoadAsset<GameObject>("UIconPart");
			IconReplacement = asset.LoadAsset<Sprite>("IconReplacement");
			AUsrc = gameObject.AddComponent<AudioSource>();
			TransmogUI.Init();
			// Patching runs last, after the assets and UI are ready.
			new Harmony(GUID).PatchAll();
		}
	}
}
