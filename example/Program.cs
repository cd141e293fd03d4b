// The host's part, in place of the game and BepInEx: it makes the stand-in world, loads the
// plug-in as BepInEx does and plays what a player does.
using System;
using SalvageStation;
using UnityEngine;

// BepInEx puts every plug-in on one manager object; Jotunn comes first, as the plug-in depends on it.
World.Create();
GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent<Jotunn.Main>();
manager.AddComponent<SalvageStationPlugin>();

// The first frame lets Jotunn raise OnPiecesRegistered; then the local player spawns.
Engine.Step();
Player player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;

PieceTable hammer = Jotunn.Managers.PieceManager.Instance.GetPieceTable("Hammer");
GameObject station = null;
for (int frame = 0; frame < 500 && !(hammer.m_pieces.Contains(station) && player.IsRecipeKnown(SalvageStationPrefab.DisplayName)); frame++)
{
    Engine.Step();
    station = ZNetScene.instance.GetPrefab(SalvageStationPrefab.PrefabName);
}
Console.WriteLine("Hammer table: " + string.Join(", ", hammer.m_pieces.ConvertAll(p => p.name)));

// The player builds a station two metres ahead and puts in the items named on the command line,
// as Prefab:count or Prefab:count:quality.
GameObject placed = UnityEngine.Object.Instantiate(station, new Vector3(0f, 0f, 2f), Quaternion.identity);
Inventory inventory = placed.GetComponent<Container>().GetInventory();
foreach (string arg in args)
{
    string[] parts = arg.Split(':');
    GameObject prefab = ObjectDB.instance.m_items.Find(p => p.name == parts[0]);
    if (prefab == null)
    {
        Console.WriteLine("Unknown item '" + parts[0] + "', skipped.");
        continue;
    }
    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
    item.m_stack = parts.Length > 1 ? int.Parse(parts[1]) : 1;
    item.m_quality = parts.Length > 2 ? int.Parse(parts[2]) : 1;
    if (!inventory.AddItem(item))
    {
        Console.WriteLine("No room for " + item.m_shared.m_name + " x" + item.m_stack + ", skipped.");
        continue;
    }
    Console.WriteLine("Put in " + item.m_shared.m_name + " x" + item.m_stack + " (quality " + item.m_quality + ").");
}

// The player pulls the lever, and game time runs until the salvage is over.
placed.GetComponent<Incinerator>().m_incinerateSwitch.Interact(player, false, false);
Engine.Step(200);
Console.WriteLine("Station holds:");
inventory.GetAllItems().ForEach(i => Console.WriteLine("  " + i.m_shared.m_name + " x" + i.m_stack + (i.m_quality > 1 ? " (quality " + i.m_quality + ")" : "")));
foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
{
    Console.WriteLine("On the ground at " + drop.transform.position + ": " + drop.m_itemData.m_shared.m_name + " x" + drop.m_itemData.m_stack);
}
