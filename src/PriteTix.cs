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
		/// <summary>
		/// Read together with ReqNumbers, each name paired with the count at the same index.
		/// </summary>
		private static ConfigEntry<string>[] ReqNames;
		private static ConfigEntry<int>[] ReqNumbers;
		/// <summary>
		/// A dedicated server runs with no graphics device, so a Null device type marks the server
		/// process rather than a client.
		/// </summary>
		private static bool IsServer => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
		/// <summary>
		/// Admin rights are taken from the player's debug mode flag.
		/// </summary>
		private static bool IsAdmin => Player.m_debugMode;
	}
}
