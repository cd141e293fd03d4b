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
GameObject station = ZNetScene.instance.GetPrefab(SalvageStationPrefab.PrefabName);
for (int frame = 0; frame < 500 && !(hammer.m_pieces.Contains(station) && player.IsRecipeKnown(SalvageStationPrefab.DisplayName)); frame++)
{
    Engine.Step();
}
Console.WriteLine("Hammer table: " + string.Join(", ", hammer.m_pieces.ConvertAll(p => p.name)));
