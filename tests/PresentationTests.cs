/*
 * Checks how a salvage station looks and how its model file is read. The first tests place pieces
 * in a fresh world from Harness and measure renderer bounds and pivots to check where the model,
 * cog, lever, switch and smoke end up. They also cover a station whose model file is missing and
 * stations that were placed before a player spawned. The rest build GLB files byte by byte with
 * Chunk and Glb, write them out through LoadBytes and check what SalvageGlb.Load makes of them:
 * axis conversion, mesh data, material, and a null result with a logged warning for unusable
 * files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace SalvageStation.Tests
{
    public class PresentationTests
    {
        /// <summary>
        /// Allows ±0.001 around the expected value, so rounding from chained transforms and bounds
        /// does not fail a check.
        /// </summary>
        private static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.001f, expected + 0.001f);

        private static void Near(Vector3 expected, Vector3 actual)
        {
            Near(expected.x, actual.x);
            Near(expected.y, actual.y);
            Near(expected.z, actual.z);
        }

        [Fact]
        public void APlacedStationShowsTheModelWithItsCogLeverSwitchAndSmoke()
        {
            Harness.Started();
            GameObject station = Harness.Place("piece_salvagestation", new Vector3(3f, 1f, -2f));

            Container container = station.GetComponent<Container>();
            // The station's container is 8 wide and 4 high, which gives 32 slots.
            Assert.Equal((8, 4, "Salvage Station"), (container.m_width, container.m_height, container.m_name));
            // The piece's own renderer is hidden, so only the meshes under SalvageModel are drawn.
            Assert.False(station.GetComponent<MeshRenderer>().enabled);

            Transform model = Harness.Find(station, "SalvageModel");
            Bounds box = Harness.Measure(model);
            // The model is 1.6 tall, and the bottom centre of its box sits exactly on the
            // placement point (3, 1, -2).
            Near(1.6f, box.size.y);
            Near(new Vector3(3f, 1f, -2f), new Vector3(box.center.x, box.min.y, box.center.z));
            Assert.All(model.GetComponentsInChildren<MeshRenderer>(true), r => Assert.Equal(10, r.gameObject.layer));

            GameObject smoke = Harness.Find(station, "SalvageSmoke").gameObject;
            Assert.False(smoke.activeSelf);
            Assert.NotNull(smoke.GetComponent<ParticleSystem>());
            // The smoke emitter starts switched off, at the height of the model's top.
            Near(box.max.y, smoke.transform.position.y);

            Transform cog = Harness.Find(station, "SalvageCog");
            Assert.Same(cog, Harness.Find(station, "tripo_part_19").parent);
            // The cog's pivot is at the centre of its meshes, so rotating it spins it in place
            // rather than swinging it around.
            Near(Harness.Measure(cog).center, cog.position);

            Transform lever = Harness.Find(station, "SalvageLever");
            Assert.Same(lever, Harness.Find(station, "tripo_part_16").parent);
            Assert.Same(lever, Harness.Find(station, "tripo_part_48").parent);
            Bounds leverBox = Harness.Measure(lever);
            // The lever's pivot is at the bottom centre of its meshes, so a rotation swings it
            // about its base.
            Near(new Vector3(leverBox.center.x, leverBox.min.y, leverBox.center.z), lever.position);

            Switch sw = station.GetComponent<Incinerator>().m_incinerateSwitch;
            Assert.Same(lever, sw.transform.parent);
            // Of the switch's box colliders, the first is disabled and the last is an enabled pad
            // that matches the lever's bounds.
            BoxCollider pad = sw.GetComponents<BoxCollider>().Last();
            Assert.True(pad.enabled);
            Assert.False(sw.GetComponents<BoxCollider>().First().enabled);
            Near(leverBox.center, sw.transform.TransformPoint(pad.center));
            // The pad's local height multiplied by the switch's world scale must equal the lever's
            // world height.
            Near(leverBox.size.y, pad.size.y * sw.transform.lossyScale.y);
        }

        [Fact]
        public void WithoutTheModelFileTheStationWarnsAndHasNoModel()
        {
            Harness.Started();
            GameObject incinerator = Harness.Place("piece_incinerator", Vector3.zero);
            string empty = Directory.CreateTempSubdirectory().FullName;

            // Calls AttachPresentation directly with a freshly made empty folder, so the model
            // file cannot be found there.
            SalvageStationPrefab.AttachPresentation(incinerator, empty, new BepInEx.Logging.ManualLogSource("test"));

            Assert.Contains("sal.glb was not next to the plugin", Harness.Log);
            Assert.Null(Harness.Find(incinerator, "SalvageModel"));
            // Even without a model the incinerator is still marked as a station and given the 8 by
            // 4 container.
            Assert.NotNull(incinerator.GetComponent<SalvageStationMarker>());
            Assert.Equal((8, 4), (incinerator.GetComponent<Container>().m_width, incinerator.GetComponent<Container>().m_height));
        }

        [Fact]
        public void StationsPlacedBeforeTheWorldLoadedAreCaughtUp()
        {
            Harness.Load();
            Engine.Step();
            // Placed before any player exists; renaming it to the name a station clone carries is
            // what lets it be caught up later.
            GameObject old = Harness.Place("piece_incinerator", new Vector3(5f, 0f, 0f));
            old.name = "piece_salvagestation(Clone)";
            GameObject plain = Harness.Place("piece_incinerator", new Vector3(-5f, 0f, 0f));
            GameObject styled = Harness.Place("piece_salvagestation", Vector3.zero);

            Harness.SpawnPlayer();
            // Three frames after the player spawns are enough for the catch-up to run.
            Engine.Step(3);

            Assert.NotNull(old.GetComponent<SalvageStationMarker>());
            Assert.Equal(5f, Harness.Measure(Harness.Find(old, "SalvageModel")).center.x, 2);
            Assert.Null(plain.GetComponent<SalvageStationMarker>());
            Assert.Null(Harness.Find(plain, "SalvageModel"));
            // A station that already has its model gets no second one, and only the renamed
            // incinerator counts toward the single log line.
            Assert.Single(styled.GetComponentsInChildren<Transform>(true), t => t.name == "SalvageModel");
            Assert.Single(Harness.Log.Split('\n'), l => l.Contains("updated an already placed station"));

            // The player leaves, and the next world loaded is caught up too.
            UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            // One frame lets the destroyed player go before the next world's pieces are placed.
            Engine.Step();
            GameObject next = Harness.Place("piece_incinerator", new Vector3(9f, 0f, 0f));
            next.name = "piece_salvagestation(Clone)";
            Harness.SpawnPlayer();
            Engine.Step(3);
            Assert.Equal(9f, Harness.Measure(Harness.Find(next, "SalvageModel")).center.x, 2);
        }

        [Fact]
        public void TheShippedModelLoadsAsATreeOfNamedMeshes()
        {
            Harness.Started();
            // Reads the sal.glb that sits next to the plug-in's built assembly.
            string path = Path.Combine(Path.GetDirectoryName(typeof(SalvageStationPlugin).Assembly.Location), "sal.glb");

            GameObject model = SalvageGlb.Load(path, null);

            Assert.Equal("SalvageModel", model.name);
            foreach (string part in new[] { "tripo_part_16", "tripo_part_19", "tripo_part_48" })
            {
                MeshFilter mesh = Harness.Find(model, part).GetComponentInChildren<MeshFilter>();
                // Each of the three named parts has 24 vertices and 36 triangle indices, which is
                // 12 triangles.
                Assert.Equal(24, mesh.sharedMesh.vertexCount);
                Assert.Equal(36, mesh.sharedMesh.triangles.Length);
                // With no template given, the loaded parts use the Custom/StaticObject shader.
                Assert.Equal("Custom/StaticObject", mesh.GetComponent<MeshRenderer>().sharedMaterial.shader.name);
            }
        }

        // A PNG of 2 x 1 pixels.
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAIAAAB7QOjdAAAADUlEQVR4nGP4zwAE/wEHAAH/4iOeWQAAAABJRU5ErkJggg==";

        /// <summary>
        /// Lays out one chunk: its padded length, its type, then the payload rounded up to a
        /// multiple of 4 by (n + 3) &amp; ~3, so 5 bytes become 8 and 24 stay 24.
        /// </summary>
        private static byte[] Chunk(uint type, byte[] payload)
        {
            byte[] padded = new byte[(payload.Length + 3) & ~3];
            payload.CopyTo(padded, 0);
            // The chunk type that Glb uses for the JSON fills its padding with spaces; any other
            // chunk keeps the zero bytes of the new array.
            if (type == 0x4E4F534A)
            {
                Array.Fill(padded, (byte)' ', payload.Length, padded.Length - payload.Length);
            }
            return BitConverter.GetBytes(padded.Length).Concat(BitConverter.GetBytes(type)).Concat(padded).ToArray();
        }

        private static byte[] Glb(string json, byte[] bin)
        {
            byte[] chunks = Chunk(0x4E4F534A, Encoding.UTF8.GetBytes(json)).Concat(bin != null ? Chunk(0x004E4942, bin) : new byte[0]).ToArray();
            // The 12 in the length covers the magic value, the version 2 and the length field
            // itself, so the stored total is the whole file.
            return BitConverter.GetBytes(0x46546C67u).Concat(BitConverter.GetBytes(2)).Concat(BitConverter.GetBytes(12 + chunks.Length)).Concat(chunks).ToArray();
        }

        private static GameObject LoadBytes(byte[] data, Material template = null)
        {
            // Each call writes into a new temporary folder, so files from different calls never
            // overwrite each other.
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "model.glb");
            File.WriteAllBytes(path, data);
            return SalvageGlb.Load(path, template);
        }

        [Fact]
        public void TheLoaderMirrorsZFlipsVSwapsTheWindingAndReadsTheMaterial()
        {
            Harness.Started();
            // These are positions (1,2,3), (0,0,0) and (0,1,0), three normals of (0,0,1), and UVs
            // (0,0), (0.5,0.25) and (1,1).
            float[] floats = { 1f, 2f, 3f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 0.5f, 0.25f, 1f, 1f };
            byte[] png = Convert.FromBase64String(Png);
            // The 24 floats take 96 bytes, then four ushorts take 8. The index view reads only 6
            // of those bytes, so the fourth index just pads the image to start at byte 104.
            byte[] bin = floats.SelectMany(BitConverter.GetBytes).Concat(new ushort[] { 0, 1, 2, 0 }.SelectMany(BitConverter.GetBytes)).Concat(png).ToArray();
            string json = @"{""scenes"":[{""nodes"":[0]}],
                ""nodes"":[{""name"":""parent"",""children"":[1]},
                    {""name"":""child"",""mesh"":0,""translation"":[1,2,3],""rotation"":[0.7071068,0,0,0.7071068],""scale"":[2,3,4]}],
                ""meshes"":[{""primitives"":[{""attributes"":{""POSITION"":0,""NORMAL"":1,""TEXCOORD_0"":2},""indices"":3,""material"":0}]}],
                ""materials"":[{""name"":""paint"",""pbrMetallicRoughness"":{""baseColorFactor"":[0.2,0.4,0.6,1],""metallicFactor"":0.9,""roughnessFactor"":0.7,""baseColorTexture"":{""index"":0}}}],
                ""textures"":[{""source"":0}], ""images"":[{""bufferView"":4}],
                ""accessors"":[{""bufferView"":0,""count"":3,""componentType"":5126},{""bufferView"":1,""count"":3,""componentType"":5126},
                    {""bufferView"":2,""count"":3,""componentType"":5126},{""bufferView"":3,""count"":3,""componentType"":5123}],
                ""bufferViews"":[{""byteOffset"":0,""byteLength"":36},{""byteOffset"":36,""byteLength"":36},{""byteOffset"":72,""byteLength"":24},
                    {""byteOffset"":96,""byteLength"":6},{""byteOffset"":104,""byteLength"":" + png.Length + @"}]}";
            Material template = new Material(Shader.Find("Custom/Piece"));

            GameObject model = LoadBytes(Glb(json, bin), template);

            Transform child = Harness.Find(model, "child");
            Assert.Same(Harness.Find(model, "parent"), child.parent);
            // Only z changes sign: translation (1,2,3) becomes (1,2,-3).
            Assert.Equal((1f, 2f, -3f), (child.localPosition.x, child.localPosition.y, child.localPosition.z));
            // The rotation is 90 degrees about X. It turns up into +z in the file's axes, so after
            // the mirror up lands on -z.
            Near(-1f, (child.localRotation * Vector3.up).z);
            Assert.Equal((2f, 3f, 4f), (child.localScale.x, child.localScale.y, child.localScale.z));

            Mesh mesh = child.GetComponentInChildren<MeshFilter>().sharedMesh;
            Assert.Equal(new Vector3(1f, 2f, -3f), mesh.vertices[0]);
            Assert.Equal(new Vector3(0f, 0f, -1f), mesh.normals[2]);
            // V is flipped: (0.5, 0.25) is read as (0.5, 1 - 0.25) = (0.5, 0.75).
            Assert.Equal((0.5f, 0.75f), (mesh.uv[1].x, mesh.uv[1].y));
            // The file's triangle 0,1,2 comes back as 1,0,2; the mirror would turn its faces
            // inside out without this swap.
            Assert.Equal(new[] { 1, 0, 2 }, mesh.triangles);

            Material material = child.GetComponentInChildren<MeshRenderer>().sharedMaterial;
            Assert.Equal("Custom/Piece", material.shader.name);
            // The material is a copy of the template that keeps its shader, so the template itself
            // is left unchanged.
            Assert.NotSame(template, material);
            Assert.Equal((0.2f, 0.4f, 0.6f), (material.color.r, material.color.g, material.color.b));
            Near(0.9f, material.GetFloat("_Metallic"));
            // Glossiness is 1 minus the file's roughness: 1 - 0.7 = 0.3.
            Near(0.3f, material.GetFloat("_Glossiness"));
            Assert.Equal((2, 1), (material.mainTexture.width, material.mainTexture.height));

            // Without a NORMAL attribute the normals come from the triangles, and every node that
            // uses a mesh shows it.
            string shared = @"{""nodes"":[{""name"":""a"",""mesh"":0},{""name"":""b"",""mesh"":0}],
                ""meshes"":[{""primitives"":[{""attributes"":{""POSITION"":0},""indices"":1}]}],
                ""accessors"":[{""bufferView"":0,""count"":3,""componentType"":5126},{""bufferView"":1,""count"":3,""componentType"":5123}],
                ""bufferViews"":[{""byteOffset"":0,""byteLength"":36},{""byteOffset"":96,""byteLength"":6}]}";
            // Reuses the same bin, with views for the positions at byte 0 and the indices at byte
            // 96.
            GameObject twice = LoadBytes(Glb(shared, bin));
            Mesh a = Harness.Find(twice, "a").GetComponentInChildren<MeshFilter>().sharedMesh;
            // After the mirror the corners are (1,2,-3), (0,0,0) and (0,1,0). The cross product of
            // the edges from the origin is (3,0,1), and divided by √10 that is the expected
            // normal.
            Near(new Vector3(0.9486833f, 0f, 0.3162278f), a.normals[1]);
            // Both nodes point at mesh 0 and share one Mesh object.
            Assert.Same(a, Harness.Find(twice, "b").GetComponentInChildren<MeshFilter>().sharedMesh);
        }

        [Fact]
        public void FilesThatAreNotUsableGlbGiveNullAndAWarning()
        {
            Harness.Started();
            byte[] good = Glb(@"{""nodes"":[{""name"":""a""}]}", null);
            byte[] badMagic = (byte[])good.Clone();
            badMagic[0] = (byte)'x';
            byte[] truncated = good.Take(good.Length - 4).ToArray();
            // The total of 28 is the 12-byte header, an 8-byte chunk header and 8 data bytes, so
            // the file holds only a chunk of the BIN type.
            byte[] binOnly = BitConverter.GetBytes(0x46546C67u).Concat(BitConverter.GetBytes(2)).Concat(BitConverter.GetBytes(28)).Concat(Chunk(0x004E4942, new byte[8])).ToArray();

            Assert.NotNull(LoadBytes(good));
            Assert.Null(SalvageGlb.Load("/nowhere/sal.glb", null));
            Assert.Contains("model file not found", Harness.Log);
            Assert.Null(LoadBytes(badMagic));
            Assert.Contains("is not a GLB file (bad magic)", Harness.Log);
            // 19 bytes is one short of the 20 that a header and one chunk header take together.
            Assert.Null(LoadBytes(good.Take(19).ToArray()));
            Assert.Contains("is not a GLB file (too short)", Harness.Log);
            Assert.Null(LoadBytes(binOnly));
            Assert.Null(LoadBytes(truncated));
            // The log keeps growing through this test. Dropping 4 bytes makes the JSON chunk's
            // stated length run past the end of the file, so the truncated file and the file with
            // only a BIN chunk each log this warning once.
            Assert.Equal(2, Harness.Log.Split('\n').Count(l => l.Contains("no JSON chunk found in GLB")));
        }
    }
}
