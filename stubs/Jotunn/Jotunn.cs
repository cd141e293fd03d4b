// Replacement for Jotunn, the modding library that the plug-in depends on and that is not served
// here: a small working version of the parts the plug-in calls. Main is loaded as a plug-in beside
// it and raises PieceManager.OnPiecesRegistered once the game's ObjectDB and ZNetScene are up.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private ObjectDB m_registeredFor;

        // Once for each ObjectDB that comes up, that is, each time a world loads.
        private void Update()
        {
            if (ObjectDB.instance != null && ZNetScene.instance != null && m_registeredFor != ObjectDB.instance)
            {
                m_registeredFor = ObjectDB.instance;
                Managers.PieceManager.Instance.InvokeOnPiecesRegistered();
            }
        }
    }

    public static class Logger
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("Jotunn");

        public static void LogInfo(object data) => s_log.LogInfo(data);
        public static void LogWarning(object data) => s_log.LogWarning(data);
        public static void LogError(object data) => s_log.LogError(data);
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool Enabled { get; set; } = true;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, Configs.PieceConfig pieceConfig)
        {
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        public static PrefabManager Instance { get; } = new PrefabManager();

        // A copy held inactive under a container, like a prefab, so its Awake does not run.
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (m_container == null)
            {
                m_container = new GameObject("PrefabContainer");
                m_container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, m_container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            m_prefabs[prefab.name] = prefab;
            ZNetScene.instance?.Register(prefab);
        }

        public GameObject GetPrefab(string name)
        {
            GameObject prefab;
            return m_prefabs.TryGetValue(name, out prefab) ? prefab : null;
        }
    }

    public class PieceManager
    {
        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();

        public static PieceManager Instance { get; } = new PieceManager();

        public static event Action OnPiecesRegistered;

        internal void InvokeOnPiecesRegistered()
        {
            OnPiecesRegistered?.Invoke();
        }

        // The build table of the game's item of that name, such as the Hammer's.
        public PieceTable GetPieceTable(string name)
        {
            if (ObjectDB.instance == null)
            {
                return null;
            }
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item.name == name)
                {
                    return item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
                }
            }
            return null;
        }

        // New categories follow the game's own; a name keeps its category.
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            Piece.PieceCategory category;
            if (!m_categories.TryGetValue(name, out category))
            {
                category = Piece.PieceCategory.Max + m_categories.Count;
                m_categories[name] = category;
            }
            return category;
        }

        // The plug-in puts its piece in the Hammer's table itself, so nothing here reads it back.
        public void AddPiece(CustomPiece customPiece)
        {
        }

        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category = null)
        {
            PieceTable table = GetPieceTable(pieceTable);
            if (table == null)
            {
                throw new ArgumentException("Piece table " + pieceTable + " does not exist.");
            }
            table.m_pieces.Add(prefab);
            if (!string.IsNullOrEmpty(category))
            {
                prefab.GetComponent<Piece>().m_category = AddPieceCategory(category);
            }
        }

        // Jotunn redraws the build menu's category tabs here; there is no menu in this replacement.
        private void RefreshCategories()
        {
        }
    }
}
