// The host's part: the loader adds the plug-in to its manager object, and the game builds a small
// world around the local player. The tests reuse it.
using BepInEx.Bootstrap;
using UnityEngine;
using static ItemDrop.ItemData;

public static class Host
{
    public static PriteTix.PriteTix Plugin;

    /// <summary>The loader's part, done once: adding the plug-in runs its Awake.</summary>
    public static void Start() => Plugin ??= Chainloader.ManagerObject.AddComponent<PriteTix.PriteTix>();

    /// <summary>The game's part: the item database, made once, then a world with its local player.</summary>
    public static Player World()
    {
        if (!ObjectDB.instance)
        {
            new GameObject("ObjectDB").AddComponent<ObjectDB>();
            Item("Hammer", ItemType.Tool).m_buildPieces = new GameObject("HammerPieceTable").AddComponent<PieceTable>();
            Item("Stone", ItemType.Material);
            Item("Wood", ItemType.Material);
            Item("SwordIron", ItemType.OneHandedWeapon, AnimationState.OneHanded);
            Item("SwordBronze", ItemType.OneHandedWeapon, AnimationState.OneHanded);
            Item("KnifeFlint", ItemType.OneHandedWeapon, AnimationState.Knife);
        }
        new ZRoutedRpc();
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("Menu").AddComponent<Menu>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();

        GameObject playerObject = new("Player");
        Player player = Player.m_localPlayer = playerObject.AddComponent<Player>();
        player.m_nview = playerObject.AddComponent<ZNetView>();
        playerObject.AddComponent<VisEquipment>().m_nview = player.m_nview;
        foreach (string name in new[] { "Hammer", "SwordIron", "SwordBronze", "KnifeFlint", "Wood" }) Give(player, name);

        // The scene is filled before it wakes, as the game's scene is.
        GameObject scene = new("ZNetScene");
        scene.SetActive(false);
        GameObject station = new("piece_artisanstation");
        station.AddComponent<CraftingStation>();
        scene.AddComponent<ZNetScene>().m_prefabs.Add(station);
        scene.SetActive(true);
        return player;
    }

    public static SharedData Item(string name, ItemType type, AnimationState state = AnimationState.Unarmed)
    {
        GameObject prefab = new(name);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_shared = new SharedData { m_name = "$item_" + name.ToLower(), m_itemType = type, m_animationState = state };
        ObjectDB.instance.m_items.Add(prefab);
        return drop.m_itemData.m_shared;
    }

    /// <summary>Puts a new item of that prefab in the player's next free slot.</summary>
    public static ItemDrop.ItemData Give(Player player, string prefabName)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        int slot = player.m_inventory.GetAllItems().Count;
        ItemDrop.ItemData item = new()
        {
            m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared,
            m_dropPrefab = prefab,
            m_gridPos = new Vector2i(slot % player.m_inventory.GetWidth(), slot / player.m_inventory.GetWidth())
        };
        player.m_inventory.GetAllItems().Add(item);
        return item;
    }

    public static void Equip(Player player, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemType.Chest) player.m_chestItem = item;
        else player.m_rightItem = item;
        item.m_equiped = true;
        player.SetupVisEquipment(player.GetComponent<VisEquipment>(), false);
    }
}
