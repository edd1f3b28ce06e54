/*
 * These tests check the altar plugin end to end against a hosted game started once for all tests:
 * its build piece and config-driven cost, the panel that picks a model and an effect for a held
 * item, the data saved on the item, how that data changes what is worn, the inventory marks and
 * tooltip, and the cost sent from a dedicated server. Every test shares one plugin start and the
 * same static game state. `Change` and `WearChanged` chain the open-pick-click-start steps the
 * tests reuse. `Frame` fakes one update with keys held down.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ExtendedItemDataFramework;
using PriteTix;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;
using Data = PriteTix.PriteTix.TransmogrifyKGdata;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The one start the tests share, behind a config with an unknown item and a zero amount.</summary>
public class StartedPlugin
{
    /// <summary>
    /// Five config slots as (item, amount) pairs, numbered 1 to 5 in the file. Slot 1 has a zero
    /// amount, slot 3 names an item the game lacks and slot 5 is empty. The cost test expects only
    /// Wood 5 and Stone 3 to reach the altar.
    /// </summary>
    public static readonly (string, int)[] Configured = { ("Stone", 0), ("Wood", 5), ("Nothing", 4), ("Stone", 3), ("", 0) };

    public StartedPlugin()
    {
        Directory.CreateDirectory("BepInEx/config");
        // Writes one Item line and one Amount line per slot under an [Altar] header. For example,
        // slot 2 becomes "Item 2 = Wood" and "Amount 2 = 5". The file must exist before
        // `Host.Start` so the plugin reads these values.
        File.WriteAllLines("BepInEx/config/PriteTix.cfg", Configured
            .SelectMany((slot, i) => new[] { $"Item {i + 1} = {slot.Item1}", $"Amount {i + 1} = {slot.Item2}" }).Prepend("[Altar]"));
        Host.Start();
        Host.World();
        // The two chests give the armour tests an iron chest to change and a bronze model to
        // change it into.
        Host.Item("ArmorIronChest", ItemDrop.ItemData.ItemType.Chest);
        Host.Item("ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest);
    }
}

/// <summary>
/// xUnit builds a new instance for each test, but `StartedPlugin` is built once. Game state left by
/// one test is therefore seen by the next.
/// </summary>
public class JobTests : IClassFixture<StartedPlugin>
{
    /// <summary>
    /// Routed RPC name that carries the altar cost from server to client.
    /// </summary>
    private const string CostCall = "KGtransmogrification ReceiveAdmin";
    private readonly Player player;

    public JobTests(StartedPlugin started)
    {
        // Each test starts as a non-admin. `Change` and some tests turn admin mode on themselves.
        Player.m_debugMode = false;
        player = Host.World();
    }

    /// <summary>
    /// `Single` throws if the altar piece is missing or appears more than once in the hammer.
    /// </summary>
    private static GameObject Altar => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>()
        .m_itemData.m_shared.m_buildPieces.m_pieces.Single(piece => piece.name == "TransmogAltar");
    /// <summary>
    /// Gives null while the panel is closed, which the close tests rely on.
    /// </summary>
    private static Transform Panel => GameObject.Find("TRANSMUTEUI(Clone)")?.transform.Find("Canvas/BACKGROUND");
    private static Transform Models => Panel.Find("ScrollView/Scroll View/Viewport/Content");

    private void Open() => Altar.GetComponent<Interactable>().Interact(player, false, false);
    private void Pick(ItemDrop.ItemData item) => InventoryGui.instance.SetupDragItem(item, player.m_inventory, 1);
    private static void Click(string path) => Panel.Find(path).GetComponent<Button>().onClick.Invoke();
    private static void ClickModel(int index) => Models.GetChild(index).GetComponent<Button>().onClick.Invoke();
    /// <summary>
    /// Finds the first inventory item whose drop prefab has that name, and throws if none does.
    /// </summary>
    private ItemDrop.ItemData Held(string prefab) => player.m_inventory.GetAllItems().First(item => item.m_dropPrefab.name == prefab);

    private static string[] ModelNames() =>
        Enumerable.Range(0, Models.childCount).Select(i => Models.GetChild(i).Find("Text").GetComponent<Text>().text).ToArray();
    /// <summary>
    /// Returns the numbers, from 1 to 20, of the effect buttons that are shown. With child "/TF" it
    /// instead returns the buttons whose selection mark is shown.
    /// </summary>
    private static int[] EffectButtons(string child = "") => Enumerable.Range(1, 20)
        .Where(i => Panel.Find("MeshEffect" + i + child).gameObject.activeSelf).ToArray();
    /// <summary>
    /// Formats each cost entry as name and amount, such as "Wood 5".
    /// </summary>
    private static string[] AltarCost() =>
        Altar.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.gameObject.name + " " + r.m_amount).ToArray();

    private static void Frame(params KeyCode[] keys)
    {
        // The keys count as pressed only during the one `Update` sent below, then are cleared so
        // later frames see no keys.
        Input.keysDown.UnionWith(keys);
        Chainloader.ManagerObject.SendMessage("Update");
        Input.keysDown.Clear();
    }

    /// <summary>As an admin at the altar: the item gets the model at that place in the list, and the effect.</summary>
    private void Change(ItemDrop.ItemData item, int model, int effect)
    {
        Player.m_debugMode = true;
        Open();
        Pick(item);
        ClickModel(model);
        // An effect of zero or less picks "NoMesh", so the item keeps its model change with no
        // effect.
        Click(effect > 0 ? "MeshEffect" + effect : "NoMesh");
        Click("Start");
    }

    /// <summary>The player wears a sword changed to bronze with effect 4 and a chest changed to bronze with effect 6.</summary>
    private VisEquipment WearChanged()
    {
        ItemDrop.ItemData sword = Held("SwordIron"), chest = Host.Give(player, "ArmorIronChest");
        // With the bronze chest given, index 1 picks the bronze model for both the sword and the
        // chest.
        Host.Give(player, "ArmorBronzeChest");
        Change(sword, 1, 4);
        Change(chest, 1, 6);
        Host.Equip(player, sword);
        Host.Equip(player, chest);
        return player.GetComponent<VisEquipment>();
    }

    /// <summary>
    /// Packs name and amount pairs in slot order, then compresses them. This is the same layout the
    /// server payload is read back in below.
    /// </summary>
    private static ZPackage Cost(params (string, int)[] slots)
    {
        ZPackage package = new();
        foreach (var (name, amount) in slots)
        {
            package.Write(name);
            package.Write(amount);
        }
        package.Compress();
        return package;
    }

    [Fact]
    public void StartPutsTheAltarOnceInTheHammerWithItsValidCost()
    {
        // A second world start must not add the altar to the hammer again.
        Host.World();
        Assert.Single(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
        Assert.Same(Altar, ZNetScene.instance.GetPrefab("TransmogAltar"));
        Assert.Equal("piece_artisanstation", Altar.GetComponent<Piece>().m_craftingStation.gameObject.name);
        Assert.Equal(new[] { "Wood 5", "Stone 3" }, AltarCost());
    }

    [Fact]
    public void AltarOpensThePanelThatEscapeOrCloseHides()
    {
        // The hover text comes from the altar piece itself.
        Assert.Contains("Use Transmogrification", Altar.GetComponent<Hoverable>().GetHoverText());
        Open();
        Assert.True(InventoryGui.instance.m_visible);
        Assert.True(Menu.IsVisible());
        Menu.instance.m_visible = true;
        // One frame with no keys leaves the panel open. The Escape frame below then closes both
        // the panel and the menu.
        Frame();
        Assert.NotNull(Panel);
        Frame(KeyCode.Escape);
        Assert.Null(Panel);
        Assert.False(Menu.IsVisible());

        Open();
        Click("MainButtonsTab/Close");
        Assert.Null(Panel);
    }

    [Fact]
    public void ClickedItemListsEachModelOfItsKindOnce()
    {
        Host.Give(player, "SwordIron");
        Open();
        Pick(Held("SwordIron"));
        // While the panel is open, picking an item starts no drag. Instead the item goes into the
        // panel's slot and its icon is shown.
        Assert.Null(InventoryGui.instance.m_dragGo);
        Assert.Same(Held("SwordIron").GetIcon(), Panel.Find("PlaceItem/Image").GetComponent<Image>().sprite);
        Assert.Equal(new[] { "$item_swordiron", "$item_swordbronze" }, ModelNames());

        // Wood has no models of its kind, so the list empties and the icon is hidden with zero
        // alpha.
        Pick(Held("Wood"));
        Assert.Empty(ModelNames());
        Assert.Equal(0, Panel.Find("PlaceItem/Image").GetComponent<Image>().color.a);

        Click("MainButtonsTab/Close");
        // Once the panel is closed, picking works as a normal inventory drag again.
        Pick(Held("SwordIron"));
        Assert.Same(Held("SwordIron"), InventoryGui.instance.m_dragItem);
        Assert.True(InventoryGui.instance.m_dragGo);
    }

    [Fact]
    public void OnlyAnAdminWithAWeaponOrArmourGetsTheEffects()
    {
        Player.m_debugMode = true;
        Open();
        Pick(Held("SwordIron"));
        // An admin holding a weapon sees all 20 effect buttons. Clicking one marks only that
        // button, and "NoMesh" clears the mark.
        Assert.Equal(20, EffectButtons().Length);
        Assert.Equal("Cyan Wrap", Panel.Find("MeshEffect3/Text").GetComponent<Text>().text);
        Assert.Equal("Lightning (2)", Panel.Find("MeshEffect20/Text").GetComponent<Text>().text);
        Click("MeshEffect3");
        Assert.Equal(new[] { 3 }, EffectButtons("/TF"));
        Click("NoMesh");
        Assert.Empty(EffectButtons("/TF"));

        // A hammer gets no effects, and neither does a sword for a non-admin.
        Pick(Held("Hammer"));
        Assert.Empty(EffectButtons());
        Player.m_debugMode = false;
        Pick(Held("SwordIron"));
        Assert.Empty(EffectButtons());
    }

    [Fact]
    public void StartKeepsTheChoiceOnTheItemAndTheOwnModelRemovesIt()
    {
        ItemDrop.ItemData sword = Held("SwordIron");
        Host.Equip(player, sword);
        Player.m_debugMode = true;
        Open();
        Pick(sword);
        // Start with no model chosen writes no data and leaves the sword equipped.
        Click("Start");
        Assert.Null(sword.Extended().GetComponent<Data>());
        Assert.True(sword.m_equiped);

        ClickModel(1);
        Click("MeshEffect5");
        Click("Start");
        // Index 1 stores the bronze prefab, variant 0 and effect 5. The sword is unequipped and
        // the right hand is left empty.
        Assert.Equal(("SwordBronze", 0, 5), Data.PrepareData(sword));
        Assert.False(sword.m_equiped);
        Assert.Null(player.m_rightItem);

        Click("NoMesh");
        Click("Start");
        Assert.Equal(("SwordBronze", 0, 0), Data.PrepareData(sword));

        // Choosing the item's own model at index 0 removes the data and leaves `m_customData`
        // empty.
        ClickModel(0);
        Click("Start");
        Assert.Null(sword.Extended().GetComponent<Data>());
        Assert.Empty(sword.m_customData);
    }

    [Fact]
    public void DataSavedOnAnItemComesBackAndReadsTwoOrThreeFields()
    {
        ItemDrop.ItemData sword = Held("SwordIron");
        Data data = sword.Extended().AddComponent<Data>();
        (data.ReplacedPrefab, data.Variant, data.MeshEffect) = ("SwordBronze", 2, 7);
        data.Save();
        // A fresh item built from a copy of the saved custom data reads back the same three
        // values.
        ItemDrop.ItemData loaded = new() { m_shared = sword.m_shared, m_dropPrefab = sword.m_dropPrefab, m_customData = new(sword.m_customData) };
        Assert.Equal(("SwordBronze", 2, 7), Data.PrepareData(loaded));

        // Two fields set the prefab and variant and reset the effect to 0. One field or four
        // fields leave the earlier values unchanged.
        data.Deserialize("KnifeFlint|1");
        Assert.Equal(("KnifeFlint", 1, 0), Data.PrepareData(sword));
        data.Deserialize("SwordIron");
        data.Deserialize("SwordIron|3|4|5");
        Assert.Equal(("KnifeFlint", 1, 0), Data.PrepareData(sword));
        // An item with no data reads as its own prefab with variant and effect 0.
        Assert.Equal(("SwordBronze", 0, 0), Data.PrepareData(Held("SwordBronze")));
    }

    [Fact]
    public void LocalPlayerShowsTheChosenLookAndWritesItsEffects()
    {
        VisEquipment look = WearChanged();
        Assert.Equal(("SwordBronze", "ArmorBronzeChest"), (look.m_rightItem, look.m_chestItem));
        // The chosen effects are written to the player's ZDO under one key per slot.
        Assert.Equal((4, 6), (player.m_nview.m_zdo.GetInt("TMGrightitem"), player.m_nview.m_zdo.GetInt("TMGchestitem")));

        GameObject otherObject = new("Other");
        Humanoid other = otherObject.AddComponent<Humanoid>();
        other.m_rightItem = player.m_rightItem;
        VisEquipment otherLook = otherObject.AddComponent<VisEquipment>();
        // Another humanoid holding the same item still shows the real iron sword.
        other.SetupVisEquipment(otherLook, false);
        Assert.Equal("SwordIron", otherLook.m_rightItem);

        VisEquipment ragdoll = new GameObject("Ragdoll").AddComponent<VisEquipment>();
        // A ragdoll drops the hand item but keeps the changed chest.
        player.SetupVisEquipment(ragdoll, true);
        Assert.Equal(("", "ArmorBronzeChest"), (ragdoll.m_rightItem, ragdoll.m_chestItem));
    }

    [Fact]
    public void FrameAddsTheChosenEffectsOnceUnderTheNewInstances()
    {
        VisEquipment look = WearChanged();
        look.UpdateEquipmentVisuals();
        Transform hand = look.m_rightItemInstance.transform, chest = Assert.Single(look.m_chestItemInstances).transform;
        // The effect is attached under the hand instance and aimed at that instance's mesh. The
        // chest's effect 6 is found there with its particles turned off.
        Assert.Same(hand.gameObject, hand.Find("TransmogME4(Clone)").GetComponent<PSMeshRendererUpdater>().MeshObject);
        Assert.True(hand.Find("TransmogME4(Clone)/Particles").gameObject.activeSelf);
        Assert.False(chest.Find("TransmogME6(Clone)/Particles").gameObject.activeSelf);

        // A preview of unchanged items must not add effects to the worn instances. Updating the
        // worn look again must not add a second copy, so each instance keeps one child.
        VisEquipment preview = new GameObject("Preview").AddComponent<VisEquipment>();
        (preview.m_rightItem, preview.m_chestItem) = ("SwordIron", "ArmorIronChest");
        preview.UpdateEquipmentVisuals();
        look.UpdateEquipmentVisuals();
        Assert.Equal((1, 1), (hand.childCount, chest.childCount));
    }

    [Fact]
    public void GridAndHotbarMarkTheSlotsOfChangedItems()
    {
        ItemDrop.ItemData sword = Held("SwordIron");
        Change(sword, 1, 0);
        GameObject gridObject = new("Grid");
        // The grid object stays inactive until its prefab and inventory are set, so Unity runs the
        // grid's `Awake` only after they exist.
        gridObject.SetActive(false);
        InventoryGrid grid = gridObject.AddComponent<InventoryGrid>();
        (grid.m_elementPrefab, grid.m_inventory) = (new GameObject("Element"), player.m_inventory);
        gridObject.SetActive(true);
        grid.UpdateGui();
        Assert.Equal(new[] { 1 }, Marked(grid.m_elements.Select(element => element.m_go)));
        sword.m_gridPos = new Vector2i(2, 1);
        grid.UpdateGui();
        // Slot indexes count row by row with 8 slots per row, so grid position (2, 1) is slot 1 ×
        // 8 + 2 = 10.
        Assert.Equal(new[] { 10 }, Marked(grid.m_elements.Select(element => element.m_go)));

        sword.m_gridPos = new Vector2i(5, 0);
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        HotkeyBar bar = new GameObject("HotKeyBar").AddComponent<HotkeyBar>();
        bar.m_elementPrefab = new GameObject("HotkeyElement");
        bar.UpdateIcons(null);
        bar.UpdateIcons(player);
        // The sword at position (5, 0) is marked on hotbar element 5.
        Assert.Equal(new[] { 5 }, Marked(bar.m_elements.Select(element => element.m_go)));
    }

    /// <summary>
    /// Returns the indexes of the slots whose KGtransmute mark is shown.
    /// </summary>
    private static int[] Marked(IEnumerable<GameObject> slots) => slots.Select((slot, i) => (slot, i))
        .Where(slot => slot.slot.transform.Find("KGtransmute").gameObject.activeSelf).Select(slot => slot.i).ToArray();

    [Fact]
    public void TooltipNamesTheTranslatedModelAndTheEffect()
    {
        ItemDrop.ItemData chest = Host.Give(player, "ArmorIronChest");
        Host.Give(player, "ArmorBronzeChest");
        // The bronze chest's name is translated before the tooltip is built, so the tooltip shows
        // the translated name.
        Localization.instance.AddWord("item_armorbronzechest", "Bronze plate");
        Change(chest, 1, 12);
        string tooltip = ItemDrop.ItemData.GetTooltip(chest, 1, false);
        Assert.Contains("Transmogrified into <color=cyan>Bronze plate</color>", tooltip);
        Assert.Contains("MeshEffect: Golden Age", tooltip);
        // An unchanged item gets no transmog line.
        Assert.DoesNotContain("Transmogrified", ItemDrop.ItemData.GetTooltip(Held("SwordIron"), 1, false));
    }

    [Fact]
    public void DedicatedServerSendsItsCostThatAClientTakes()
    {
        ZRoutedRpc client = ZRoutedRpc.instance;
        ZPackage sent = null;
        // The handler stores whatever package the server sends to the peer with uid 7.
        new ZRoutedRpc().Register<ZPackage>(CostCall, (sender, package) => sent = package);
        ZNetPeer peer = new() { m_uid = 7 };
        ZNet.instance.m_peers.Add(peer);
        ZNet.instance.m_isServer = true;
        ZNet.instance.RPC_PeerInfo(peer.m_rpc, new ZPackage());
        // A listen server sends nothing. Only a dedicated server sends its cost.
        Assert.Null(sent);
        ZNet.instance.m_isDedicated = true;
        ZNet.instance.RPC_PeerInfo(peer.m_rpc, new ZPackage());
        sent.Decompress();
        // The server sends all five configured slots as they are, including the ones the altar
        // skips.
        Assert.Equal(StartedPlugin.Configured, Enumerable.Range(0, 5).Select(_ => (sent.ReadString(), sent.ReadInt())));

        ZRoutedRpc.instance = client;
        client.InvokeRoutedRPC(peer.m_uid, CostCall, Cost(("Wood", 2), ("", 9), ("Stone", 7), ("", 0), ("", 0)));
        // Empty names are dropped from the received cost. The local config keeps its own value for
        // Item 3.
        Assert.Equal(new[] { "Wood 2", "Stone 7" }, AltarCost());
        Assert.Equal("Stone", Host.Plugin.Config.Bind("Altar", "Item 3", "", "").Value);

        // With a null graphics device, as on a headless server, a received cost leaves the altar
        // unchanged.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        Host.World();
        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, CostCall, Cost(StartedPlugin.Configured));
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        Assert.Equal(new[] { "Wood 2", "Stone 7" }, AltarCost());
        // Sends the configured cost back through the client, so the shared altar is given its
        // configured cost again before other tests run.
        client.InvokeRoutedRPC(peer.m_uid, CostCall, Cost(StartedPlugin.Configured));
    }
}
