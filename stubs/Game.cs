// Stand-in for the game's own classes, plain and in memory: items and pieces, the player and the
// look of its equipment, the inventory views, the network scene, and routed calls that, with no
// network, go to the handler registered in this process. It holds only what PriteTix, its example
// and its tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) => (this.x, this.y) = (x, y);
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        int hash = 5381;
        // The game's hash runs two interleaved sums and mixes them at the end, while this is a
        // single running sum, so its values differ from any hash the game would store.
        foreach (char c in str) hash = unchecked(hash * 33) ^ c;
        return hash;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_variant;
        public Vector2i m_gridPos;
        public bool m_equiped;
        public Dictionary<string, string> m_customData = new();

        public Sprite GetIcon() => m_shared.m_icons[m_variant];

        /// <summary>
        /// The game's tooltip lists the item's stats and description; this stub returns only the
        /// localized name and ignores the quality and crafting arguments.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting) =>
            Localization.instance.Localize(item.m_shared.m_name);

        public enum ItemType { None, Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, TwoHandedWeapon, Shoulder, Tool }

        public enum AnimationState { Unarmed, OneHanded, Knife }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public Sprite[] m_icons = { new() };
            public PieceTable m_buildPieces;
        }
    }
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public CraftingStation m_craftingStation;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public int m_amountPerLevel;
        public bool m_recover;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class CraftingStation : MonoBehaviour { }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    public void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item.name.GetStableHashCode() == hash);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name.GetStableHashCode());
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new();
}

public class ZDO
{
    private readonly Dictionary<string, int> m_ints = new();

    public void Set(string name, int value) => m_ints[name] = value;

    public int GetInt(string name, int defaultValue = 0) => m_ints.GetValueOrDefault(name, defaultValue);
}

public class ZPackage
{
    public MemoryStream m_stream = new();
    public BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(string data) => m_writer.Write(data);

    public void Write(int data) => m_writer.Write(data);

    public string ReadString() => m_reader.ReadString();

    public int ReadInt() => m_reader.ReadInt32();

    public byte[] GetArray() => m_stream.ToArray();

    public void Clear()
    {
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }
}

public static class Utils
{
    public static byte[] Compress(byte[] inputArray)
    {
        using MemoryStream output = new();
        using (GZipStream gzip = new(output, CompressionLevel.Fastest)) gzip.Write(inputArray);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using GZipStream gzip = new(new MemoryStream(inputArray), CompressionMode.Decompress);
        using MemoryStream output = new();
        gzip.CopyTo(output);
        return output.ToArray();
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object>> m_functions = new();

    public ZRoutedRpc() => instance = this;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, parameter) => f(sender, (T)parameter);

    /// <summary>
    /// With no network, the package goes to the handler registered here under that name, as the
    /// receiving client would take it; the sender is this process, with no peer id of its own.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // The target peer id is ignored here, where the game routes the call to that peer or to
        // everyone, and a name with no registered handler is dropped without any error.
        if (m_functions.TryGetValue(methodName, out Action<long, object> function)) function(0, parameters[0]);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    public bool m_isDedicated;
    public List<ZNetPeer> m_peers = new();

    public void Awake() => instance = this;

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(peer => peer.m_rpc == rpc);

    /// <summary>
    /// The game reads the peer's data from the package here; this stub ignores both arguments and
    /// does nothing.
    /// </summary>
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg) { }
}

public class ZRpc { }

public class ZNetPeer
{
    public ZRpc m_rpc = new();
    public ZSocket m_socket = new();
    public long m_uid;
}

/// <summary>A peer's socket in this process, which stays connected.</summary>
public class ZSocket
{
    public bool IsConnected() => true;

    public string GetHostName() => "localhost";
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    public ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;
    public Inventory m_inventory = new();

    /// <summary>Shows each item's own prefab; a ragdoll shows no hand or back items.</summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(PrefabName(m_leftItem), m_leftItem?.m_variant ?? 0);
            visEq.SetRightItem(PrefabName(m_rightItem));
            visEq.SetLeftBackItem(PrefabName(m_hiddenLeftItem), m_hiddenLeftItem?.m_variant ?? 0);
            visEq.SetRightBackItem(PrefabName(m_hiddenRightItem));
        }
        visEq.SetChestItem(PrefabName(m_chestItem));
        visEq.SetLegItem(PrefabName(m_legItem));
        visEq.SetHelmetItem(PrefabName(m_helmetItem));
        visEq.SetShoulderItem(PrefabName(m_shoulderItem), m_shoulderItem?.m_variant ?? 0);
        visEq.SetUtilityItem(PrefabName(m_utilityItem));
    }

    private static string PrefabName(ItemDrop.ItemData item) => item != null ? item.m_dropPrefab.name : "";

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equiped = false;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    public string m_beardItem = "";
    public string m_hairItem = "";
    public bool m_dead;

    public bool IsDead() => m_dead;
}

public class VisEquipment : MonoBehaviour
{
    public ZNetView m_nview;
    public string m_rightItem = "", m_leftItem = "", m_leftBackItem = "", m_rightBackItem = "", m_chestItem = "", m_legItem = "";
    public string m_helmetItem = "", m_shoulderItem = "", m_utilityItem = "", m_beardItem = "", m_hairItem = "";
    public int m_leftBackItemVariant;
    public int m_currentRightItemHash, m_currentLeftItemHash, m_currentLeftBackItemHash, m_currentRightBackItemHash;
    public int m_currentLeftBackItemVariant, m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash, m_currentShoulderItemHash;
    public GameObject m_rightItemInstance, m_leftItemInstance, m_leftBackItemInstance, m_rightBackItemInstance, m_helmetItemInstance;
    public List<GameObject> m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances;

    public void SetRightItem(string name) => m_rightItem = name;
    /// <summary>
    /// The variant is ignored here, while the game keeps it for the left hand; SetShoulderItem
    /// likewise drops the shoulder's variant.
    /// </summary>
    public void SetLeftItem(string name, int variant) => m_leftItem = name;
    public void SetLeftBackItem(string name, int variant) => (m_leftBackItem, m_leftBackItemVariant) = (name, variant);
    public void SetRightBackItem(string name) => m_rightBackItem = name;
    public void SetChestItem(string name) => m_chestItem = name;
    public void SetLegItem(string name) => m_legItem = name;
    public void SetHelmetItem(string name) => m_helmetItem = name;
    public void SetShoulderItem(string name, int variant) => m_shoulderItem = name;
    public void SetUtilityItem(string name) => m_utilityItem = name;
    public void SetBeardItem(string name) => m_beardItem = name;
    public void SetHairItem(string name) => m_hairItem = name;

    /// <summary>The engine's frame: each slot is set up with the hash of the name its setter stored.</summary>
    public void UpdateEquipmentVisuals()
    {
        SetRightHandEquiped(Hash(m_rightItem));
        SetLeftHandEquiped(Hash(m_leftItem));
        SetBackEquiped(Hash(m_leftBackItem), Hash(m_rightBackItem), m_leftBackItemVariant);
        SetChestEquiped(Hash(m_chestItem));
        SetLegEquiped(Hash(m_legItem));
        SetHelmetEquiped(Hash(m_helmetItem));
        SetShoulderEquiped(Hash(m_shoulderItem));
    }

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    public void SetRightHandEquiped(int hash) => Swap(ref m_currentRightItemHash, hash, ref m_rightItemInstance);
    public void SetLeftHandEquiped(int hash) => Swap(ref m_currentLeftItemHash, hash, ref m_leftItemInstance);
    public void SetHelmetEquiped(int hash) => Swap(ref m_currentHelmetItemHash, hash, ref m_helmetItemInstance);
    public void SetChestEquiped(int hash) => Swap(ref m_currentChestItemHash, hash, ref m_chestItemInstances);
    public void SetLegEquiped(int hash) => Swap(ref m_currentLegItemHash, hash, ref m_legItemInstances);
    public void SetShoulderEquiped(int hash) => Swap(ref m_currentShoulderItemHash, hash, ref m_shoulderItemInstances);

    public void SetBackEquiped(int leftItem, int rightItem, int leftVariant)
    {
        m_currentLeftBackItemVariant = leftVariant;
        Swap(ref m_currentLeftBackItemHash, leftItem, ref m_leftBackItemInstance);
        Swap(ref m_currentRightBackItemHash, rightItem, ref m_rightBackItemInstance);
    }

    /// <summary>Where the hash changed, the old instance goes and the item's prefab is copied in its place, none for 0.</summary>
    private void Swap(ref int current, int hash, ref GameObject instance)
    {
        if (current == hash) return;
        current = hash;
        if (instance) Destroy(instance);
        instance = hash == 0 ? null : Instantiate(ObjectDB.instance.GetItemPrefab(hash), transform);
    }

    private void Swap(ref int current, int hash, ref List<GameObject> instances)
    {
        if (current == hash) return;
        instances?.ForEach(Destroy);
        GameObject instance = null;
        Swap(ref current, hash, ref instance);
        instances = instance ? new List<GameObject> { instance } : null;
    }
}

public class Inventory
{
    public int m_width = 8;
    public int m_height = 4;
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public int GetWidth() => m_width;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void GetAllItems(ItemDrop.ItemData.ItemType type, List<ItemDrop.ItemData> items) =>
        items.AddRange(m_inventory.Where(item => item.m_shared.m_itemType == type));
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public bool m_visible;

    public void Awake() => instance = this;

    /// <summary>
    /// The game opens its inventory screen, with the container if one is given; this stub ignores
    /// the container and only sets m_visible.
    /// </summary>
    public void Show(object container) => m_visible = true;

    /// <summary>Starts dragging the item, or with null ends the drag.</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) Destroy(m_dragGo);
        // The game builds its drag element from a prefab and keeps the inventory and amount; this
        // stub makes an empty object and ignores both arguments.
        m_dragGo = item == null ? null : new GameObject("DragItem");
        m_dragItem = item;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public Inventory m_inventory;
    public List<Element> m_elements = new();

    public void Awake() { }

    /// <summary>The first call makes one element a slot, row by row; every call marks the used ones.</summary>
    public void UpdateGui()
    {
        int width = m_inventory.GetWidth();
        if (m_elements.Count == 0)
            for (int i = 0; i < width * m_inventory.m_height; i++)
                m_elements.Add(new Element { m_go = Instantiate(m_elementPrefab, transform) });
        for (int i = 0; i < m_elements.Count; i++)
            m_elements[i].m_used = m_inventory.GetAllItems().Exists(item => item.m_gridPos.y * width + item.m_gridPos.x == i);
    }

    public Element GetElement(int x, int y, int width) => m_elements[y * width + x];

    public class Element
    {
        public GameObject m_go;
        public bool m_used;
    }
}

public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public List<ElementData> m_elements = new();
    public List<ItemDrop.ItemData> m_items = new();

    /// <summary>With no living player the bar is emptied; else it shows the player's first-row items.</summary>
    public void UpdateIcons(Player player)
    {
        if (!player || player.IsDead())
        {
            m_elements.ForEach(element => Destroy(element.m_go));
            m_elements.Clear();
            m_items.Clear();
            return;
        }

        m_items = player.m_inventory.GetAllItems().FindAll(item => item.m_gridPos.y == 0);
        if (m_elements.Count == 0)
            for (int x = 0; x < player.m_inventory.GetWidth(); x++)
                m_elements.Add(new ElementData { m_go = Instantiate(m_elementPrefab, transform) });
        for (int x = 0; x < m_elements.Count; x++)
            m_elements[x].m_used = m_items.Exists(item => item.m_gridPos.x == x);
    }

    public class ElementData
    {
        public GameObject m_go;
        public bool m_used;
    }
}

public class FejdStartup : MonoBehaviour
{
    /// <summary>
    /// The game's start screen does its setup in Awake; here it does nothing.
    /// </summary>
    public void Awake() { }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;

    public void OnClose() => m_visible = false;
}

public class Localization
{
    public static Localization instance = new();
    private readonly Dictionary<string, string> m_words = new();

    public void AddWord(string key, string word) => m_words[key] = word;

    /// <summary>Each $token becomes the word added under it; an unknown token is left as it is.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => m_words.GetValueOrDefault(match.Groups[1].Value, match.Value));
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
