/*
 * Registers the salvage station as a Hammer piece and keeps it available per world and per
 * character. On load it applies every Harmony patch in the assembly and listens for Jotunn's piece
 * registration, while Update retries TryRegister once a second until it succeeds. Registration
 * clones the incinerator prefab, dresses it through SalvageStationPrefab, adds it to ZNetScene,
 * places it in a custom Hammer category and finalizes it with the incinerator's icon and valid
 * costs. Afterwards Update catches up stations already placed, once per loaded world. It also
 * retries teaching the piece to the local player every 1.5 s until the piece is known.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SalvageStation
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class SalvageStationPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.elvotia.salvagestation";
        public const string PluginName = "Salvage Station";
        public const string PluginVersion = "0.2.9";

        /// <summary>
        /// Set in Awake; LogInfo writes nothing until then.
        /// </summary>
        public static SalvageStationPlugin Instance;

        /// <summary>
        /// True once the clone exists and is registered, so later attempts reuse it.
        /// </summary>
        private bool _prefabReady;
        /// <summary>
        /// Keeps the CustomPiece from being added twice when a later step throws and the attempt
        /// repeats.
        /// </summary>
        private bool _pieceAdded;
        /// <summary>
        /// Set only when the whole registration succeeded; it ends the registration retries.
        /// </summary>
        private bool _inHammer;
        /// <summary>
        /// True once the current character knows the piece.
        /// </summary>
        private bool _known;

        // Set once the stations already placed in the loaded world have been caught up.
        private bool _liveSwept;
        /// <summary>
        /// Seconds until the next attempt. The same counter serves first registration and then
        /// unlocking.
        /// </summary>
        private float _retry;
        private Sprite _icon;
        private Piece.Requirement[] _cost = new Piece.Requirement[0];

        // ZNetScene keeps its named prefabs in a private dictionary, and GetPrefab reads it.
        private static readonly FieldInfo s_namedPrefabs =
            typeof(ZNetScene).GetField("m_namedPrefabs",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private static MethodInfo s_addKnownPiece;
        private static MethodInfo s_updateAvailablePieces;
        private static MethodInfo s_refreshCategories;

        internal static void LogInfo(string message)
        {
            if (Instance != null)
            {
                Instance.Logger.LogInfo(message);
            }
        }

        private void Awake()
        {
            Instance = this;
            Logger.LogInfo("Salvage Station loading.");

            // Applies every Harmony patch class in this assembly, including the incinerator
            // patches.
            new Harmony(PluginGUID).PatchAll(typeof(SalvageStationPlugin).Assembly);

            PieceManager.OnPiecesRegistered += OnPiecesRegistered;
        }

        private void OnDestroy()
        {
            // Unsubscribes so the static event does not keep calling into a destroyed plugin.
            PieceManager.OnPiecesRegistered -= OnPiecesRegistered;
        }

        private void OnPiecesRegistered()
        {
            TryRegister();
        }

        private void Update()
        {
            if (!_inHammer)
            {
                // Until registration succeeds, TryRegister runs at most about once a second.
                _retry -= Time.deltaTime;
                if (_retry <= 0f)
                {
                    _retry = 1f;
                    TryRegister();
                }
                return;
            }

            // Leaving the world clears both flags, so the next world loaded is caught up and the
            // next character is taught the piece.
            if (Player.m_localPlayer == null)
            {
                _liveSwept = false;
                _known = false;
            }

            // Once a world is loaded, catch up the stations that are already placed in it.
            if (!_liveSwept && Player.m_localPlayer != null)
            {
                _liveSwept = true;
                SalvageStationPrefab.CatchUpLiveStations(Path.GetDirectoryName(Info.Location), Logger);
            }

            if (_known || Player.m_localPlayer == null)
            {
                return;
            }
            _retry -= Time.deltaTime;
            if (_retry <= 0f)
            {
                _retry = 1.5f;
                _known = UnlockForLocalPlayer();
            }
        }

        private void TryRegister()
        {
            // Waits until ZNetScene has loaded its prefabs, since there is nothing to clone from
            // before then.
            if (_inHammer || ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null || ZNetScene.instance.m_prefabs.Count == 0)
            {
                return;
            }

            if (PieceManager.Instance == null)
            {
                return;
            }

            PieceTable table;
            // A throw from GetPieceTable is logged, and the attempt is retried on a later call.
            try
            {
                table = PieceManager.Instance.GetPieceTable("Hammer");
            }
            catch (Exception ex)
            {
                Logger.LogInfo("Salvage Station: Hammer table not ready (" + ex.Message + ").");
                return;
            }
            if (table == null)
            {
                return;
            }

            // The clone is made only once; later retries skip ahead to the menu steps.
            if (!_prefabReady)
            {
                GameObject incinerator = SalvageStationPrefab.FindIncinerator();
                if (incinerator == null)
                {
                    Logger.LogWarning("Salvage Station: piece_incinerator was not in ZNetScene. Retrying.");
                    return;
                }

                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(SalvageStationPrefab.PrefabName, incinerator);
                if (clone == null)
                {
                    Logger.LogWarning("Salvage Station: failed to clone piece_incinerator. Retrying.");
                    return;
                }

                _icon = SalvageStationPrefab.CopyIcon(incinerator);
                _cost = SalvageStationPrefab.CopyValidRequirements(incinerator);

                string pluginDir = Path.GetDirectoryName(Info.Location);
                SalvageStationPrefab.AttachPresentation(clone, pluginDir, Logger);

                PrefabManager.Instance.AddPrefab(clone);
                // The clone is activated and then put straight into ZNetScene's list and name map,
                // so it can be looked up by name right away.
                clone.SetActive(true);
                ForceRegisterInZNetScene(clone);
                _prefabReady = true;
                Logger.LogInfo("Salvage Station: cloned 'piece_salvagestation' from '" + incinerator.name + "'.");
            }

            // Looked up through Jotunn first, then through ZNetScene.
            GameObject piece = PrefabManager.Instance.GetPrefab(SalvageStationPrefab.PrefabName);
            if (piece == null)
            {
                piece = ZNetScene.instance.GetPrefab(SalvageStationPrefab.PrefabName);
            }
            if (piece == null)
            {
                return;
            }

            try
            {
                Piece.PieceCategory category = PieceManager.Instance.AddPieceCategory("ELVOTIA");

                if (!_pieceAdded)
                {
                    PieceConfig config = new PieceConfig
                    {
                        Name = PluginName,
                        Description = SalvageStationPrefab.Description,
                        PieceTable = "Hammer",
                        Category = "ELVOTIA",
                        Enabled = true
                    };
                    PieceManager.Instance.AddPiece(new CustomPiece(piece, false, config));
                    _pieceAdded = true;
                }

                // Added to the table directly only when neither this object nor one with the same
                // name is already listed.
                if (!TableContains(table, piece))
                {
                    PieceManager.Instance.RegisterPieceInPieceTable(piece, "Hammer", "ELVOTIA");
                }

                SalvageStationPrefab.FinalizePiece(piece, category, _icon, _cost);
                RefreshCategories();
                // Set only after every step has run, so any exception leaves the retry loop going.
                _inHammer = true;
                Logger.LogInfo("Salvage Station: added to the Hammer menu under ELVOTIA.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Salvage Station: still waiting to join the Hammer menu: " + ex.Message);
            }
        }

        private static bool TableContains(PieceTable table, GameObject prefab)
        {
            if (table == null || table.m_pieces == null || prefab == null)
            {
                return false;
            }
            for (int i = 0; i < table.m_pieces.Count; i++)
            {
                GameObject entry = table.m_pieces[i];
                // A match by reference or by name both count, so an entry with the same name is
                // treated as present.
                if (entry == prefab || (entry != null && entry.name == prefab.name))
                {
                    return true;
                }
            }
            return false;
        }

        // The Hammer menu filters by what the player has learned, so teach it to the
        // local player.
        private bool UnlockForLocalPlayer()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(SalvageStationPrefab.PrefabName);
            if (prefab == null)
            {
                prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(SalvageStationPrefab.PrefabName) : null;
            }
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || Player.m_localPlayer == null)
            {
                return false;
            }

            // AddKnownPiece and UpdateAvailablePiecesList are found by reflection once and invoked
            // only if found. A missing method is skipped silently.
            if (!Player.m_localPlayer.IsRecipeKnown(piece.m_name))
            {
                if (s_addKnownPiece == null)
                {
                    s_addKnownPiece = typeof(Player).GetMethod("AddKnownPiece",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                if (s_updateAvailablePieces == null)
                {
                    s_updateAvailablePieces = typeof(Player).GetMethod("UpdateAvailablePiecesList",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                try
                {
                    s_addKnownPiece?.Invoke(Player.m_localPlayer, new object[] { piece });
                    s_updateAvailablePieces?.Invoke(Player.m_localPlayer, null);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Salvage Station: could not unlock the piece: " + ex.Message);
                    return false;
                }
            }

            // Success is judged by checking again, so a skipped or ineffective call returns false
            // and Update tries later.
            if (!Player.m_localPlayer.IsRecipeKnown(piece.m_name))
            {
                return false;
            }

            RefreshCategories();

            Logger.LogInfo("Salvage Station: unlocked in the Hammer menu.");
            return true;
        }

        private static void RefreshCategories()
        {
            try
            {
                if (s_refreshCategories == null)
                {
                    // A non-public instance method, cached after lookup. Any failure is logged
                    // rather than thrown, so callers carry on.
                    s_refreshCategories = typeof(PieceManager).GetMethod("RefreshCategories",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                }
                s_refreshCategories?.Invoke(PieceManager.Instance, null);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Salvage Station: could not refresh piece categories: " + ex.Message);
            }
        }

        private static void ForceRegisterInZNetScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (prefab == null || scene == null || scene.m_prefabs == null)
            {
                return;
            }
            // Added to the list only when absent, so repeated calls do not create duplicates.
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
            if (s_namedPrefabs == null)
            {
                return;
            }
            try
            {
                IDictionary named = (IDictionary)s_namedPrefabs.GetValue(scene);
                if (named != null)
                {
                    // Keyed by the stable hash of the prefab's name. Assigning through the indexer
                    // replaces any existing entry instead of throwing.
                    named[prefab.name.GetStableHashCode()] = prefab;
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Salvage Station: could not register '" + prefab.name + "' in ZNetScene: " + ex.Message);
            }
        }
    }
}
