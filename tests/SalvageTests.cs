/*
 * Checks salvaging end to end on stations built from the registered prefab. Each test fills a
 * container through Harness, pulls the lever and steps frames, then compares the sorted stacks in
 * the container with what the recipes took to make the items. Worked cases cover quality levels,
 * recipes that make several items, items with no usable recipe, merging into full stacks, overflow
 * dropped in the world, refusals, and the lever, cog and smoke animation.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SalvageStation.Tests
{
    public class SalvageTests
    {
        private static GameObject NewStation()
        {
            Harness.Started();
            // Two units ahead of the player that Harness.Started spawns.
            return Harness.Place("piece_salvagestation", new Vector3(0f, 0f, 2f));
        }

        // Pulls the lever and lets the salvage run to its end.
        private static string[] Salvage(GameObject station)
        {
            Assert.True(Harness.Pull(station));
            // 100 frames are enough for a salvage to finish, which the lever test shows happens
            // within 65.
            Engine.Step(100);
            return Harness.Contents(station);
        }

        private static float Angle(Quaternion a, Quaternion b)
        {
            // Taking the absolute value treats q and -q as the same rotation, and the clamp keeps
            // a dot product that rounds just above 1 inside the range of Acos.
            float dot = Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w);
            // The angle is 2·acos(dot) in degrees: equal rotations give 0, and a dot of 0.7071
            // gives 2 × 45 = 90.
            return (float)(2.0 * Math.Acos(Math.Min(1f, dot)) * 180.0 / Math.PI);
        }

        [Fact]
        public void PullingTheLeverSendsASalvageRequest()
        {
            GameObject station = NewStation();
            Harness.Fill(station, "Hammer", 1);

            Assert.True(Harness.Pull(station));

            Assert.Contains("[MessageHud Center] Salvaging...", Harness.Log);
            Engine.Step(100);
            Assert.Contains("Salvage Station: salvaged 1 stack(s).", Harness.Log);
            Assert.Equal(new[] { "Stone x2", "Wood x3" }, Harness.Contents(station));
        }

        [Fact]
        public void AMixedLoadGivesBackWhatItsRecipesTook()
        {
            GameObject station = NewStation();
            Harness.Fill(station, "ArrowWood", 45);
            Harness.Fill(station, "SwordBronze", 1, 3);
            Harness.Fill(station, "ShieldWood", 1, 2);
            Harness.Fill(station, "Kindling", 2);
            Harness.Fill(station, "Copper", 130);
            Harness.Fill(station, "TrophyBoar", 3);

            // Copper 130 comes back as ore split into 50, 50 and 30, and the 45 arrows give the
            // same ArrowWood x5 and Feathers x4 as in the test of whole crafts.
            Assert.Equal(new[] { "ArrowWood x5", "Bronze x16", "CopperOre x30", "CopperOre x50", "CopperOre x50", "Feathers x4",
                "LeatherScraps x4", "Resin x10", "TrophyBoar x3", "Wood x33" }, Salvage(station));
        }

        [Fact]
        public void TheLeverSwingsTheCogTurnsAndTheSmokePlaysWhileItWorks()
        {
            GameObject station = NewStation();
            Transform lever = Harness.Find(station, "SalvageLever");
            Transform cog = Harness.Find(station, "SalvageCog");
            GameObject smoke = Harness.Find(station, "SalvageSmoke").gameObject;
            Quaternion rest = lever.localRotation;
            Quaternion cogStart = cog.localRotation;
            Harness.Fill(station, "Hammer", 1);

            Harness.Pull(station);
            Engine.Step(25);
            // 25 frames after the pull the lever has swung 55 degrees from rest, the cog has
            // moved, and the smoke is playing.
            Assert.Equal(55f, Angle(rest, lever.localRotation), 1);
            Assert.True(Angle(cogStart, cog.localRotation) > 1f);
            Assert.True(smoke.activeSelf && smoke.GetComponent<ParticleSystem>().isPlaying);
            Assert.DoesNotContain("Salvage complete.", Harness.Log);

            Engine.Step(40);
            Assert.Contains("[MessageHud Center] Salvage complete.", Harness.Log);
            Assert.False(smoke.activeSelf || smoke.GetComponent<ParticleSystem>().isPlaying);
            Quaternion cogStopped = cog.localRotation;
            Engine.Step(20);
            Assert.Equal(0f, Angle(rest, lever.localRotation), 1);
            // By 85 frames the lever is back at rest, and the cog has not turned since the salvage
            // completed.
            Assert.Equal(0f, Angle(cogStopped, cog.localRotation), 1);

            // A new salvage can start; a player 20 m away is not told it is complete.
            Player.m_localPlayer.transform.position = new Vector3(0f, 0f, 22f);
            Harness.Fill(station, "ArrowWood", 20);
            Salvage(station);
            Assert.Equal(2, Harness.Count("Salvaging..."));
            Assert.Equal(1, Harness.Count("Salvage complete."));
        }

        [Fact]
        public void APlainIncineratorBurnsWhatIsInside()
        {
            Harness.Started();
            GameObject incinerator = Harness.Place("piece_incinerator", new Vector3(0f, 0f, 2f));
            Harness.Fill(incinerator, "SwordBronze", 1);
            Harness.Fill(incinerator, "Wood", 20);

            Assert.True(Harness.Pull(incinerator));

            // The plain incinerator empties at once on the pull, with no delayed salvage and no
            // message.
            Assert.Empty(Harness.Contents(incinerator));
            Engine.Step(100);
            Assert.Empty(Harness.Contents(incinerator));
            Assert.DoesNotContain("Salvaging...", Harness.Log);
        }

        [Fact]
        public void QualityLevelsAreSummedAndUpgradeOnlyResourcesSkipLevelOne()
        {
            GameObject station = NewStation();
            Harness.Fill(station, "SwordBronze", 1, 3);
            Harness.Fill(station, "ShieldWood", 1, 1);

            // The sword at quality 3 and the shield at quality 1 together return only Bronze,
            // LeatherScraps and Wood.
            Assert.Equal(new[] { "Bronze x16", "LeatherScraps x4", "Wood x12" }, Salvage(station));
        }

        [Fact]
        public void ARecipeThatMakesSeveralIsUndoneInWholeCrafts()
        {
            GameObject station = NewStation();
            GameObject small = Harness.Place("piece_salvagestation", new Vector3(4f, 0f, 2f));
            Harness.Fill(station, "ArrowWood", 45);
            Harness.Fill(small, "ArrowWood", 19);

            // One craft takes 20 arrows. 45 arrows undo two crafts, returning 40 arrows as
            // Feathers 4 and Wood 16, and keep 5. The 19 arrows in the small station make up no
            // whole craft and stay as they are.
            Assert.Equal(new[] { "ArrowWood x5", "Feathers x4", "Wood x16" }, Salvage(station));
            Assert.Equal(new[] { "ArrowWood x19" }, Salvage(small));
        }

        [Fact]
        public void ItemsWithoutAUsableRecipeGoBackAsOreOrUnchanged()
        {
            GameObject station = NewStation();
            Harness.Fill(station, "Kindling", 2);
            Harness.Fill(station, "Copper", 7);
            Harness.Fill(station, "TrophyBoar", 3);

            // Copper goes back as the same count of CopperOre, 2 Kindling give Resin x6, and the
            // trophies come back unchanged.
            Assert.Equal(new[] { "CopperOre x7", "Resin x6", "TrophyBoar x3" }, Salvage(station));
        }

        [Fact]
        public void EqualMaterialsAreMergedAndSplitIntoFullStacks()
        {
            GameObject station = NewStation();
            Harness.Fill(station, "Hammer", 1);
            Harness.Fill(station, "ArrowWood", 100);
            Harness.Fill(station, "ArrowWood", 100);

            // 200 arrows undo 10 crafts for Feathers 20 and Wood 80. With the hammer's 3 that
            // makes Wood 83, which is logged once and stored as stacks of 50 and 33.
            Assert.Equal(new[] { "Feathers x20", "Stone x2", "Wood x33", "Wood x50" }, Salvage(station));
            Assert.Single(Harness.Log.Split('\n'), l => l.Contains("refund Wood x83"));
        }

        [Fact]
        public void WhatDoesNotFitDropsAheadOfTheStation()
        {
            GameObject station = NewStation();
            for (int i = 0; i < 30; i++)
            {
                Harness.Fill(station, "TrophyBoar", 20);
            }
            Harness.Fill(station, "SwordBronze", 1);

            // All 32 slots of the 8 by 4 container end up full.
            Assert.Equal(32, Salvage(station).Length);

            ItemDrop dropped = Assert.Single(UnityEngine.Object.FindObjectsOfType<ItemDrop>());
            Assert.Equal(("TrophyBoar", 20), (dropped.m_itemData.m_shared.m_name, dropped.m_itemData.m_stack));
            // The dropped item's network data carries the same stack of 20.
            Assert.Equal(20, dropped.GetComponent<ZNetView>().GetZDO().GetInt("stack"));
            // The station is at z = 2, so the drop lands 1.4 further along z and 0.35 up.
            Vector3 ahead = new Vector3(0f, 0.35f, 3.4f);
            Assert.True(Vector3.Distance(ahead, dropped.transform.position) <= 0.25f);
            Assert.Equal(ahead.y, dropped.transform.position.y, 3);
        }

        [Fact]
        public void APullWhileBusyOrOnAnEmptyStationIsRefused()
        {
            GameObject station = NewStation();

            // An empty station refuses the pull with a message and starts no salvage.
            Assert.False(Harness.Pull(station));
            Assert.Contains("[MessageHud Center] The salvage station is empty.", Harness.Log);
            Assert.DoesNotContain("Salvaging...", Harness.Log);

            Harness.Fill(station, "ArrowWood", 20);
            Assert.True(Harness.Pull(station));
            Engine.Step(10);
            // 10 frames in, a second pull is refused because the station is busy.
            Assert.False(Harness.Pull(station));
            Engine.Step(60);
            Harness.Fill(station, "ArrowWood", 20);
            Assert.False(Harness.Pull(station));
            Assert.Equal(1, Harness.Count("Salvaging..."));
            // The first 20 arrows became one craft's Feathers 2 and Wood 8, and the second 20 were
            // never salvaged.
            Assert.Equal(new[] { "ArrowWood x20", "Feathers x2", "Wood x8" }, Harness.Contents(station));
        }
    }
}
