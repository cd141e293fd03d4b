/*
 * Checks how the plug-in joins the game. Loading patches Incinerator at once, and
 * piece_salvagestation is registered either through Jotunn's event on the first frame or through
 * the plug-in's own retries on later frames. The tests also check the Hammer entry that is copied
 * from the incinerator, and that each local player who spawns learns the piece. Engine.Step
 * advances frames, and every test starts from a new world made by Harness.Load.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SalvageStation.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void LoadPatchesTheIncineratorAndWaitsForJotunn()
        {
            SalvageStationPlugin plugin = Harness.Load();
            var patched = Harmony.GetPatchInfo(AccessTools.Method(typeof(Incinerator), "OnIncinerate"));
            Assert.Contains(patched.Prefixes, p => p.owner == SalvageStationPlugin.PluginGUID);
            // The prefix on OnIncinerate is one of four Incinerator methods that are patched after
            // loading.
            Assert.Equal(4, Harmony.GetAllPatchedMethods().Count(m => m.DeclaringType == typeof(Incinerator)));

            // With the plug-in's own retries switched off, only Jotunn's event can register it.
            plugin.enabled = false;
            Assert.Null(Harness.Prefab("piece_salvagestation"));
            // One frame is enough for Jotunn's event to add the prefab.
            Engine.Step();
            Assert.NotNull(Harness.Prefab("piece_salvagestation"));
            Assert.Contains("Salvage Station loading.", Harness.Log);
        }

        [Fact]
        public void TheStationJoinsTheHammerTableAsACopyOfTheIncinerator()
        {
            Harness.Load();
            Engine.Step();
            GameObject station = Harness.Prefab("piece_salvagestation");
            Piece piece = station.GetComponent<Piece>();
            Piece incinerator = Harness.Prefab("piece_incinerator").GetComponent<Piece>();

            Assert.Contains(station, Harness.Hammer.m_pieces);
            Assert.Equal("Salvage Station", piece.m_name);
            Assert.Equal(SalvageStationPrefab.Description, piece.m_description);
            // The category is compared with the value that AddPieceCategory returns for ELVOTIA.
            Assert.Equal(Jotunn.Managers.PieceManager.Instance.AddPieceCategory("ELVOTIA"), piece.m_category);
            Assert.Same(incinerator.m_icon, piece.m_icon);
            // The station has no crafting station requirement.
            Assert.Null(piece.m_craftingStation);
            Assert.NotNull(station.GetComponent<Incinerator>());
            Assert.Contains("added to the Hammer menu under ELVOTIA", Harness.Log);

            // The cost is the incinerator's less its requirement with no item, in new objects.
            Assert.Equal(new[] { "Stone:20", "Copper:4" }, piece.m_resources.Select(r => r.m_resItem.m_itemData.m_shared.m_name + ":" + r.m_amount));
            // The incinerator keeps its 3 requirements, while the station has 2.
            Assert.Equal(3, incinerator.m_resources.Length);
            Assert.DoesNotContain(piece.m_resources, r => incinerator.m_resources.Contains(r));
        }

        [Fact]
        public void TheLocalPlayerLearnsThePieceOnceSpawned()
        {
            Harness.Load();
            // With no player, 100 frames pass without the piece being taught.
            Engine.Step(100);
            Assert.DoesNotContain("unlocked in the Hammer menu", Harness.Log);

            Player player = Harness.SpawnPlayer();
            Assert.False(player.IsRecipeKnown("Salvage Station"));
            // The piece is not known at spawn but is known within 80 frames.
            Engine.Step(80);
            Assert.True(player.IsRecipeKnown("Salvage Station"));
            Assert.Contains("unlocked in the Hammer menu", Harness.Log);

            // A different character loaded after logging out learns it too.
            UnityEngine.Object.Destroy(player.gameObject);
            // One frame lets the destroyed player go before the next one spawns.
            Engine.Step();
            Player next = Harness.SpawnPlayer();
            Engine.Step(80);
            Assert.True(next.IsRecipeKnown("Salvage Station"));
        }

        [Fact]
        public void ALateIncineratorIsRegisteredOnALaterRetryAndOnlyOnce()
        {
            GameObject incinerator = null;
            Harness.Load(() =>
            {
                incinerator = ZNetScene.instance.GetPrefab("piece_incinerator");
                Harness.SetInScene(incinerator, false);
                Harness.Hammer.m_pieces.Add(new GameObject("piece_salvagestation"));
            });
            Engine.Step(60);
            Assert.Contains("piece_incinerator was not in ZNetScene. Retrying.", Harness.Log);
            Assert.Null(Harness.Prefab("piece_salvagestation"));

            Harness.SetInScene(incinerator, true);
            Engine.Step(30);
            // 30 frames after the incinerator returns the station is still missing, and by 60 it
            // is there, so the retries run on a spaced schedule rather than every frame.
            Assert.Null(Harness.Prefab("piece_salvagestation"));
            Engine.Step(30);
            GameObject station = Harness.Prefab("piece_salvagestation");
            Assert.NotNull(station);

            // An entry of the same name already counts as present; later frames add nothing.
            Engine.Step(200);
            Assert.Single(Harness.Hammer.m_pieces, p => p.name == "piece_salvagestation");
            Assert.Single(ZNetScene.instance.m_prefabs, p => p.name == "piece_salvagestation");
        }
    }
}
