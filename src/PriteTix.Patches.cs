/*
 * Adds a buildable altar that opens a panel for giving equipment the look of another item. Its
 * build cost comes from paired config entries, and a dedicated server pushes its own values to
 * each connecting client. Dragging an inventory item onto the open panel selects it and lists
 * inventory items of the same type and animation as possible looks. The Start button stores the
 * chosen prefab and mesh effect as TransmogrifyKGdata in the item's extended data. The
 * SetupVisEquipment prefix then draws the local player's gear from that data and writes it to the
 * player's network object, while the grid, hotkey-bar and tooltip patches mark altered items.
 * TransmogUI keeps all panel state in static fields, and its Init must run before Show, Hide or
 * any item drag reaches it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExtendedItemDataFramework;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace PriteTix
{
    public partial class PriteTix : BaseUnityPlugin
    {
        /// <summary>
        /// Rebuilds the altar's cost from ReqNames and ReqNumbers, pairing entry i of each. A pair
        /// is dropped when its name has no item prefab in ObjectDB or its amount is zero or less.
        /// For example, names {"Wood","Nope"} with amounts {10,5} leave a single requirement of 10
        /// Wood. ObjectDB.instance must already be loaded.
        /// </summary>
        private static void ReapplyAltarReqs()
        {
            List<Piece.Requirement> requirements = new();
            for (int i = 0; i < ReqNames.Length; i++)
            {
                Piece.Requirement requirement = new()
                {
                    m_resItem = ObjectDB.instance.GetItemPrefab(ReqNames[i].Value)?.GetComponent<ItemDrop>(),
                    m_amount = ReqNumbers[i].Value,
                    m_amountPerLevel = 0,
                    m_recover = true
                };
                if (requirement.m_resItem != null && requirement.m_amount > 0)
                    requirements.Add(requirement);
            }

            // Replaces the whole array, so pairs removed from the config vanish instead of piling
            // up across calls.
            Altar.GetComponent<Piece>().m_resources = requirements.ToArray();
        }

        /// <summary>
        /// Finds the embedded resource whose name ends with filename; Single throws when no name,
        /// or more than one, matches.
        /// </summary>
        private static AssetBundle GetAssetBundle(string filename)
        {
            Assembly execAssembly = Assembly.GetExecutingAssembly();
            string resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));
            using (Stream stream = execAssembly.GetManifestResourceStream(resourceName))
            {
                return AssetBundle.LoadFromStream(stream);
            }
        }

        /// <summary>
        /// Unity calls this every frame on the plugin. Escape hides the panel and also runs the
        /// menu's close handler, alongside Menu_Patch, which reports the open panel as a visible
        /// menu.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape) && TransmogUI.IsPanelVisible())
            {
                TransmogUI.Hide();
                Menu.instance.OnClose();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupDragItem))]
        private static class InventoryGui_SetupDragItem_Patch
        {
            /// <summary>
            /// A non-null drag object means the game just picked up an item, and that item is
            /// passed to InventoryItemClick, which Init binds to DragItem.
            /// </summary>
            private static void Postfix(InventoryGui __instance)
            {
                if (__instance.m_dragGo) TransmogUI.InventoryItemClick(__instance.m_dragItem);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class ZNetScene_Awake_Patch
        {
            /// <summary>
            /// Registers the altar in the scene's prefab list and hash-name lookup so it can be
            /// spawned from network data. It then adds the altar to the hammer's piece table,
            /// applies the configured cost and sets the artisan station as its crafting station.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                __instance.m_prefabs.Add(Altar);
                __instance.m_namedPrefabs.Add(Altar.name.GetStableHashCode(), Altar);

                PieceTable HammerPieceTable = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>()
                    .m_itemData.m_shared.m_buildPieces;

                // The Contains check keeps the altar from being listed twice when the scene wakes
                // again.
                if (!HammerPieceTable.m_pieces.Contains(Altar))
                    HammerPieceTable.m_pieces.Add(Altar);

                ReapplyAltarReqs();
                Altar.GetComponent<Piece>().m_craftingStation = __instance.GetPrefab("piece_artisanstation").GetComponent<CraftingStation>();
            }
        }

        /// <summary>
        /// Interact opens the panel whatever the hold and alt flags are, UseItem rejects every
        /// item, and the hover text is localized so $KEY_Use shows the bound key.
        /// </summary>
        public class AltarComponent : MonoBehaviour, Interactable, Hoverable
        {
            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                TransmogUI.Show();
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

            public string GetHoverText()
            {
                return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Use Transmogrification");
            }

            public string GetHoverName() => "";
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment)),
         HarmonyPriority(5000)]
        private static class Humanoid_SetupVisEquipment_Patch
        {
            /// <summary>
            /// Runs ahead of the game's method and replaces it for the matching player. Each slot's
            /// item goes through TransmogrifyKGdata.PrepareData, which yields a prefab name, a
            /// variant and a data value. The prefab and variant go to VisEquipment, and the data
            /// value is stored on the network object. Any other humanoid returns true and gets the
            /// original behaviour.
            /// </summary>
            private static bool Prefix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
            {
                // With a ZNetScene only the local player matches; without one, any Player instance
                // matches itself.
                Player player = ZNetScene.instance ? Player.m_localPlayer : __instance as Player;
                if (__instance == player)
                {
                    // Hand and back slots are set only for a non-ragdoll; armour, utility, beard
                    // and hair are set in both cases.
                    if (!isRagdoll)
                    {
                        // Right hand and right back pass only a prefab, while left hand and left
                        // back also pass the variant.
                        var (RightItemPrefab, RightItemVariant, rightData) =
                            TransmogrifyKGdata.PrepareData(player!.m_rightItem);
                        visEq.SetRightItem(RightItemPrefab);


                        var (LeftItemPrefab, LeftItemVariant, leftData) =
                            TransmogrifyKGdata.PrepareData(player.m_leftItem);
                        visEq.SetLeftItem(LeftItemPrefab, LeftItemVariant);


                        var (LeftBackItemPrefab, LeftBackItemVariant, backleftData) =
                            TransmogrifyKGdata.PrepareData(player.m_hiddenLeftItem);
                        visEq.SetLeftBackItem(LeftBackItemPrefab, LeftBackItemVariant);


                        var (RightBackItemPrefab, RightBackItemVariant, rightbackData) =
                            TransmogrifyKGdata.PrepareData(player.m_hiddenRightItem);
                        visEq.SetRightBackItem(RightBackItemPrefab);
                        
                        // The prepared data is written to the player's network object so other
                        // clients can read it. VisEquipment_SetRightHandEquiped_Patch reads
                        // "TMGrightitem" back as an effect index. Without a ZNetScene there is no
                        // network object to write to.
                        if (ZNetScene.instance)
                        {
                            player.m_nview.m_zdo.Set("TMGrightitem",rightData);
                            player.m_nview.m_zdo.Set("TMGleftitem", leftData);
                            player.m_nview.m_zdo.Set("TMGleftbackitem", backleftData);
                            player.m_nview.m_zdo.Set("TMGrightbackitem", rightbackData);
                        }
                    }

                    // Chest, legs and helmet pass only a prefab, while shoulder also passes its
                    // variant.
                    var (ChestPrefab, ChestVariant, chestData) = TransmogrifyKGdata.PrepareData(player!.m_chestItem);
                    visEq.SetChestItem(ChestPrefab);

                    var (LegPrefab, LegVariant, LegData) = TransmogrifyKGdata.PrepareData(player.m_legItem);
                    visEq.SetLegItem(LegPrefab);

                    var (HelmetPrefab, HelmetVariant, HelmetData) = TransmogrifyKGdata.PrepareData(player.m_helmetItem);
                    visEq.SetHelmetItem(HelmetPrefab);

                    var (ShoulderPrefab, ShoulderVariant, ShoulderData) = TransmogrifyKGdata.PrepareData(player.m_shoulderItem);
                    visEq.SetShoulderItem(ShoulderPrefab, ShoulderVariant);
                    
                    // Guarded like the hand slots, because writing needs the network object.
                    if (ZNetScene.instance)
                    {
                        player.m_nview.m_zdo.Set("TMGchestitem",chestData);
                        player.m_nview.m_zdo.Set("TMGlegitem", LegData);
                        player.m_nview.m_zdo.Set("TMGhelmetitem", HelmetData);
                        player.m_nview.m_zdo.Set("TMGshoulderitem",ShoulderData);
                    }

                    // The utility slot keeps its real prefab name, or an empty string when the
                    // slot is empty.
                    visEq.SetUtilityItem(player.m_utilityItem != null ? player.m_utilityItem.m_dropPrefab.name : "");
                    visEq.SetBeardItem(player.m_beardItem);
                    visEq.SetHairItem(player.m_hairItem);

                    // Returning false skips the original method, so these settings are final for
                    // this player.
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.Awake))]
        private static class InventoryGrid_Awake_Patch
        {
            /// <summary>
            /// Adds a hidden "KGtransmute" image to the grid's element prefab so every slot later
            /// cloned from it carries the marker that UpdateGui toggles. Grids without an element
            /// prefab are skipped.
            /// </summary>
            private static void Postfix(InventoryGrid __instance)
            {
                if (__instance.m_elementPrefab == null) return;
                
                Transform element = __instance.m_elementPrefab.transform;
                GameObject iconPart = UnityEngine.Object.Instantiate(UIconPart);
                iconPart.transform.SetParent(element);
                iconPart.name = "KGtransmute";
                iconPart.GetComponent<Image>().sprite = IconReplacement;
                iconPart.GetComponent<RectTransform>().anchoredPosition = new Vector2(-36f, -26);
                iconPart.gameObject.SetActive(false);
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        private static class InventoryGrid_UpdateGui_Patch
        {
            /// <summary>
            /// After each refresh, hides the marker on unused slots, then shows it on each item's
            /// slot when the item has TransmogrifyKGdata. GetElement maps the item's x and y to a
            /// slot using the inventory width. Find depends on the Awake postfix having added the
            /// child.
            /// </summary>
            private static void Postfix(InventoryGrid __instance)
            {
                int width = __instance.m_inventory.GetWidth();
                foreach(InventoryGrid.Element element in  __instance.m_elements)
                    if (!element.m_used)
                        element.m_go.transform.Find("KGtransmute").gameObject.SetActive(false);

                foreach (ItemDrop.ItemData item in __instance.m_inventory.GetAllItems())
                {
                    GameObject em = __instance.GetElement(item.m_gridPos.x, item.m_gridPos.y, width).m_go;
                    bool check = item.Extended()?.GetComponent<TransmogrifyKGdata>() != null;
                    em.transform.Find("KGtransmute").gameObject.SetActive(check);
                }
            }
        }
        
        /// <summary>
        /// Clears FirstInit on the start screen so the next UpdateIcons call adds the marker to the
        /// hotkey bar prefab again.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Awake))]
        private static class FejdStartup_Awake_Patch { private static void Postfix() => HotkeyBar_UpdateIcons_Patch.FirstInit = false; }
        
        [HarmonyPatch(typeof(HotkeyBar), nameof(HotkeyBar.UpdateIcons))]
        private static class HotkeyBar_UpdateIcons_Patch
        {
            public static bool FirstInit = false;
            /// <summary>
            /// Handles only the bar named "HotKeyBar". On the first call after a reset it adds the
            /// hidden marker to the element prefab once. It then toggles markers like the inventory
            /// patch, indexing bar elements by the item's x grid position.
            /// </summary>
            private static void Postfix(HotkeyBar __instance)
            {
                if (__instance.gameObject.name != "HotKeyBar") return;


                if (!FirstInit)
                {
                    FirstInit = true;
                    Transform element = __instance.m_elementPrefab.transform;
                    GameObject iconPart = UnityEngine.Object.Instantiate(UIconPart);
                    iconPart.transform.SetParent(element);
                    iconPart.name = "KGtransmute";
                    iconPart.GetComponent<Image>().sprite = IconReplacement;
                    iconPart.GetComponent<RectTransform>().anchoredPosition = new Vector2(-36f, -26);
                    iconPart.gameObject.SetActive(false);
                }

                // Marker updates are skipped while there is no local player or the player is dead.
                if (!Player.m_localPlayer || Player.m_localPlayer.IsDead()) return;

                foreach (HotkeyBar.ElementData myElem in __instance.m_elements)
                    if (!myElem.m_used)
                        myElem.m_go.transform.Find("KGtransmute").gameObject.SetActive(false);
                for (int i = 0; i < __instance.m_items.Count; i++)
                {
                    ItemDrop.ItemData item = __instance.m_items[i];
                    GameObject element = __instance.m_elements[item.m_gridPos.x].m_go;
                    bool check = item.Extended()?.GetComponent<TransmogrifyKGdata>() != null;
                    element.transform.Find("KGtransmute").gameObject.SetActive(check);
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                typeof(ItemDrop.ItemData), typeof(int), typeof(bool))]
        private static class ItemDrop_ItemData_GetTooltip_Patch
        {
            /// <summary>
            /// Appends a line naming the item whose look is used, found by ReplacedPrefab; an
            /// unknown prefab gives an empty name. A mesh effect line follows only for effect
            /// numbers above 0, and GetEffectName falls back to the bare number.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                var TMGcomponent = item.Extended()?.GetComponent<TransmogrifyKGdata>();
                if(TMGcomponent == null) return;

                string ItemName = ObjectDB.instance.GetItemPrefab(TMGcomponent.ReplacedPrefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? "";
                __result +=
                    $"\n<color=magenta>Transmogrified into <color=cyan>{Localization.instance.Localize(ItemName)}</color></color>\n";
                if (TMGcomponent.MeshEffect > 0)
                {
                    __result +=
                    $"<color=magenta>MeshEffect: {TransmogUI.GetEffectName(TMGcomponent.MeshEffect)}</color>\n";
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class ZNetScene_Awake_Patch2
        {
            private static void Postfix(ZNetScene __instance)
            {
                // Only non-server peers register the handler that receives the altar cost.
                if (!IsServer)
                {
                    ZRoutedRpc.instance.Register<ZPackage>("KGtransmogrification ReceiveAdmin", ReceiveAltarCost);
                }
            }

            /// <summary>
            /// Decompresses, then reads a name and an amount for each index, in the order ZnetSync
            /// writes them. It overwrites the local config values and rebuilds the cost. The
            /// package holds no count, so both sides need the same ReqNames length.
            /// </summary>
            private static void ReceiveAltarCost(long sender, ZPackage package)
            {
                package.Decompress();
                for (int i = 0; i < ReqNames.Length; i++)
                {
                    ReqNames[i].Value = package.ReadString();
                    ReqNumbers[i].Value = package.ReadInt();
                }
                ReapplyAltarReqs();
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
        static class ZnetSync
        {
            /// <summary>
            /// Runs after peer info is handled, and only on a dedicated server. It sends a
            /// still-connected peer the server's altar cost as compressed name and amount pairs,
            /// routed to that peer's uid.
            /// </summary>
            private static void Postfix(ZRpc rpc)
            {
                if (!ZNet.instance.IsServer() || !ZNet.instance.IsDedicated())
                    return;
                ZNetPeer peer = ZNet.instance.GetPeer(rpc);
                if (peer == null || !peer.m_socket.IsConnected())
                    return;
                peer.m_socket.GetHostName();
                
                ZPackage package = new ZPackage();
                for (int i = 0; i < ReqNames.Length; i++)
                {
                    package.Write(ReqNames[i].Value);
                    package.Write(ReqNumbers[i].Value);
                }

                package.Compress();
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "KGtransmogrification ReceiveAdmin", package);
            }
        }
        
        [HarmonyPatch(typeof(Menu), nameof(Menu.IsVisible))]
        private static class Menu_Patch
        {
            /// <summary>
            /// ORs the panel's visibility into Menu.IsVisible, so callers of that method treat the
            /// open panel like an open menu.
            /// </summary>
            private static void Postfix(ref bool __result) => __result |= TransmogUI.IsPanelVisible();
        }
        
        
       /// <summary>
       /// Init builds the panel from the bundle in `asset`. Show resets it and opens the inventory,
       /// dragging an item calls DragItem, ClickElement picks the look, the effect buttons pick
       /// CurrentMeshEffect and Start calls EnchantItem.
       /// </summary>
       private static class TransmogUI
        {
            private static GameObject UI;
            /// <summary>
            /// ElementsList and PrefabList run in parallel: row i shows the item whose prefab name
            /// is PrefabList[i], and ClickElement relies on this.
            /// </summary>
            private static readonly List<GameObject> ElementsList = new();
            private static readonly List<string> PrefabList = new();
            private static GameObject Element;

            private static Image MainIcon;
            private static Text Tooltip;
            private static RectTransform ContentRect;
            /// <summary>
            /// Vertical spacing per list row, used both for placing rows and for sizing the content
            /// area.
            /// </summary>
            private const float OFFSET = 19.5f;
            private static ItemDrop.ItemData CurrentItem;
            private static string CurrentPrefab;
            /// <summary>
            /// 0 means no mesh effect; 1 to 20 are effect numbers.
            /// </summary>
            private static int CurrentMeshEffect;
            private static AudioClip ClickSound;

            /// <summary>
            /// Bound to DragItem in Init.
            /// </summary>
            public static Action<ItemDrop.ItemData> InventoryItemClick;

            public static readonly List<GameObject> EffectButtons = new();
            /// <summary>
            /// Maps effect numbers 1 to 20 to the effect prefabs loaded in Init.
            /// </summary>
            private static readonly Dictionary<int, GameObject> IndexedMEffects = new();
            private static readonly Dictionary<int, string> IndexedMEffectNames = new()
            {
                { 1,"Azure Ashes" },
                { 2,"Burning Low" },
                { 3,"Cyan Wrap" },
                { 4,"Ice Age" },
                { 5,"Angel Touch" },
                { 6,"Purple Flame" },
                { 7,"Burning High" },
                { 8,"Turbulence" },
                { 9,"Radiation" },
                { 10,"Loki's Anger" },
                { 11,"Phantom" },
                { 12,"Golden Age" },
                { 13,"Ice Age (2)" },
                { 14,"Cyan Breathe" },
                { 15,"Lightning Strike" },
                { 16, "Tranquility" },
                { 17, "Magic Arise" },
                { 18, "Water" },
                { 19, "Energy Flow" },
                { 20, "Lightning (2)" }
            };

            public static bool IsPanelVisible() => UI && UI.activeSelf;
            public static GameObject GetEffect(int index) =>
                IndexedMEffects.TryGetValue(index, out GameObject effect) ? effect : null;
            public static string GetEffectName(int index) =>
                IndexedMEffectNames.TryGetValue(index, out string name) ? name : index.ToString();

            /// <summary>
            /// Item types the panel accepts. Tool and Shield are accepted here, but
            /// EnchantEffectCondition gives them no effect buttons.
            /// </summary>
            private static bool AvailableItemTypes(ItemDrop.ItemData.ItemType type)
            {
                return type is ItemDrop.ItemData.ItemType.Shield
                    or ItemDrop.ItemData.ItemType.Tool
                    or ItemDrop.ItemData.ItemType.OneHandedWeapon
                    or ItemDrop.ItemData.ItemType.Shoulder
                    or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    or ItemDrop.ItemData.ItemType.Bow
                    or ItemDrop.ItemData.ItemType.Chest
                    or ItemDrop.ItemData.ItemType.Legs
                    or ItemDrop.ItemData.ItemType.Helmet;
            }

            /// <summary>
            /// Loads the panel, row template, effect prefabs and click sound from the bundle. It
            /// wires the Start, Close and NoMesh buttons and the twenty effect buttons, then hides
            /// the panel.
            /// </summary>
            public static void Init()
            {
                InventoryItemClick += DragItem;

                UI = UnityEngine.Object.Instantiate(asset.LoadAsset<GameObject>("TRANSMUTEUI"));
                Element = asset.LoadAsset<GameObject>("TransmuteElement");

                Tooltip = UI.transform.Find("Canvas/BACKGROUND/Tooltip").GetComponent<Text>();
                MainIcon = UI.transform.Find("Canvas/BACKGROUND/PlaceItem/Image").GetComponent<Image>();
                ContentRect = UI.transform.Find("Canvas/BACKGROUND/ScrollView/Scroll View/Viewport/Content")
                    .GetComponent<RectTransform>();
                UI.transform.Find("Canvas/BACKGROUND/Start").GetComponent<Button>().onClick
                    .AddListener(EnchantItem);
                UI.transform.Find("Canvas/BACKGROUND/MainButtonsTab/Close").GetComponent<Button>().onClick
                    .AddListener(delegate
                    {
                        AUsrc.Play();
                        Hide();
                    });
                UI.transform.Find("Canvas/BACKGROUND/NoMesh").GetComponent<Button>().onClick
                    .AddListener(ClearMeshEffect);

                // Asset names are built by appending the number, so 7 loads "TransmogME7".
                for (int i = 1; i <= 20; i++) IndexedMEffects.Add(i, asset.LoadAsset<GameObject>("TransmogME" + i));

                for (int i = 1; i <= 20; i++)
                    EffectButtons.Add(UI.transform.Find("Canvas/BACKGROUND/MeshEffect" + i).gameObject);

                // Button list indices run from 0 to 19, while effect numbers run from 1 to 20.
                // That is why ClickMeshEffect stores index + 1 and the name lookup uses i+1.
                for (int i = 0; i < 20; i++)
                {
                    // Copies the loop variable; C# for loops share one variable, so capturing i
                    // would hand every button the value 20.
                    int index = i;
                    EffectButtons[i].GetComponent<Button>().onClick.AddListener(() => ClickMeshEffect(index));
                    
                    EffectButtons[i].transform.Find("Text").GetComponent<Text>().text = IndexedMEffectNames[i+1];
                }

                ClickSound = asset.LoadAsset<AudioClip>("IMPACTCLICK");
                // Keeps the panel alive across scene loads.
                DontDestroyOnLoad(UI);
                UI.SetActive(false);
            }

            /// <summary>
            /// Unticks every effect button and returns the selection to no effect.
            /// </summary>
            private static void ClearMeshEffect()
            {
                foreach (GameObject p in EffectButtons) p.transform.Find("TF").gameObject.SetActive(false);
                CurrentMeshEffect = 0;
            }

            /// <summary>
            /// Ticks only the clicked button's TF child. Button 4, for example, stores effect 5,
            /// "Angel Touch".
            /// </summary>
            private static void ClickMeshEffect(int index)
            {
                foreach (GameObject p in EffectButtons) p.transform.Find("TF").gameObject.SetActive(false);
                EffectButtons[index].transform.Find("TF").gameObject.SetActive(true);
                CurrentMeshEffect = index + 1;
            }

            /// <summary>
            /// Needs both an item and a chosen prefab. An item that already has data is overwritten
            /// when the look differs from its own prefab or an effect is set; otherwise the data is
            /// removed, restoring its own appearance. An item without data gains it only under that
            /// same condition. Variant is reset to 0, and an equipped item is then unequipped.
            /// </summary>
            private static void EnchantItem()
            {
                if (CurrentItem != null && !string.IsNullOrEmpty(CurrentPrefab))
                {
                    AUsrc.PlayOneShot(ClickSound, 0.4f);
                    if (CurrentItem?.Extended()?.GetComponent<TransmogrifyKGdata>() != null)
                    {
                        if (CurrentItem.m_dropPrefab.name != CurrentPrefab || CurrentMeshEffect != 0)
                        {
                            CurrentItem.Extended().GetComponent<TransmogrifyKGdata>().ReplacedPrefab = CurrentPrefab;
                            CurrentItem.Extended().GetComponent<TransmogrifyKGdata>().MeshEffect = CurrentMeshEffect;
                            CurrentItem.Extended().GetComponent<TransmogrifyKGdata>().Variant = 0;
                            CurrentItem.Extended().Save();
                        }
                        else
                        {
                            CurrentItem.Extended().RemoveComponent<TransmogrifyKGdata>();
                            CurrentItem.Extended().Save();
                        }
                    }
                    else
                    {
                        if (CurrentItem.m_dropPrefab.name != CurrentPrefab || CurrentMeshEffect != 0)
                        {
                            TransmogrifyKGdata comp = CurrentItem.Extended().AddComponent<TransmogrifyKGdata>();
                            comp.ReplacedPrefab = CurrentPrefab;
                            comp.MeshEffect = CurrentMeshEffect;
                            comp.Variant = 0;
                            comp.Save();
                        }
                    }

                    if (CurrentItem.m_equiped) Player.m_localPlayer.UnequipItem(CurrentItem);
                }
            }


            /// <summary>
            /// Destroys old rows, then gathers inventory items of the current item's type and skips
            /// any whose animation state differs. Each distinct prefab name gets one row. The
            /// current item's own prefab can appear too, and choosing it lets EnchantItem clear the
            /// look.
            /// </summary>
            private static void FillCurrentContent()
            {
                ElementsList.ForEach(UnityEngine.Object.Destroy);
                ElementsList.Clear();

                List<ItemDrop.ItemData> availableItems = new();
                PrefabList.Clear();

                Player.m_localPlayer.m_inventory.GetAllItems(CurrentItem.m_shared.m_itemType, availableItems);
                int offsetMultiplier = 0;
                foreach (ItemDrop.ItemData item in availableItems)
                {
                    if(item.m_shared.m_animationState != CurrentItem.m_shared.m_animationState) continue;
                    if (!PrefabList.Contains(item.m_dropPrefab.name))
                    {
                        GameObject element = UnityEngine.Object.Instantiate(Element, ContentRect);
                        ElementsList.Add(element);

                        element.transform.Find("Image").GetComponent<Image>().sprite = item.GetIcon();
                        element.transform.Find("Text").GetComponent<Text>().text =
                            Localization.instance.Localize(item.m_shared.m_name);
                        // Row n sits n × 19.5 below the template position, so row 2 moves down 39.
                        element.transform.localPosition -= new Vector3(0, offsetMultiplier * OFFSET, 0);
                        PrefabList.Add(item.m_dropPrefab.name);
                        // Copied so each row's listener keeps its own index.
                        int index = offsetMultiplier;
                        element.GetComponent<Button>().onClick.AddListener(() => ClickElement(index));
                        offsetMultiplier++;
                    }
                }

                // Content height is 3 plus one OFFSET per row, so four rows give 3 + 78 = 81.
                ContentRect.sizeDelta = new Vector2(ContentRect.sizeDelta.x, 3 + (OFFSET * offsetMultiplier));
            }

            /// <summary>
            /// Colours every row white and the clicked one green, then records that row's prefab as
            /// the chosen look.
            /// </summary>
            private static void ClickElement(int index)
            {
                foreach (GameObject elements in ElementsList)
                    elements.GetComponent<Image>().color = Color.white;

                ElementsList[index].GetComponent<Image>().color = Color.green;
                CurrentPrefab = PrefabList[index];
            }

            /// <summary>
            /// Always resets the selection first. With the panel hidden it does nothing more, so
            /// ordinary dragging is unaffected. Otherwise it replaces the game's drag with an empty
            /// one and, for an accepted type, makes the item current and lists looks; an unaccepted
            /// type leaves the panel in its reset state.
            /// </summary>
            private static void DragItem(ItemDrop.ItemData item)
            {
                Default();
                if (!IsPanelVisible()) return;
                
                InventoryGui.instance.SetupDragItem(null, null, 1);
                if (item != null && AvailableItemTypes(item.m_shared.m_itemType))
                {
                    CurrentItem = item;
                    MainIcon.sprite = CurrentItem.GetIcon();
                    MainIcon.color = Color.white;
                    FillCurrentContent();
                    Tooltip.text = "CHOOSE APPEARANCE ITEM MODEL";
                    // Default hid the effect buttons, so they reappear only when this check
                    // passes.
                    if (EnchantEffectCondition(item))
                        EffectButtons.ForEach((btn =>
                        {
                            btn.SetActive(true);
                        }));
                }
            }
            
            /// <summary>
            /// True only for admins, and only for one- and two-handed weapons, bows, chest, helmet,
            /// shoulder and legs.
            /// </summary>
            public static bool EnchantEffectCondition(ItemDrop.ItemData item)
            {
                if (IsAdmin)
                {
                    switch (item.m_shared.m_itemType)
                    {
                        case ItemDrop.ItemData.ItemType.OneHandedWeapon:

                        case ItemDrop.ItemData.ItemType.Chest:

                        case ItemDrop.ItemData.ItemType.Helmet:

                        case ItemDrop.ItemData.ItemType.TwoHandedWeapon:

                        case ItemDrop.ItemData.ItemType.Bow:

                        case ItemDrop.ItemData.ItemType.Shoulder:

                        case ItemDrop.ItemData.ItemType.Legs:
                            return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Clears rows, selection and effect choice, shows the prompt text and hides the effect
            /// buttons.
            /// </summary>
            private static void Default()
            {
                ElementsList.ForEach(UnityEngine.Object.Destroy);
                ElementsList.Clear();
                Tooltip.text = "CLICK ON ITEM IN INVENTORY";
                ContentRect.sizeDelta = new Vector2(ContentRect.sizeDelta.x, 0);
                // Zero alpha hides the placeholder icon until an item is chosen.
                MainIcon.color = new Color(1, 1, 1, 0);
                CurrentPrefab = "";
                CurrentItem = null;
                CurrentMeshEffect = 0;
                foreach (GameObject button in EffectButtons) button.transform.Find("TF").gameObject.SetActive(false);
                EffectButtons.ForEach((prefab) => prefab.SetActive(false));
            }

            /// <summary>
            /// Destroys rows and hides the panel; selection fields stay set until the next Default.
            /// </summary>
            public static void Hide()
            {
                ElementsList.ForEach(UnityEngine.Object.Destroy);
                ElementsList.Clear();
                UI.SetActive(false);
            }

            /// <summary>
            /// Resets state before showing, then opens the inventory so an item can be dragged onto
            /// the panel.
            /// </summary>
            public static void Show()
            {
                Default();
                UI.SetActive(true);
                InventoryGui.instance.Show(null);
            }
        }
    }
}
