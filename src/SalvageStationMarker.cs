/*
 * Turns an incinerator's container into a salvage bin. RequestSalvage checks the container, claims
 * ownership and sends the request RPC. The owner then runs SalvageRoutine, which broadcasts the
 * lever pull, waits, refunds the contents, broadcasts the lever return and finally calls StopAOE.
 * Refund maps each crafted item to its recipe's ingredients, scaled by quality and number of
 * crafts, and each smelted item to its ore; it then refills the emptied container and drops
 * whatever does not fit. The lever RPCs reach every client, where PullLever and ReturnLever swing
 * the lever, spin the cog and toggle the smoke.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SalvageStation
{
    // Sits on the station's own Incinerator and takes over its interaction. Using the
    // station asks to salvage, and each item inside is answered with the materials its
    // recipe was built from.
    public class SalvageStationMarker : MonoBehaviour
    {
        /// <summary>
        /// Running total for one refunded material, keyed in Refund by the item's shared name.
        /// Source is the prefab that is later added to the container or spawned.
        /// </summary>
        private sealed class RefundStack
        {
            public ItemDrop Source;
            public int Count;
        }

        private Transform _lever;
        private Transform _cog;
        private GameObject _smoke;
        /// <summary>
        /// Local axis the cog turns about. It starts as up and is replaced by ThinnestAxis once the
        /// cog is found.
        /// </summary>
        private Vector3 _cogAxis = Vector3.up;
        /// <summary>
        /// Lever rotation at the moment the lever was first found; _pulled is this pose tipped -55
        /// degrees about local X.
        /// </summary>
        private Quaternion _rest;
        private Quaternion _pulled;
        /// <summary>
        /// The running lever swing, kept so that a new swing can stop it first.
        /// </summary>
        private Coroutine _motion;
        /// <summary>
        /// Set on the client that sends a request and cleared by ReturnLever, so repeated uses
        /// during a salvage are refused.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True while SalvageRoutine runs on the owner. It blocks both a second routine and new
        /// requests.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Drives the cog spin in Update; it is true between lever pull and lever return.
        /// </summary>
        private bool _working;
        /// <summary>
        /// Guards the capture of _rest, so a later EnsureParts call made while the lever is pulled
        /// cannot take the swung pose as the rest pose.
        /// </summary>
        private bool _leverPosed;

        // Smelted item back to the ore it was made from, built once.
        private static Dictionary<string, ItemDrop> s_smelted;
        /// <summary>
        /// StopAOE is looked up by reflection on first use and then shared by every station.
        /// </summary>
        private static MethodInfo s_stopAoe;

        private static ZNetView View(Incinerator incinerator)
        {
            return incinerator != null ? incinerator.GetComponent<ZNetView>() : null;
        }

        private void Awake()
        {
            // Parts are looked up on wake so the lever's rest pose is recorded before any swing
            // moves it.
            EnsureParts();
        }

        private void Update()
        {
            if (!_working || _cog == null)
            {
                return;
            }
            // Turns 240 degrees per second about the cog's own axis, scaled by frame time so the
            // speed does not depend on frame rate.
            _cog.Rotate(_cogAxis, 240f * Time.deltaTime, Space.Self);
        }

        /// <summary>
        /// Returns true only when the request RPC was sent. It returns false for a busy or running
        /// station, a missing or empty container, or a missing ZNetView. An empty container also
        /// sends the user a message.
        /// </summary>
        public bool RequestSalvage(Incinerator incinerator, Humanoid user)
        {
            if (incinerator == null || _busy || _running)
            {
                return false;
            }

            Inventory inventory = incinerator.m_container != null ? incinerator.m_container.GetInventory() : null;
            if (inventory == null || inventory.NrOfItems() == 0)
            {
                if (user != null)
                {
                    user.Message(MessageHud.MessageType.Center, "The salvage station is empty.");
                }
                return false;
            }

            ZNetView nview = View(incinerator);
            if (nview == null)
            {
                return false;
            }

            // _busy is set before the RPC goes out, so further presses are refused until
            // ReturnLever arrives.
            _busy = true;
            if (!nview.IsOwner())
            {
                // Only the owner starts the salvage, so the requesting client claims ownership
                // before sending the request.
                nview.ClaimOwnership();
            }

            // A user who is not a Player sends 0 as the id.
            long playerId = 0L;
            Player player = user as Player;
            if (player != null)
            {
                playerId = player.GetPlayerID();
            }
            nview.InvokeRPC("RPC_RequestIncinerate", playerId);

            if (user != null)
            {
                user.Message(MessageHud.MessageType.Center, "Salvaging...");
            }
            return true;
        }

        /// <summary>
        /// Owner-side entry point. _running turns away a second start while a routine is still in
        /// flight.
        /// </summary>
        public void StartSalvage(Incinerator incinerator)
        {
            if (incinerator == null || _running)
            {
                return;
            }
            StartCoroutine(SalvageRoutine(incinerator));
        }

        // Called on every client by the game's own RPC.
        public void PullLever()
        {
            EnsureParts();
            SetWorking(true);
            SwingTo(_pulled);
        }

        public void ReturnLever()
        {
            // _busy is cleared here rather than in the routine because this RPC reaches every
            // client, including the one that sent the request.
            _busy = false;
            EnsureParts();
            SetWorking(false);
            SwingTo(_rest);

            // Only a local player within 10 units of the station sees the completion message.
            if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 10f)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Salvage complete.");
            }
        }

        /// <summary>
        /// Order matters: broadcast the pull, wait, refund, broadcast the return, pause, then
        /// StopAOE. The refund therefore happens while the lever shows as pulled on every client.
        /// </summary>
        private IEnumerator SalvageRoutine(Incinerator incinerator)
        {
            _running = true;

            ZNetView nview = View(incinerator);
            if (nview != null)
            {
                nview.InvokeRPC(ZNetView.Everybody, "RPC_AnimateLever", Array.Empty<object>());
            }

            // Uses the incinerator's minimum effect delay, but never less than half a second. A
            // 0.2 s delay becomes 0.5 s, while a 2 s delay stays 2 s.
            float salvageTime = Mathf.Max(0.5f, incinerator.m_effectDelayMin);
            yield return new WaitForSeconds(salvageTime);

            int stacks = Refund(incinerator);
            SalvageStationPlugin.LogInfo("Salvage Station: salvaged " + stacks + " stack(s).");

            if (nview != null)
            {
                nview.InvokeRPC(ZNetView.Everybody, "RPC_AnimateLeverReturn", Array.Empty<object>());
            }

            // Short pause after the lever return before StopAOE is called.
            yield return new WaitForSeconds(0.6f);

            if (s_stopAoe == null)
            {
                s_stopAoe = AccessTools.Method(typeof(Incinerator), "StopAOE");
            }
            if (s_stopAoe != null)
            {
                s_stopAoe.Invoke(incinerator, null);
            }

            // _running is cleared only at the very end, so requests stay refused through the whole
            // sequence.
            _running = false;
        }

        // Works the contents out first and clears the container afterwards. Adding back
        // while enumerating the live inventory would return refunds as the very items
        // still being walked.
        private int Refund(Incinerator incinerator)
        {
            Inventory inventory = incinerator.m_container != null ? incinerator.m_container.GetInventory() : null;
            if (inventory == null)
            {
                return 0;
            }

            // Each item is cloned, so the snapshot no longer depends on the live inventory that
            // RemoveAll empties further down.
            List<ItemDrop.ItemData> contents = new List<ItemDrop.ItemData>();
            List<ItemDrop.ItemData> live = inventory.GetAllItems();
            for (int i = 0; i < live.Count; i++)
            {
                if (live[i] != null)
                {
                    contents.Add(live[i].Clone());
                }
            }

            Dictionary<string, RefundStack> refunds = new Dictionary<string, RefundStack>();
            List<ItemDrop.ItemData> unchanged = new List<ItemDrop.ItemData>();
            int salvagedStacks = 0;

            for (int i = 0; i < contents.Count; i++)
            {
                ItemDrop.ItemData item = contents[i];
                // Null, shapeless or empty entries are dropped here; they are neither refunded nor
                // given back.
                if (item == null || item.m_shared == null || item.m_stack <= 0)
                {
                    continue;
                }

                Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
                if (recipe != null && recipe.m_resources != null && recipe.m_resources.Length > 0)
                {
                    // The yield is how many items one craft makes. With a recipe that makes 10, a
                    // stack of 25 gives 2 crafts and a remainder of 5. A stack of 7 gives 0 crafts
                    // and goes back whole.
                    int yield = recipe.m_amount > 0 ? recipe.m_amount : 1;
                    int crafts = item.m_stack / yield;
                    int remainder = item.m_stack % yield;
                    if (crafts <= 0)
                    {
                        unchanged.Add(item);
                        continue;
                    }

                    // Quality below 1 is treated as 1.
                    int quality = item.m_quality > 0 ? item.m_quality : 1;
                    SalvageStationPlugin.LogInfo("Salvage Station: " + item.m_shared.m_name + " quality " + quality + " x" + item.m_stack);
                    // For a recipe that needs only one of its ingredients, only the first usable
                    // requirement is refunded.
                    bool oneOnly = recipe.m_requireOnlyOneIngredient;
                    bool added = false;

                    for (int r = 0; r < recipe.m_resources.Length; r++)
                    {
                        Piece.Requirement req = recipe.m_resources[r];
                        if (req == null || req.m_resItem == null || req.m_resItem.m_itemData == null || req.m_resItem.m_itemData.m_shared == null)
                        {
                            continue;
                        }
                        // The per-item amount summed over quality levels, multiplied by the number
                        // of whole crafts.
                        int amount = CraftedAmount(req, quality) * crafts;
                        if (amount <= 0)
                        {
                            continue;
                        }
                        AddRefund(refunds, req.m_resItem, amount);
                        added = true;
                        if (oneOnly)
                        {
                            break;
                        }
                    }

                    // If every requirement came to zero, the item goes back as it was. Otherwise
                    // the stack counts as salvaged, and any remainder too small for a whole craft
                    // goes back as a separate stack.
                    if (!added)
                    {
                        unchanged.Add(item);
                    }
                    else
                    {
                        salvagedStacks++;
                        if (remainder > 0)
                        {
                            ItemDrop.ItemData leftover = item.Clone();
                            leftover.m_stack = remainder;
                            unchanged.Add(leftover);
                        }
                    }
                    continue;
                }

                // Items with no usable recipe are tried as smelter output. A match refunds one
                // source item per item in the stack.
                ItemDrop smelted = SmeltedSource(item);
                if (smelted != null)
                {
                    AddRefund(refunds, smelted, item.m_stack);
                    salvagedStacks++;
                    continue;
                }

                unchanged.Add(item);
            }

            // The container is emptied only after every item has been worked out. Refunds and
            // unchanged items are then added back into it.
            inventory.RemoveAll();

            // Ahead of the station, so a refund does not spawn inside its collider.
            Vector3 dropAt = transform.position + transform.forward * 1.4f + Vector3.up * 0.35f;

            // Refunds are added before unchanged items, so materials take free slots first.
            foreach (KeyValuePair<string, RefundStack> kv in refunds)
            {
                SalvageStationPlugin.LogInfo("Salvage Station: refund " + kv.Key + " x" + kv.Value.Count);
                GiveMaterial(inventory, kv.Value, dropAt);
            }

            for (int i = 0; i < unchanged.Count; i++)
            {
                GiveItemBack(inventory, unchanged[i], dropAt);
            }

            SalvageStationPlugin.LogInfo("Salvage Station: " + refunds.Count + " material type(s), " + unchanged.Count + " stack(s) returned unchanged.");
            // Counts stacks salvaged, not materials; a leftover remainder adds nothing to this
            // count.
            return salvagedStacks;
        }

        // Sums the amount for each level up to the item's quality; upgrade-only
        // resources skip level one.
        private static int CraftedAmount(Piece.Requirement req, int quality)
        {
            if (req == null)
            {
                return 0;
            }
            // Suppose GetAmount gives 5, 2 and 2 for levels 1 to 3, at quality 3. A normal
            // requirement then totals 9, and an upgrade-only one totals 4.
            int total = 0;
            if (!req.m_upgraderResource)
            {
                total += req.GetAmount(1);
            }
            int level = quality > 1 ? quality : 1;
            for (int q = 2; q <= level; q++)
            {
                total += req.GetAmount(q);
            }
            return total;
        }

        private static void AddRefund(Dictionary<string, RefundStack> refunds, ItemDrop source, int amount)
        {
            if (source == null || source.m_itemData == null || source.m_itemData.m_shared == null || amount <= 0)
            {
                return;
            }

            // Amounts are merged by shared item name, so the same material from several recipes
            // becomes one total. The first prefab seen for a name is the one kept.
            string name = source.m_itemData.m_shared.m_name;
            RefundStack stack;
            if (!refunds.TryGetValue(name, out stack))
            {
                stack = new RefundStack { Source = source, Count = 0 };
                refunds[name] = stack;
            }
            stack.Count += amount;
        }

        // Inventory.AddItem refuses to split a stack past its max, so the amount is
        // walked down in pieces and anything left over goes on the ground.
        private static void GiveMaterial(Inventory inventory, RefundStack stack, Vector3 dropAt)
        {
            if (stack == null || stack.Source == null || stack.Count <= 0)
            {
                return;
            }

            // A max stack below 1 is treated as 1, so the loop always makes progress.
            int maxStack = stack.Source.m_itemData.m_shared.m_maxStackSize;
            if (maxStack < 1)
            {
                maxStack = 1;
            }

            int remaining = stack.Count;
            while (remaining > 0)
            {
                // For example, 130 with a max of 50 goes in as 50, 50 and 30. Each piece that does
                // not fit is dropped on its own.
                int count = remaining > maxStack ? maxStack : remaining;
                if (inventory == null || !inventory.AddItem(stack.Source.gameObject, count))
                {
                    DropPrefab(stack.Source.gameObject, count, 1, dropAt);
                }
                remaining -= count;
            }
        }

        private static void GiveItemBack(Inventory inventory, ItemDrop.ItemData item, Vector3 dropAt)
        {
            if (item == null)
            {
                return;
            }
            // The equipped flag is cleared before the item goes back into the container or onto
            // the ground.
            item.m_equipped = false;
            if (inventory != null && inventory.AddItem(item))
            {
                return;
            }

            // When the container refuses the item, its prefab is looked up from the shared data.
            // The item is then spawned with its own data, stack and quality, with quality at least
            // 1.
            DropPrefab(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item.m_shared) : null,
                item.m_stack, item.m_quality > 0 ? item.m_quality : 1, dropAt, item);
        }

        private static void DropPrefab(GameObject prefab, int stack, int quality, Vector3 dropAt, ItemDrop.ItemData data = null)
        {
            if (prefab == null || stack <= 0)
            {
                return;
            }

            // Random offset within 0.25 units, flattened back to the drop height, so items scatter
            // sideways without rising or sinking.
            Vector3 at = dropAt + UnityEngine.Random.insideUnitSphere * 0.25f;
            at.y = dropAt.y;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            ItemDrop drop = instance.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null)
            {
                // An item given back keeps its own data rather than the prefab's.
                if (data != null)
                {
                    drop.m_itemData = data;
                }
                // Stack and quality are written after any data swap, so they land on the
                // given-back item's own data.
                drop.m_itemData.m_stack = stack;
                drop.m_itemData.m_quality = quality;
                // Saved to the network record, so other clients and a reload see the same stack.
                drop.Save();
            }
        }

        // Items without a recipe that a smelter produces are refunded as the ore they
        // were smelted from.
        private static ItemDrop SmeltedSource(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return null;
            }

            // The map is built once from every Smelter found by FindObjectsOfTypeAll, which
            // includes inactive objects and loaded assets. It is then reused by every station; if
            // no smelters are found at that moment, it stays empty.
            if (s_smelted == null)
            {
                s_smelted = new Dictionary<string, ItemDrop>();
                Smelter[] smelters = Resources.FindObjectsOfTypeAll<Smelter>();
                for (int i = 0; i < smelters.Length; i++)
                {
                    if (smelters[i] == null || smelters[i].m_conversion == null)
                    {
                        continue;
                    }
                    for (int j = 0; j < smelters[i].m_conversion.Count; j++)
                    {
                        Smelter.ItemConversion conversion = smelters[i].m_conversion[j];
                        if (conversion == null || conversion.m_from == null || conversion.m_to == null
                            || conversion.m_to.m_itemData == null || conversion.m_to.m_itemData.m_shared == null)
                        {
                            continue;
                        }
                        string name = conversion.m_to.m_itemData.m_shared.m_name;
                        // The first conversion seen for an output wins; later smelters producing
                        // the same item do not replace it.
                        if (!s_smelted.ContainsKey(name))
                        {
                            s_smelted[name] = conversion.m_from;
                        }
                    }
                }
            }

            ItemDrop source;
            // Returns null when the item is not known smelter output.
            s_smelted.TryGetValue(item.m_shared.m_name, out source);
            return source;
        }

        private void EnsureParts()
        {
            // Returns early only once all three parts are known. Otherwise it searches again, so a
            // part that appears later can still be picked up.
            if (_lever != null && _cog != null && _smoke != null)
            {
                return;
            }

            // Inactive children are included, so a hidden smoke object can still be found.
            Transform[] all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                // The first child with each name wins.
                if (_lever == null && all[i].name == "SalvageLever")
                {
                    _lever = all[i];
                }
                else if (_cog == null && all[i].name == "SalvageCog")
                {
                    _cog = all[i];
                }
                else if (_smoke == null && all[i].name == "SalvageSmoke")
                {
                    _smoke = all[i].gameObject;
                }
            }

            if (_lever != null && !_leverPosed)
            {
                _rest = _lever.localRotation;
                _pulled = _rest * Quaternion.Euler(-55f, 0f, 0f);
                _leverPosed = true;
            }

            if (_cog != null)
            {
                // The cog axis is recomputed on every call that reaches this point.
                _cogAxis = ThinnestAxis(_cog);
            }
        }

        // The cog spins about the axis along which its renderer is thinnest.
        private static Vector3 ThinnestAxis(Transform cog)
        {
            Renderer rend = cog.GetComponentInChildren<Renderer>(true);
            if (rend == null)
            {
                return Vector3.up;
            }
            Vector3 size = rend.localBounds.size;
            // Ties favour X, then Z over Y. Bounds of 1, 0.2, 1 give up; bounds of 1, 1, 0.2 give
            // forward; equal sides give right.
            if (size.x <= size.y && size.x <= size.z)
            {
                return Vector3.right;
            }
            return size.z <= size.y ? Vector3.forward : Vector3.up;
        }

        private void SetWorking(bool on)
        {
            _working = on;
            if (_smoke == null)
            {
                return;
            }

            // Without a smoke object only _working changes, and the cog still spins.
            _smoke.SetActive(on);
            if (!on)
            {
                return;
            }
            // Switching on restarts every particle system under the smoke, children included.
            foreach (ParticleSystem ps in _smoke.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Play(true);
            }
        }

        private void SwingTo(Quaternion target)
        {
            if (_lever == null)
            {
                return;
            }
            // A running swing is stopped first, so a pull and a return arriving close together do
            // not fight over the lever.
            if (_motion != null)
            {
                StopCoroutine(_motion);
            }
            _motion = StartCoroutine(Swing(target));
        }

        private IEnumerator Swing(Quaternion target)
        {
            // Eases from the current rotation rather than from a fixed pose, so an interrupted
            // swing carries on smoothly. It takes 0.35 s and ends exactly on the target.
            Quaternion from = _lever.localRotation;
            float time = 0f;
            while (time < 0.35f)
            {
                time += Time.deltaTime;
                _lever.localRotation = Quaternion.Slerp(from, target, Mathf.Clamp01(time / 0.35f));
                yield return null;
            }
            _lever.localRotation = target;
        }
    }
}
