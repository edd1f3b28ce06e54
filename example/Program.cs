// Plays the game's part once: a player opens the altar, gives the iron sword the bronze sword's
// look, equips it and runs a frame.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

Host.Start();
Player player = Host.World();
Localization.instance.AddWord("item_swordiron", "Iron sword");
Localization.instance.AddWord("item_swordbronze", "Bronze sword");

// Single throws unless exactly one build piece on the hammer is named TransmogAltar, so this line
// fails if the plug-in registered no altar piece or more than one.
GameObject altar = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces
    .m_pieces.Single(piece => piece.name == "TransmogAltar");
Piece altarPiece = altar.GetComponent<Piece>();
Console.WriteLine("Altar cost: " + string.Join(", ", altarPiece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.gameObject.name))
    + "; station: " + altarPiece.m_craftingStation.gameObject.name);

altar.GetComponent<Interactable>().Interact(player, false, false);
ItemDrop.ItemData sword = player.m_inventory.GetAllItems().First(item => item.m_dropPrefab.name == "SwordIron");
InventoryGui.instance.SetupDragItem(sword, player.m_inventory, 1);
// The panel is found by the clone's name, which Instantiate gives with "(Clone)" added; the stub's
// Find matches only objects whose own active flag is set.
Transform panel = GameObject.Find("TRANSMUTEUI(Clone)").transform.Find("Canvas/BACKGROUND");
Transform models = panel.Find("ScrollView/Scroll View/Viewport/Content");
for (int i = 0; i < models.childCount; i++)
    Console.WriteLine("Model offered: " + models.GetChild(i).Find("Text").GetComponent<Text>().text);

// Child index 1 is the second model in the list printed just above, so the order of that list
// decides which look is picked.
models.GetChild(1).GetComponent<Button>().onClick.Invoke();
panel.Find("Start").GetComponent<Button>().onClick.Invoke();
Host.Equip(player, sword);
// Equip only stores prefab names through SetupVisEquipment, and this call turns them into
// instances, so m_rightItemInstance holds the new look only after it.
player.GetComponent<VisEquipment>().UpdateEquipmentVisuals();
Console.WriteLine("Tooltip: " + ItemDrop.ItemData.GetTooltip(sword, 1, false).Trim().Replace("\n", " | "));
Console.WriteLine("Right hand shows: " + player.GetComponent<VisEquipment>().m_rightItemInstance.name);
