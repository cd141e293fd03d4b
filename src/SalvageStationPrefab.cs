/*
 * Builds a salvage station piece from the game's incinerator prefab. FindIncinerator finds the
 * source, CopyValidRequirements and CopyIcon copy its cost and icon, and FinalizePiece writes the
 * new name, description, category and cost onto the built piece. AttachPresentation enlarges the
 * container, tags the object with SalvageStationMarker, hides the incinerator's meshes and hands
 * off to TryAttachModel. TryAttachModel loads sal.glb, sizes and seats it, then adds the smoke, a
 * cog pivot and a lever pivot that carries the switch. CatchUpLiveStations runs AttachPresentation
 * on incinerators already in the scene and skips any that already have a child named SalvageModel,
 * the name TryAttachModel gives the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace SalvageStation
{
    /// <summary>
    /// Builds the salvage station from the game's own incinerator and changes only its
    /// presentation and its requirements.
    /// </summary>
    public static class SalvageStationPrefab
    {
        public const string PrefabName = "piece_salvagestation";
        public const string DisplayName = "Salvage Station";
        public const string Description = "Pull the lever to recover the materials that went into the items inside.";

        /// <summary>
        /// Finds the game's incinerator by name.
        /// </summary>
        public static GameObject FindIncinerator()
        {
            // Without a scene instance there is no prefab table to look in, so the search returns
            // null.
            if (ZNetScene.instance == null)
            {
                return null;
            }
            GameObject direct = ZNetScene.instance.GetPrefab("piece_incinerator");
            if (direct != null)
            {
                return direct;
            }
            // The fallback scan below needs the raw prefab list, so a missing list ends the search
            // with null.
            if (ZNetScene.instance.m_prefabs == null)
            {
                return null;
            }
            foreach (GameObject root in ZNetScene.instance.m_prefabs)
            {
                if (root == null || string.IsNullOrEmpty(root.name))
                {
                    continue;
                }
                // This matches the first prefab in list order whose name contains "incinerator" in
                // any case, so a name such as "Piece_Incinerator_B" also qualifies if it comes
                // first.
                if (root.name.IndexOf("incinerator", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return root;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies only the requirements that point at a real item. An empty m_resItem
        /// is a build that cannot be placed at all.
        /// </summary>
        public static Piece.Requirement[] CopyValidRequirements(GameObject source)
        {
            // A missing source or a source without a Piece yields an empty array, never null, so
            // FinalizePiece always gets a usable cost.
            Piece piece = source != null ? source.GetComponent<Piece>() : null;
            if (piece == null || piece.m_resources == null)
            {
                return new Piece.Requirement[0];
            }
            List<Piece.Requirement> keep = new List<Piece.Requirement>();
            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                Piece.Requirement r = piece.m_resources[i];
                // Null entries and entries with no item are dropped rather than copied.
                if (r == null || r.m_resItem == null)
                {
                    continue;
                }
                // Items whose item data or shared data is absent are dropped as well, so every
                // kept entry has shared item data.
                if (r.m_resItem.m_itemData == null || r.m_resItem.m_itemData.m_shared == null)
                {
                    continue;
                }
                // Each kept entry is a new Requirement with copied fields, so changing the
                // returned entries leaves the source piece's entries alone; the item reference
                // itself is shared.
                keep.Add(new Piece.Requirement
                {
                    m_resItem = r.m_resItem,
                    m_amount = r.m_amount,
                    m_amountPerLevel = r.m_amountPerLevel,
                    m_recover = r.m_recover
                });
            }
            return keep.ToArray();
        }

        /// <summary>
        /// Returns null when there is no source or it has no Piece; FinalizePiece then keeps the
        /// prefab's own icon.
        /// </summary>
        public static Sprite CopyIcon(GameObject source)
        {
            Piece piece = source != null ? source.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        /// <summary>
        /// Applies our identity to a freshly built piece.
        /// </summary>
        public static void FinalizePiece(GameObject prefab, Piece.PieceCategory category, Sprite icon, Piece.Requirement[] cost)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // A prefab without a Piece is left untouched.
            if (piece == null)
            {
                return;
            }
            piece.m_name = DisplayName;
            piece.m_description = Description;
            piece.m_enabled = true;
            piece.m_category = category;
            // Clearing m_craftingStation removes any crafting-station requirement inherited from
            // the source piece.
            piece.m_craftingStation = null;
            // A null icon leaves whatever icon the prefab already carries.
            if (icon != null)
            {
                piece.m_icon = icon;
            }
            // A null cost becomes an empty array, so m_resources is never null after this call.
            piece.m_resources = cost ?? new Piece.Requirement[0];
        }

        /// <summary>
        /// Adds the style to a station that was already placed and does not carry the
        /// model yet.
        /// </summary>
        public static void CatchUpLiveStations(string pluginDirectory, ManualLogSource log)
        {
            // Unity returns only loaded, active objects here, so stations that are disabled at
            // this moment are not caught up.
            Incinerator[] all = UnityEngine.Object.FindObjectsOfType<Incinerator>();
            if (all == null)
            {
                return;
            }
            foreach (Incinerator placed in all)
            {
                // Placed copies are named after their prefab, so "piece_salvagestation(Clone)"
                // passes this case-insensitive "salvage" test while ordinary incinerators are
                // skipped.
                if (placed == null || placed.name.IndexOf("salvage", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                GameObject g = placed.gameObject;
                // The marker is added even when the model is already present, so every matching
                // station ends up tagged exactly once.
                if (g.GetComponent<SalvageStationMarker>() == null)
                {
                    g.AddComponent<SalvageStationMarker>();
                }
                // Inactive children are searched too, so a hidden model still counts as present.
                Transform[] kids = g.GetComponentsInChildren<Transform>(true);
                bool already = false;
                for (int i = 0; i < kids.Length; i++)
                {
                    if (kids[i].name == "SalvageModel")
                    {
                        already = true;
                        break;
                    }
                }
                if (already)
                {
                    continue;
                }
                AttachPresentation(g, pluginDirectory, log);
                log.LogInfo("Salvage Station: updated an already placed station.");
            }
        }

        /// <summary>
        /// Works on the registered prefab and on placed copies alike; CatchUpLiveStations calls it
        /// for the latter.
        /// </summary>
        public static void AttachPresentation(GameObject prefab, string pluginDirectory, ManualLogSource log)
        {
            if (prefab == null)
            {
                return;
            }
            Incinerator ins = prefab.GetComponent<Incinerator>();
            // The container is made 8 by 4.
            if (ins != null && ins.m_container != null)
            {
                // 8 by 4 gives 32 slots.
                ins.m_container.m_width = 8;
                ins.m_container.m_height = 4;
                ins.m_container.m_name = DisplayName;
            }
            // The check keeps a second call from stacking markers.
            if (prefab.GetComponent<SalvageStationMarker>() == null)
            {
                prefab.AddComponent<SalvageStationMarker>();
            }
            // Take the building's own material instead of writing a shader.
            Material lit = FindLitMaterial(prefab);
            // The building's own renderers are hidden; the model replaces them.
            MeshRenderer[] buildingMeshes = prefab.GetComponentsInChildren<MeshRenderer>(true);
            // This runs before TryAttachModel so only the incinerator's renderers are hidden; the
            // model's renderers are added later and stay enabled. Skinned meshes are not touched.
            for (int i = 0; i < buildingMeshes.Length; i++)
            {
                buildingMeshes[i].enabled = false;
            }
            TryAttachModel(prefab, pluginDirectory, lit, ins, log);
        }

        /// <summary>
        /// Loads the model, puts it on the station, and adds its smoke, cog and lever.
        /// </summary>
        private static void TryAttachModel(GameObject prefab, string pluginDirectory, Material lit, Incinerator ins, ManualLogSource log)
        {
            // A null directory becomes an empty string, so Path.Combine gives the bare file name.
            string modelPath = Path.Combine(pluginDirectory ?? "", "sal.glb");
            if (!File.Exists(modelPath))
            {
                modelPath = @"C:\Users\modder\Documents\MyMods\SalvageStation\sal.glb";
            }
            // Without the file the station keeps its hidden meshes and gets no model, smoke, cog
            // or lever.
            if (!File.Exists(modelPath))
            {
                log.LogWarning("Salvage Station: sal.glb was not next to the plugin. The lever model is missing.");
                return;
            }
            if (lit != null)
            {
                log.LogInfo("Salvage Station: model shader '" + lit.shader.name + "'.");
            }
            // The material found from the building is passed to the loader.
            GameObject model = SalvageGlb.Load(modelPath, lit);
            if (model == null)
            {
                log.LogWarning("Salvage Station: sal.glb did not load.");
                return;
            }
            // CatchUpLiveStations looks for this exact name to decide that a station is already
            // done.
            model.name = "SalvageModel";
            // False keeps the model's local transform, so it starts out relative to the piece
            // rather than at its old world position.
            model.transform.SetParent(prefab.transform, false);
            // The model takes the piece's layer.
            Transform[] layered = model.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < layered.Length; i++)
            {
                // Every child, inactive ones included, gets the piece's layer.
                layered[i].gameObject.layer = prefab.layer;
            }
            // Placement runs first because the smoke position and the cog and lever pivots are all
            // taken from the model's world bounds after scaling and moving.
            PlaceModel(model, log);
            AttachSmoke(prefab, model, log);
            BuildCog(model.transform, log);
            Transform lever = BuildLever(model.transform, log);
            // The switch moves only when a lever was built and the incinerator has a switch;
            // otherwise it stays where the prefab had it.
            if (lever != null && ins != null && ins.m_incinerateSwitch != null)
            {
                PlaceSwitchOnLever(ins.m_incinerateSwitch, lever);
            }
        }

        /// <summary>
        /// The model is scaled to a height of 1.6, its feet go to the piece's origin and
        /// its centre goes over it. It is measured again after scaling.
        /// </summary>
        private static void PlaceModel(GameObject model, ManualLogSource log)
        {
            Bounds raw = MeasureRenderers(model);
            // Models under 0.05 tall are not scaled, so a near-flat measure cannot produce a huge
            // scale factor. Example: a raw height of 0.8 gives a uniform scale of 2 and a height
            // of 1.6.
            if (raw.size.y > 0.05f)
            {
                model.transform.localScale = Vector3.one * (1.6f / raw.size.y);
                // Renderer bounds are in world space, so they must be taken again after the scale
                // changes.
                raw = MeasureRenderers(model);
            }
            // MeasureRenderers returns a zero-size box when nothing qualifies; that case, and a
            // model with no parent, leave the position as it is.
            if (raw.size.sqrMagnitude < 0.0001f || model.transform.parent == null)
            {
                return;
            }
            Vector3 parentPos = model.transform.parent.position;
            Vector3 want = new Vector3(raw.center.x, raw.min.y, raw.center.z);
            // Example: parent at (10, 0, 5) and bounds centre x 10.3, bottom y -0.2, centre z 5.1
            // give an offset of (-0.3, 0.2, -0.1), which brings that point onto the parent.
            model.transform.position += parentPos - want;
            log.LogInfo("Salvage Station: model placed at " + raw.size.x.ToString("0.00") + " x " + raw.size.y.ToString("0.00") + " x " + raw.size.z.ToString("0.00") + " m.");
        }

        private static Material FindLitMaterial(GameObject prefab)
        {
            // The piece's own renderers are tried first, then each donor prefab in order; the
            // first usable material wins.
            Material mat = FirstLit(prefab);
            if (mat != null)
            {
                return mat;
            }
            if (ZNetScene.instance == null)
            {
                return null;
            }
            string[] donors = new string[] { "piece_workbench", "piece_stonecutter", "piece_chest_wood" };
            for (int i = 0; i < donors.Length; i++)
            {
                mat = FirstLit(ZNetScene.instance.GetPrefab(donors[i]));
                if (mat != null)
                {
                    return mat;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first material whose shader name avoids the skip words below, or else the
        /// first one that is merely not an error or hidden shader, or null.
        /// </summary>
        private static Material FirstLit(GameObject root)
        {
            if (root == null)
            {
                return null;
            }
            Renderer[] all = root.GetComponentsInChildren<Renderer>(true);
            Material fallback = null;
            for (int i = 0; i < all.Length; i++)
            {
                // sharedMaterial is read, so a renderer's enabled state does not matter and no
                // material copy is made.
                Material mat = all[i] != null ? all[i].sharedMaterial : null;
                if (mat == null || mat.shader == null)
                {
                    continue;
                }
                string name = mat.shader.name;
                // Shaders named with "Error" or "Hidden/" are never returned, not even as the
                // fallback.
                if (name.IndexOf("Error", StringComparison.Ordinal) >= 0 || name.IndexOf("Hidden/", StringComparison.Ordinal) >= 0)
                {
                    continue;
                }
                // The first remaining material is kept in case every renderer turns out to be a
                // particle, effect, transparent or sprite shader.
                if (fallback == null)
                {
                    fallback = mat;
                }
                // A particle system's puff is not the material to copy.
                if (name.IndexOf("Particle", StringComparison.Ordinal) >= 0
                    || name.IndexOf("Effect", StringComparison.Ordinal) >= 0
                    || name.IndexOf("Transparent", StringComparison.Ordinal) >= 0
                    || name.IndexOf("Sprite", StringComparison.Ordinal) >= 0)
                {
                    continue;
                }
                return mat;
            }
            return fallback;
        }

        /// <summary>
        /// The gear (tripo_part_19) is put under a pivot at its own centre, so it can turn
        /// about its axle.
        /// </summary>
        private static void BuildCog(Transform model, ManualLogSource log)
        {
            // Any warning here leaves the gear unpivoted but does not stop the smoke or the lever.
            Transform part = FindNamed(model, "tripo_part_19");
            if (part == null)
            {
                log.LogWarning("Salvage Station: cog tripo_part_19 was not in the model.");
                return;
            }
            Renderer[] parts = part.GetComponentsInChildren<Renderer>(true);
            Bounds b = default(Bounds);
            bool any = false;
            for (int i = 0; i < parts.Length; i++)
            {
                // Renderers with near-zero bounds are skipped so they cannot pull the centre off
                // the gear.
                if (parts[i] == null || parts[i].bounds.size.sqrMagnitude < 0.000001f)
                {
                    continue;
                }
                if (!any)
                {
                    b = parts[i].bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(parts[i].bounds);
                }
            }
            if (!any)
            {
                log.LogWarning("Salvage Station: cog has no mesh bounds.");
                return;
            }
            GameObject pivot = new GameObject("SalvageCog");
            pivot.transform.SetParent(model, false);
            // The world centre of tripo_part_19's bounds.
            pivot.transform.position = b.center;
            // The pivot copies the model's rotation, so turning it about a local axis turns it in
            // the model's frame.
            pivot.transform.rotation = model.rotation;
            // True keeps the gear's world pose, so it stays in place while becoming a child of the
            // pivot.
            part.SetParent(pivot.transform, true);
            log.LogInfo("Salvage Station: cog pivots at its center.");
        }

        /// <summary>
        /// Copies the spinning wheel's in-use smoke onto the station, over the top centre
        /// of the model, and leaves it switched off.
        /// </summary>
        private static void AttachSmoke(GameObject prefab, GameObject model, ManualLogSource log)
        {
            if (ZNetScene.instance == null)
            {
                return;
            }
            GameObject wheel = ZNetScene.instance.GetPrefab("piece_spinningwheel");
            CraftingStation station = wheel != null ? wheel.GetComponentInChildren<CraftingStation>(true) : null;
            // The crafting station's in-use object is preferred; the name search only runs when
            // there is none.
            GameObject source = station != null ? station.m_inUseObject : null;
            if (source == null && wheel != null)
            {
                Transform[] kids = wheel.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < kids.Length; i++)
                {
                    // The first child whose name contains "smoke" in any case and holds a particle
                    // system somewhere below it is taken.
                    if (kids[i].name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0
                        && kids[i].GetComponentInChildren<ParticleSystem>(true) != null)
                    {
                        source = kids[i].gameObject;
                        break;
                    }
                }
            }
            if (source == null)
            {
                log.LogWarning("Salvage Station: piece_spinningwheel has no smoke to copy.");
                return;
            }
            // The copy is made as a child of the station, so it moves with it.
            GameObject clone = UnityEngine.Object.Instantiate(source, prefab.transform);
            clone.name = "SalvageSmoke";
            ZNetView cloneView = clone.GetComponent<ZNetView>();
            if (cloneView != null)
            {
                // The copy gets no network view of its own.
                UnityEngine.Object.DestroyImmediate(cloneView);
            }
            // Meshes in the copy are hidden so only its particles can show.
            foreach (MeshRenderer r in clone.GetComponentsInChildren<MeshRenderer>(true))
            {
                r.enabled = false;
            }
            foreach (SkinnedMeshRenderer r in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                r.enabled = false;
            }
            Bounds modelBounds = MeasureRenderers(model);
            // With no measurable model the copy keeps the position it had under the station.
            if (modelBounds.size.sqrMagnitude > 0.0001f)
            {
                clone.transform.position = new Vector3(modelBounds.center.x, modelBounds.max.y, modelBounds.center.z);
            }
            // The copy is left inactive here; this method never switches it on.
            clone.SetActive(false);
            int emitters = clone.GetComponentsInChildren<ParticleSystem>(true).Length;
            log.LogInfo("Salvage Station: smoke '" + source.name + "' from the spinning wheel (" + emitters + " particle system(s)).");
        }

        /// <summary>
        /// The handle (tripo_part_16) and the rod (tripo_part_48) are the lever. Both are
        /// put under a pivot at the bottom centre of their joint bounds.
        /// </summary>
        private static Transform BuildLever(Transform model, ManualLogSource log)
        {
            Transform handle = FindNamed(model, "tripo_part_16");
            Transform rod = FindNamed(model, "tripo_part_48");
            // The warning reports which of the two parts was found, for example "16=True,
            // 48=False".
            if (handle == null || rod == null)
            {
                log.LogWarning("Salvage Station: lever parts missing (16=" + (handle != null) + ", 48=" + (rod != null) + ").");
                return null;
            }
            Bounds b = default(Bounds);
            bool any = false;
            // The measure covers both the handle and the rod.
            Renderer[] handleParts = handle.GetComponentsInChildren<Renderer>(true);
            Renderer[] rodParts = rod.GetComponentsInChildren<Renderer>(true);
            // Pass 0 covers the handle and pass 1 the rod, so one box encloses both.
            for (int pass = 0; pass < 2; pass++)
            {
                Renderer[] set = pass == 0 ? handleParts : rodParts;
                for (int i = 0; i < set.Length; i++)
                {
                    // Near-zero bounds are skipped here as in BuildCog.
                    if (set[i] == null || set[i].bounds.size.sqrMagnitude < 0.000001f)
                    {
                        continue;
                    }
                    if (!any)
                    {
                        b = set[i].bounds;
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(set[i].bounds);
                    }
                }
            }
            if (!any)
            {
                log.LogWarning("Salvage Station: lever parts have no mesh bounds.");
                return null;
            }
            GameObject pivot = new GameObject("SalvageLever");
            // A lever turns about the bottom of its post.
            pivot.transform.SetParent(model, false);
            pivot.transform.position = new Vector3(b.center.x, b.min.y, b.center.z);
            pivot.transform.rotation = model.rotation;
            // Both parts keep their world pose while moving under the pivot, so the pair turns
            // together about the post's base.
            handle.SetParent(pivot.transform, true);
            rod.SetParent(pivot.transform, true);
            log.LogInfo("Salvage Station: lever is tripo_part_16 and tripo_part_48.");
            // The pivot is returned so PlaceSwitchOnLever can hang the switch on it.
            return pivot.transform;
        }

        private static void PlaceSwitchOnLever(Switch sw, Transform lever)
        {
            Transform swTr = sw.transform;
            // The switch becomes a child of the lever pivot and is reset to its origin with unit
            // local scale, so it follows the lever when the pivot turns.
            swTr.SetParent(lever, false);
            swTr.localPosition = Vector3.zero;
            swTr.localRotation = Quaternion.identity;
            swTr.localScale = Vector3.one;
            // Only colliders on the switch's own object are disabled; colliders on its children
            // are left as they are.
            Collider[] cs = sw.GetComponents<Collider>();
            for (int i = 0; i < cs.Length; i++)
            {
                cs[i].enabled = false;
            }
            BoxCollider pad = sw.gameObject.AddComponent<BoxCollider>();
            Renderer[] parts = lever.GetComponentsInChildren<Renderer>(true);
            Bounds b = default(Bounds);
            bool any = false;
            for (int i = 0; i < parts.Length; i++)
            {
                // Disabled renderers are skipped, but unlike the other measures zero-size bounds
                // are not.
                if (parts[i] == null || !parts[i].enabled)
                {
                    continue;
                }
                if (!any)
                {
                    b = parts[i].bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(parts[i].bounds);
                }
            }
            if (!any)
            {
                // With nothing to measure, a 0.35 by 0.8 by 0.35 box centred 0.4 up has its bottom
                // at the pivot.
                pad.center = new Vector3(0f, 0.4f, 0f);
                pad.size = new Vector3(0.35f, 0.8f, 0.35f);
            }
            else
            {
                // The world centre of the lever's bounds is turned into the switch's local space,
                // because a BoxCollider centre is local.
                pad.center = swTr.InverseTransformPoint(b.center);
                Vector3 s = swTr.lossyScale;
                // World sizes are divided by the switch's world scale to get local sizes, with the
                // divisor kept at least 0.001 and each side at least 0.2. Example: scale 1 and a
                // width of 0.05 give 0.2.
                pad.size = new Vector3(
                    Mathf.Max(0.2f, b.size.x / Mathf.Max(0.001f, Mathf.Abs(s.x))),
                    Mathf.Max(0.2f, b.size.y / Mathf.Max(0.001f, Mathf.Abs(s.y))),
                    Mathf.Max(0.2f, b.size.z / Mathf.Max(0.001f, Mathf.Abs(s.z))));
            }
        }

        /// <summary>
        /// Returns the first exact, case-sensitive name match among the root and all its
        /// descendants, inactive ones included, or null.
        /// </summary>
        private static Transform FindNamed(Transform root, string name)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == name)
                {
                    return all[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Combines the world bounds of enabled, non-particle renderers under the root; with none
        /// it returns a zero-size box at the origin, which callers detect by its size.
        /// </summary>
        private static Bounds MeasureRenderers(GameObject root)
        {
            Renderer[] all = root.GetComponentsInChildren<Renderer>(true);
            Bounds b = default(Bounds);
            bool any = false;
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r == null || !r.enabled)
                {
                    continue;
                }
                // Particle renderers are skipped by type name so smoke and effects do not widen
                // the box.
                if (r.GetType().Name.IndexOf("Particle", StringComparison.Ordinal) >= 0)
                {
                    continue;
                }
                if (r.bounds.size.sqrMagnitude < 0.0001f)
                {
                    continue;
                }
                if (!any)
                {
                    b = r.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(r.bounds);
                }
            }
            return b;
        }
    }
}
