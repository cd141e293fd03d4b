using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SalvageStation;
using UnityEngine;
using Xunit;

// The engine's state is global, as in a game, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SalvageStation.Tests
{
    /// <summary>
    /// Joins the plug-in to a new stand-in world the way the example does, and keeps the console
    /// lines it prints.
    /// </summary>
    internal static class Harness
    {
        public static StringWriter Console;

        public static string Log => Console.ToString();

        // A new world with Jotunn and the plug-in loaded; the game session starts afresh, so the
        // patches and the marker's smelter table from an earlier test are dropped.
        public static SalvageStationPlugin Load(Action beforePlugin = null)
        {
            new Harmony("tests").UnpatchAll(SalvageStationPlugin.PluginGUID);
            typeof(SalvageStationMarker).GetField("s_smelted", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Console = new StringWriter();
            System.Console.SetOut(Console);
            World.Create();
            beforePlugin?.Invoke();
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<Jotunn.Main>();
            return manager.AddComponent<SalvageStationPlugin>();
        }

        public static Player SpawnPlayer()
        {
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            return Player.m_localPlayer;
        }

        // Loaded, registered and known to a spawned player, as the example leaves it.
        public static Player Started()
        {
            Load();
            Engine.Step();
            Player player = SpawnPlayer();
            Engine.Step(100);
            return player;
        }

        public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        // A piece built in the world from its registered prefab.
        public static GameObject Place(string prefab, Vector3 at)
        {
            return UnityEngine.Object.Instantiate(Prefab(prefab), at, Quaternion.identity);
        }

        public static Transform Find(GameObject root, string name)
        {
            return Array.Find(root.GetComponentsInChildren<Transform>(true), t => t.name == name);
        }

        // The world box of the enabled renderers under a root.
        public static Bounds Measure(Component root)
        {
            Renderer[] renderers = Array.FindAll(root.GetComponentsInChildren<Renderer>(true), r => r.enabled);
            Bounds box = renderers[0].bounds;
            Array.ForEach(renderers, r => box.Encapsulate(r.bounds));
            return box;
        }

        // Puts an item of the game's into a station's container.
        public static void Fill(GameObject station, string item, int count, int quality = 1)
        {
            ItemDrop.ItemData data = ObjectDB.instance.m_items.Find(p => p.name == item).GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_stack = count;
            data.m_quality = quality;
            Assert.True(station.GetComponent<Container>().GetInventory().AddItem(data));
        }

        // The local player pulls the station's lever.
        public static bool Pull(GameObject station)
        {
            return station.GetComponent<Incinerator>().m_incinerateSwitch.Interact(Player.m_localPlayer, false, false);
        }

        // The container's stacks as "Name xCount", in order.
        public static string[] Contents(GameObject station)
        {
            return station.GetComponent<Container>().GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        public static int Count(string text) => Log.Split('\n').Count(l => l.Contains(text));

        public static PieceTable Hammer => Jotunn.Managers.PieceManager.Instance.GetPieceTable("Hammer");

        // Takes a prefab out of ZNetScene, or puts it back, as if the game had not loaded it yet.
        public static void SetInScene(GameObject prefab, bool present)
        {
            IDictionary named = (IDictionary)typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ZNetScene.instance);
            ZNetScene.instance.m_prefabs.Remove(prefab);
            named.Remove(prefab.name.GetStableHashCode());
            if (present)
            {
                ZNetScene.instance.m_prefabs.Add(prefab);
                named[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }
}
