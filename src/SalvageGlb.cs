/*
 * Reads a binary glTF file from disk, splits it into its JSON and binary chunks, and builds a
 * Unity GameObject tree from them. Load reads the bytes and hands them to ParseGLB, which checks
 * the header and walks the chunks. ParseGLTF then deserializes the JSON into the private data
 * classes, builds one object per mesh with a child per primitive, and arranges those under node
 * objects whose scene roots go under one "SalvageModel" root. The accessor readers pull positions,
 * normals, UVs and indices out of the binary chunk, mirroring Z to suit Unity. The material
 * helpers clone a template material or fall back to a shader looked up by name.
 */
using Jotunn;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace SalvageStation
{
    /// <summary>
    /// Loads a .glb (binary glTF) model from disk and converts it into Unity objects at runtime.
    ///
    /// Coordinate conversion glTF -> Unity:
    ///   - Vertices: flip Z (x, y, -z)
    ///   - Normals: same flip
    ///   - Triangle winding: swap first two indices per triangle so front faces match
    /// </summary>
    public static class SalvageGlb
    {
        /// <summary>
        /// Set the first time CreateBaseMaterial finds no usable shader, so the magenta warning is
        /// logged at most once per process; nothing resets it.
        /// </summary>
        private static bool s_warnedShader;

        /// <param name="template">Optional material from a vanilla prefab to borrow
        /// its shader and property types from.</param>
        public static GameObject Load(string glbPath, Material template)
        {
            // A null or empty path, or a missing file, gives a warning and a null result, so
            // callers must handle null instead of catching exceptions.
            if(string.IsNullOrEmpty(glbPath) || !File.Exists(glbPath))
            {
                Logger.LogWarning("Salvage Station: model file not found: " + glbPath);
                return null;
            }

            Logger.LogInfo("Salvage Station: loading model: " + glbPath);
            byte[] data;
            // Read errors such as a locked or unreadable file are caught here, so Load reports
            // failure only by returning null.
            try
            {
                data = File.ReadAllBytes(glbPath);
            }
            catch(Exception e)
            {
                Logger.LogError("Salvage Station: could not read model file: " + e.Message);
                return null;
            }
            // The path goes along only so ParseGLB can name the file in its log messages.
            return ParseGLB(data, template, glbPath);
        }

        /// <summary>
        /// Checks the header and collects the JSON and BIN chunk payloads; 20 bytes is the 12-byte
        /// header plus one 8-byte chunk header, the least that can hold a chunk.
        /// </summary>
        private static GameObject ParseGLB(byte[] data, Material template, string path)
        {
            // --- GLB HEADER (12 bytes) ---
            // magic 'glTF' (0x46546C67), version, total length
            if(data == null || data.Length < 20)
            {
                Logger.LogWarning("Salvage Station: '" + path + "' is not a GLB file (too short).");
                return null;
            }
            uint magic = BitConverter.ToUInt32(data, 0);
            if(magic != 0x46546C67)
            {
                Logger.LogWarning("Salvage Station: '" + path + "' is not a GLB file (bad magic).");
                return null;
            }
            // The version is only logged, never checked, so files of any version go on to be
            // parsed.
            uint version = BitConverter.ToUInt32(data, 4);
            // The logged length is the array length; the total length stored in the header is
            // never read.
            Logger.LogInfo("Salvage Station: GLB version " + version + ", total length " + data.Length);

            // --- PARSE CHUNKS ---
            int pos = 12;
            string jsonStr = null;
            byte[] binData = null;

            // Each chunk starts with an 8-byte header of length then type, followed by its
            // payload; the loop ends once fewer than 8 bytes remain.
            while(pos + 8 <= data.Length)
            {
                uint chunkLen = BitConverter.ToUInt32(data, pos);
                uint chunkType = BitConverter.ToUInt32(data, pos + 4);
                pos += 8;
                // A chunk that claims more bytes than remain ends the walk, but chunks read
                // earlier are kept, so a truncated file whose JSON chunk is intact still gets
                // parsed.
                if((int)chunkLen > data.Length - pos)
                {
                    break;
                }

                // If the file holds several JSON or BIN chunks, the last of each wins; chunks of
                // any other type are skipped by their length.
                if(chunkType == 0x4E4F534A) // JSON
                {
                    jsonStr = System.Text.Encoding.UTF8.GetString(data, pos, (int)chunkLen);
                }
                else if(chunkType == 0x004E4942) // BIN\0
                {
                    binData = new byte[chunkLen];
                    Buffer.BlockCopy(data, pos, binData, 0, (int)chunkLen);
                }

                pos += (int)chunkLen;
                // Rounds up to the next multiple of 4: for example, a payload starting at 20 with
                // length 13 ends at 33, and the next chunk header is read at 36.
                pos = (pos + 3) & ~3; // GLB chunks are 4-byte aligned.
            }

            if(string.IsNullOrEmpty(jsonStr))
            {
                Logger.LogWarning("Salvage Station: no JSON chunk found in GLB.");
                return null;
            }
            // binData stays null when the file has no BIN chunk.
            return ParseGLTF(jsonStr, binData, template);
        }

        /// <summary>
        /// Builds the whole object tree under a new "SalvageModel" root. Any exception while
        /// building is logged, destroys the root and turns the result into null.
        /// </summary>
        private static GameObject ParseGLTF(string json, byte[] binData, Material template)
        {
            // --- DESERIALIZE GLTF ---
            GameObject root = new GameObject("SalvageModel");
            GLTFRoot gltf;
            GLTFAccessor[] accessors;
            GLTFMesh[] meshes;
            GLTFMaterial[] materials;
            GLTFNode[] nodes;
            GLTFTexture[] textures;
            GLTFImage[] images;
            GLTFBufferView[] bufferViews;
            Dictionary<int, Texture2D> texCache;

            try
            {
                // Newtonsoft binds JSON members to the public fields by name, and members absent
                // from the JSON keep the field initializers; malformed JSON throws and is handled
                // by the catch at the bottom.
                gltf = JsonConvert.DeserializeObject<GLTFRoot>(json);
                if(gltf == null)
                {
                    Logger.LogWarning("Salvage Station: failed to parse GLTF JSON.");
                    UnityEngine.Object.Destroy(root);
                    return null;
                }

                Logger.LogInfo("Salvage Station: GLTF " +
                    (gltf.meshes != null ? gltf.meshes.Length : 0) + " meshes, " +
                    (gltf.nodes != null ? gltf.nodes.Length : 0) + " nodes, " +
                    (gltf.materials != null ? gltf.materials.Length : 0) + " materials.");

                // Absent top-level arrays become empty ones, so the later index range checks
                // compare against a Length of 0 instead of needing null checks.
                bufferViews = gltf.bufferViews ?? new GLTFBufferView[0];
                accessors = gltf.accessors ?? new GLTFAccessor[0];
                meshes = gltf.meshes ?? new GLTFMesh[0];
                materials = gltf.materials ?? new GLTFMaterial[0];
                nodes = gltf.nodes ?? new GLTFNode[0];
                textures = gltf.textures ?? new GLTFTexture[0];
                images = gltf.images ?? new GLTFImage[0];

                // Keyed by image index, so an image used by several materials is decoded once and
                // all of them share the same Texture2D.
                texCache = new Dictionary<int, Texture2D>();
                // Turns an image index into a texture, or null when the index or its bufferView is
                // out of range, the slice runs past the binary chunk, or the bytes do not decode;
                // failures are not cached, so they are retried on each call.
                Func<int, Texture2D> getImageTexture = (imageIndex) =>
                {
                    if(imageIndex < 0 || imageIndex >= images.Length)
                    {
                        return null;
                    }
                    Texture2D cached;
                    if(texCache.TryGetValue(imageIndex, out cached))
                    {
                        return cached;
                    }
                    GLTFImage img = images[imageIndex];
                    // Only images embedded in a bufferView are supported; an image given by uri
                    // keeps bufferView at -1 and yields null.
                    if(img.bufferView < 0 || img.bufferView >= bufferViews.Length)
                    {
                        return null;
                    }
                    GLTFBufferView bv = bufferViews[img.bufferView];
                    // For example, a view at offset 100 with length 50 needs at least 150 bytes in
                    // the binary chunk.
                    if(bv.byteOffset + bv.byteLength > binData.Length)
                    {
                        return null;
                    }
                    byte[] bytes = new byte[bv.byteLength];
                    Buffer.BlockCopy(binData, bv.byteOffset, bytes, 0, bv.byteLength);
                    // The 2x2 size is a placeholder; LoadImage replaces the size and format with
                    // those of the decoded PNG or JPEG data.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if(!tex.LoadImage(bytes))
                    {
                        // A texture that failed to decode is destroyed so it does not linger as an
                        // orphan object.
                        UnityEngine.Object.Destroy(tex);
                        return null;
                    }
                    tex.name = !string.IsNullOrEmpty(img.name) ? img.name : "img_" + imageIndex;
                    texCache[imageIndex] = tex;
                    return tex;
                };

                // ==========================================
                // BUILD INDIVIDUAL MESH BODIES
                // ==========================================
                Dictionary<int, GameObject> meshGameObjects = new Dictionary<int, GameObject>();
                // The first node that refers to each mesh supplies its display name; later nodes
                // with the same mesh are ignored by the ContainsKey check.
                Dictionary<int, string> meshNamesFromNodes = new Dictionary<int, string>();
                if(nodes != null)
                {
                    for(int i = 0; i < nodes.Length; i++)
                    {
                        GLTFNode node = nodes[i];
                        if(node != null && node.mesh >= 0 && !meshNamesFromNodes.ContainsKey(node.mesh))
                        {
                            meshNamesFromNodes[node.mesh] = node.name;
                        }
                    }
                }

                // A mesh with no primitives gets no object and no entry in meshGameObjects, so
                // nodes that point at it carry no geometry.
                for(int mi = 0; mi < meshes.Length; mi++)
                {
                    GLTFMesh mesh = meshes[mi];
                    if(mesh == null || mesh.primitives == null || mesh.primitives.Length == 0)
                    {
                        continue;
                    }

                    string meshName;
                    string nodeName;
                    // Name order is node name, then mesh name, then index: mesh 2 used by node
                    // "Hull" becomes "Hull"; with no node name but mesh name "Plate" it is
                    // "Plate"; with neither it is "Mesh_2".
                    meshName = (meshNamesFromNodes.TryGetValue(mi, out nodeName) && !string.IsNullOrEmpty(nodeName)) ? nodeName : (!string.IsNullOrEmpty(mesh.name) ? mesh.name : "Mesh_" + mi);
                    GameObject meshRoot = new GameObject(meshName);
                    // Passing false keeps the identity local transform instead of converting it to
                    // keep a world position.
                    meshRoot.transform.SetParent(root.transform, false);

                    for(int pi = 0; pi < mesh.primitives.Length; pi++)
                    {
                        GLTFPrimitive prim = mesh.primitives[pi];
                        if(prim == null)
                        {
                            continue;
                        }

                        // Each primitive becomes its own child with its own filter, renderer and
                        // mesh, named such as "Hull_p0", so a primitive maps to exactly one Unity
                        // submesh.
                        GameObject subMesh = new GameObject(meshName + "_p" + pi);
                        subMesh.transform.SetParent(meshRoot.transform, false);

                        MeshFilter mf = subMesh.AddComponent<MeshFilter>();
                        MeshRenderer mr = subMesh.AddComponent<MeshRenderer>();

                        Mesh unityMesh = new Mesh();
                        // 32-bit indices let a single primitive go past 65535 vertices.
                        unityMesh.indexFormat = IndexFormat.UInt32;
                        // Unlike the object name, the asset name ignores the node name: mesh
                        // "Plate", primitive 0 gives "Plate_0".
                        unityMesh.name = (mesh.name ?? "Mesh_" + mi) + "_" + pi;

                        // Read vertices
                        if(prim.attributes != null && prim.attributes.POSITION >= 0 && prim.attributes.POSITION < accessors.Length)
                        {
                            // Vertices are set before the triangles because Unity checks triangle
                            // indices against the current vertex count when they are assigned.
                            unityMesh.vertices = ReadVec3Accessor(accessors[prim.attributes.POSITION], bufferViews, binData);
                        }

                        // Read UVs
                        if(prim.attributes != null && prim.attributes.TEXCOORD_0 >= 0 && prim.attributes.TEXCOORD_0 < accessors.Length)
                        {
                            // UVs are read as float pairs; their count comes from the accessor, so
                            // it matches the vertices only when both accessors have the same
                            // count.
                            unityMesh.uv = ReadVec2Accessor(accessors[prim.attributes.TEXCOORD_0], bufferViews, binData);
                        }

                        // Read indices
                        if(prim.indices >= 0 && prim.indices < accessors.Length)
                        {
                            // Without an index accessor the mesh has vertices but no triangles, so
                            // nothing is drawn for that primitive.
                            int[] idxs = ReadIndicesAccessor(accessors[prim.indices], bufferViews, binData);
                            if(idxs != null)
                            {
                                // Flip winding: swap first two indices per triangle so front faces match Unity.
                                for(int i = 0; i + 2 < idxs.Length; i += 3)
                                {
                                    int tmp = idxs[i];
                                    idxs[i] = idxs[i + 1];
                                    idxs[i + 1] = tmp;
                                }
                                unityMesh.triangles = idxs;
                            }
                        }

                        // Read normals last: RecalculateNormals needs the triangles.
                        if(prim.attributes != null && prim.attributes.NORMAL >= 0 && prim.attributes.NORMAL < accessors.Length)
                        {
                            // Stored normals get the same Z flip as positions, so they stay
                            // aligned with the mirrored geometry.
                            unityMesh.normals = ReadVec3Accessor(accessors[prim.attributes.NORMAL], bufferViews, binData);
                        }
                        else
                        {
                            // RecalculateNormals derives normals from the triangles, which is why
                            // this step comes after the index step.
                            unityMesh.RecalculateNormals();
                        }

                        // Add vertex colors (white) so the shader is happy
                        int vc = unityMesh.vertexCount;
                        if(vc > 0)
                        {
                            Color[] colors = new Color[vc];
                            for(int c = 0; c < vc; c++)
                            {
                                colors[c] = Color.white;
                            }
                            unityMesh.colors = colors;
                        }

                        // Bounds are recomputed after all vertex data is set so the renderer
                        // bounds used in the summary below match the geometry.
                        unityMesh.RecalculateBounds();
                        mf.mesh = unityMesh;

                        // Assign material from glTF
                        if(prim.material >= 0 && prim.material < materials.Length)
                        {
                            GLTFMaterial gltfMat = materials[prim.material];
                            Texture2D baseTex = null;
                            // Stays -1 when the material has no PBR block or no base colour
                            // texture, in which case the material is built without a texture.
                            int baseTexIndex = gltfMat.pbrMetallicRoughness != null && gltfMat.pbrMetallicRoughness.baseColorTexture != null
                                ? gltfMat.pbrMetallicRoughness.baseColorTexture.index : -1;
                            if(baseTexIndex >= 0 && baseTexIndex < textures.Length)
                            {
                                baseTex = getImageTexture(textures[baseTexIndex].source);
                            }
                            // Each primitive gets its own new Material even when several
                            // primitives share one glTF material; only the textures are shared
                            // through texCache.
                            mr.sharedMaterials = CreateMaterial(gltfMat, template, baseTex);
                        }
                        else
                        {
                            // A primitive with no valid material index gets the plain base
                            // material built from the template or the shader fallback.
                            mr.sharedMaterial = CreateFallbackMaterial(template);
                        }
                    }

                    // Mesh roots sit under root until the node pass below moves them under the
                    // nodes that use them.
                    meshGameObjects[mi] = meshRoot;
                }

                // ==========================================
                // BUILD NODE HIERARCHY
                // ==========================================
                if(nodes.Length > 0)
                {
                    // All node objects are created first so that child indices pointing forward or
                    // backward in the array already have an object to parent.
                    GameObject[] nodeObjects = new GameObject[nodes.Length];
                    for(int i = 0; i < nodes.Length; i++)
                    {
                        nodeObjects[i] = new GameObject(!string.IsNullOrEmpty(nodes[i].name) ? nodes[i].name : "Node_" + i);
                    }

                    for(int i = 0; i < nodes.Length; i++)
                    {
                        GLTFNode node = nodes[i];
                        GameObject go = nodeObjects[i];

                        // Apply transform
                        // glTF: rotation = (x, y, z, w), Unity: (x, y, -z, -w)  -- flip Z and W
                        if(node.translation != null && node.translation.Length == 3)
                        {
                            // Translation gets the same Z negation as vertex positions; scale is
                            // copied unchanged.
                            go.transform.localPosition = new Vector3(node.translation[0], node.translation[1], -node.translation[2]);
                        }
                        if(node.rotation != null && node.rotation.Length == 4)
                        {
                            // Mirroring Z in a quaternion negates z and w; the identity (0,0,0,1)
                            // becomes (0,0,0,-1), which is the same rotation.
                            go.transform.localRotation = new Quaternion(node.rotation[0], node.rotation[1], -node.rotation[2], -node.rotation[3]);
                        }
                        if(node.scale != null && node.scale.Length == 3)
                        {
                            go.transform.localScale = new Vector3(node.scale[0], node.scale[1], node.scale[2]);
                        }

                        // Parent mesh if any
                        GameObject meshGo;
                        // The first node that references a mesh takes its object. Later nodes that
                        // reference the same mesh get a copy, which shares the mesh and materials.
                        if(node.mesh >= 0 && node.mesh < meshes.Length && meshGameObjects.TryGetValue(node.mesh, out meshGo))
                        {
                            // A mesh root still under root has not been claimed yet; once the
                            // first node moves it, its parent is no longer root and later nodes
                            // get an Instantiate copy, which Unity names with a "(Clone)" suffix.
                            if(meshGo.transform.parent != root.transform)
                            {
                                meshGo = UnityEngine.Object.Instantiate(meshGo);
                            }
                            meshGo.transform.SetParent(go.transform, false);
                        }

                        // Parent children
                        if(node.children != null)
                        {
                            for(int ci = 0; ci < node.children.Length; ci++)
                            {
                                int childIdx = node.children[ci];
                                if(childIdx >= 0 && childIdx < nodeObjects.Length)
                                {
                                    // Passing false keeps each child's local transform, so the
                                    // order nodes are visited does not matter; a child listed by
                                    // several parents ends up under the last one visited.
                                    nodeObjects[childIdx].transform.SetParent(go.transform, false);
                                }
                            }
                        }
                    }

                    // Find scene root nodes and parent them to the main root
                    bool attachedSceneNode = false;
                    // Only the first scene holding at least one valid node index is used; its
                    // listed nodes go under root, and nodes outside that scene's tree remain
                    // separate top-level objects.
                    if(gltf.scenes != null)
                    {
                        for(int si = 0; si < gltf.scenes.Length && !attachedSceneNode; si++)
                        {
                            GLTFScene scene = gltf.scenes[si];
                            if(scene != null && scene.nodes != null)
                            {
                                for(int ni = 0; ni < scene.nodes.Length; ni++)
                                {
                                    int ri = scene.nodes[ni];
                                    if(ri >= 0 && ri < nodeObjects.Length)
                                    {
                                        nodeObjects[ri].transform.SetParent(root.transform, false);
                                        attachedSceneNode = true;
                                    }
                                }
                            }
                        }
                    }

                    // With no usable scene, every node object that no other node adopted becomes a
                    // child of root.
                    if(!attachedSceneNode)
                    {
                        for(int i = 0; i < nodeObjects.Length; i++)
                        {
                            if(nodeObjects[i].transform.parent == null)
                            {
                                nodeObjects[i].transform.SetParent(root.transform, false);
                            }
                        }
                    }
                }
                else
                {
                    // With no nodes, the mesh roots keep their place under root and get no node
                    // transforms.
                    foreach(GameObject mg in meshGameObjects.Values)
                    {
                        mg.transform.SetParent(root.transform, false);
                    }
                }

                // ==========================================
                // LOG A RENDERER, MATERIAL AND BOUNDS SUMMARY
                // ==========================================
                int totalMats = 0;
                // Passing true includes inactive objects in the count.
                MeshRenderer[] allMrs = root.GetComponentsInChildren<MeshRenderer>(true);
                for(int i = 0; i < allMrs.Length; i++)
                {
                    // Each renderer holds one material per primitive, so this total equals the
                    // primitive count the log line reports.
                    totalMats += allMrs[i].sharedMaterials != null ? allMrs[i].sharedMaterials.Length : 0;
                }

                // Bounding box of the whole model (world space).
                Bounds modelBounds = new Bounds();
                bool boundsSet = false;
                Renderer[] allRenderers = root.GetComponentsInChildren<Renderer>(true);
                for(int i = 0; i < allRenderers.Length; i++)
                {
                    Bounds b = allRenderers[i].bounds;
                    // Renderers with nearly empty bounds are skipped: a squared size under 0.0001
                    // means a diagonal shorter than 0.01.
                    if(b.size.sqrMagnitude < 0.0001f) continue;
                    // The first non-empty renderer seeds the box, so the default zero-sized Bounds
                    // at the origin is never merged into the result.
                    if(!boundsSet) { modelBounds = allRenderers[i].bounds; boundsSet = true; }
                    else modelBounds.Encapsulate(allRenderers[i].bounds);
                }
                Logger.LogInfo("Salvage Station: model ready - " + allMrs.Length + " renderers, " + totalMats + " primitives, bounds " +
                    (boundsSet ? (modelBounds.size.x.ToString("0.##") + " x " + modelBounds.size.y.ToString("0.##") + " x " + modelBounds.size.z.ToString("0.##")) : "none"));

                return root;
            }
            catch(Exception e)
            {
                // Any exception while building, including a bad index or a null entry, lands here;
                // the full exception text is logged and root with its children is destroyed.
                Logger.LogError("Salvage Station: error parsing GLTF: " + e.ToString());
                UnityEngine.Object.Destroy(root);
                return null;
            }
        }


        // ==========================================
        // ACCESSOR READING
        // ==========================================
        private static Vector3[] ReadVec3Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            // Returns null for an absent accessor, a bufferView index out of range or a
            // non-positive count; the accessor's type and componentType are not consulted, so data
            // is always read as float triples.
            if(accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length || accessor.count <= 0)
            {
                return null;
            }
            GLTFBufferView bv = bufferViews[accessor.bufferView];
            // The view offset and the accessor offset add up: a view at 64 with an accessor offset
            // of 12 starts reading at byte 76.
            int offset = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            // A stride of 0 means tightly packed; an interleaved view with a stride of 32 reads
            // each position from the start of every 32-byte record.
            int stride = bv.byteStride > 0 ? bv.byteStride : 12; // vec3 = 3 floats = 12 bytes
            Vector3[] verts = new Vector3[count];
            for(int i = 0; i < count; i++)
            {
                int p = offset + i * stride;
                // An element that would run past the binary chunk stays Vector3.zero instead of
                // throwing.
                if(p + 12 <= binData.Length)
                {
                    float x = BitConverter.ToSingle(binData, p);
                    float y = BitConverter.ToSingle(binData, p + 4);
                    float z = BitConverter.ToSingle(binData, p + 8);
                    verts[i] = new Vector3(x, y, -z); // flip Z
                }
            }
            return verts;
        }

        private static Vector2[] ReadVec2Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if(accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length || accessor.count <= 0)
            {
                return null;
            }
            GLTFBufferView bv = bufferViews[accessor.bufferView];
            int offset = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            // Same offset and stride rules as ReadVec3Accessor, with 8 bytes per packed element.
            int stride = bv.byteStride > 0 ? bv.byteStride : 8; // vec2 = 2 floats = 8 bytes
            Vector2[] arr = new Vector2[count];
            for(int i = 0; i < count; i++)
            {
                int p = offset + i * stride;
                if(p + 8 <= binData.Length)
                {
                    float u = BitConverter.ToSingle(binData, p);
                    float v = BitConverter.ToSingle(binData, p + 4);
                    // For example, v = 0.25 becomes 0.75.
                    arr[i] = new Vector2(u, 1.0f - v); // Flip V: glTF top-left origin -> Unity bottom-left origin
                }
            }
            return arr;
        }

        private static int[] ReadIndicesAccessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if(accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length || accessor.count <= 0)
            {
                return null;
            }
            GLTFBufferView bv = bufferViews[accessor.bufferView];
            int offset = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            // An unrecognised componentType falls through every branch and leaves the array all
            // zeros.
            int[] indices = new int[count];

            if(accessor.componentType == 5125) // UNSIGNED_INT
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 4;
                for(int i = 0; i < count; i++)
                {
                    int p = offset + i * stride;
                    if(p + 4 <= binData.Length)
                    {
                        // Read as signed int; values above int.MaxValue would turn negative.
                        indices[i] = BitConverter.ToInt32(binData, p);
                    }
                }
            }
            else if(accessor.componentType == 5123) // UNSIGNED_SHORT
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 2;
                for(int i = 0; i < count; i++)
                {
                    int p = offset + i * stride;
                    if(p + 2 <= binData.Length)
                    {
                        // Unsigned 16-bit values are widened to int, so values up to 65535 keep
                        // their value.
                        indices[i] = BitConverter.ToUInt16(binData, p);
                    }
                }
            }
            else if(accessor.componentType == 5121) // UNSIGNED_BYTE
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 1;
                for(int i = 0; i < count; i++)
                {
                    int p = offset + i * stride;
                    if(p < binData.Length)
                    {
                        indices[i] = binData[p];
                    }
                }
            }

            return indices;
        }

        // ==========================================
        // MATERIAL CREATION
        // ==========================================
        private static Material[] CreateMaterial(GLTFMaterial mat, Material template, Texture2D baseTexture)
        {
            // Starts from the template copy or fallback shader, then overrides texture, colour and
            // lighting properties under every common property name the shader exposes, so it works
            // across shaders that name them differently.
            Material m = CreateBaseMaterial(template);
            m.name = !string.IsNullOrEmpty(mat.name) ? mat.name : "SalvageMaterial";

            if(baseTexture != null)
            {
                // mainTexture writes whichever property the shader marks as its main texture; the
                // named slots below cover shaders that use other names.
                m.mainTexture = baseTexture;
                if(m.HasProperty("_MainTex")) { m.SetTexture("_MainTex", baseTexture); }
                if(m.HasProperty("_BaseMap")) { m.SetTexture("_BaseMap", baseTexture); }
                if(m.HasProperty("_Albedo")) { m.SetTexture("_Albedo", baseTexture); }
            }

            // Colour is reset to white so a tint inherited from the template does not carry over;
            // baseColorFactor below overrides it when given.
            m.color = Color.white;
            if(m.HasProperty("_Color")) { m.SetColor("_Color", Color.white); }
            if(m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", Color.white); }

            m.DisableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // 2000 is Unity's Geometry queue, the opaque pass, undoing any transparent queue
            // inherited from the template.
            m.renderQueue = 2000;

            // Diffuse + double-sided: avoids inherited _Metallic/_Glossiness/_Cutoff from the
            // template driving Standard-style lighting on top of glTF flags.
            if(m.HasProperty("_Metallic")) { m.SetFloat("_Metallic", 0f); }
            if(m.HasProperty("_Glossiness")) { m.SetFloat("_Glossiness", 0.15f); }
            if(m.HasProperty("_Cutoff")) { m.SetFloat("_Cutoff", 0f); }
            // A _Cull value of 0 is CullMode.Off, which draws both faces in shaders that read this
            // property.
            if(m.HasProperty("_Cull")) { m.SetFloat("_Cull", 0f); }
            m.DisableKeyword("_ALPHATEST_ON");

            if(mat.pbrMetallicRoughness != null)
            {
                GLTFPBR pbr = mat.pbrMetallicRoughness;
                if(pbr.baseColorFactor != null && pbr.baseColorFactor.Length == 4)
                {
                    // The four factor values are taken as RGBA in order and assigned directly.
                    m.color = new Color(pbr.baseColorFactor[0], pbr.baseColorFactor[1], pbr.baseColorFactor[2], pbr.baseColorFactor[3]);
                }
                // Apply the PBR values given in the glTF
                if(pbr.metallicFactor != null)
                {
                    // metallicFactor is null when the JSON omits it, so only values present in the
                    // file override the 0 set above.
                    m.SetFloat("_Metallic", pbr.metallicFactor.Value);
                }
                if(pbr.roughnessFactor != null)
                {
                    // Roughness maps to glossiness as its complement: roughness 0.3 gives 0.7.
                    m.SetFloat("_Glossiness", 1.0f - pbr.roughnessFactor.Value);
                }
            }

            // One material per array matches the single submesh each primitive produces.
            return new Material[] { m };
        }

        /// <summary>
        /// Used for primitives without a glTF material: the base material as built, with no name,
        /// texture or colour changes.
        /// </summary>
        private static Material CreateFallbackMaterial(Material template)
        {
            return CreateBaseMaterial(template);
        }

        private static Material CreateBaseMaterial(Material template)
        {
            Material m;
            // A template whose shader is an internal error shader is passed over; new
            // Material(template) copies its shader and properties, so the template itself is not
            // changed.
            if(template != null && template.shader != null && template.shader.name.IndexOf("InternalError", StringComparison.Ordinal) < 0)
            {
                m = new Material(template);
            }
            else
            {
                // Use a reliable world-space shader only.
                Shader s = Shader.Find("Custom/StaticObject");
                if(s == null)
                {
                    s = Shader.Find("Standard");
                }
                if(s == null)
                {
                    if(!s_warnedShader)
                    {
                        s_warnedShader = true;
                        Logger.LogWarning("Salvage Station: no usable shader; material will render magenta.");
                    }
                    // Last resort: the error shader, which draws magenta as the warning says.
                    s = Shader.Find("Hidden/InternalErrorShader");
                }
                m = new Material(s);
            }
            return m;
        }

        // ==========================================
        // JSON DATA CLASSES FOR JSONNET DESERIALIZATION
        // ==========================================
        [Serializable]
        private class GLTFRoot
        {
            /// <summary>
            /// Field names match glTF JSON keys exactly, since Newtonsoft binds by name; renaming a
            /// field stops it from being filled.
            /// </summary>
            public GLTFMesh[] meshes;
            public GLTFNode[] nodes;
            public GLTFMaterial[] materials;
            public GLTFAccessor[] accessors;
            public GLTFBufferView[] bufferViews;
            public GLTFImage[] images;
            public GLTFTexture[] textures;
            /// <summary>
            /// Only each scene's root node list is read.
            /// </summary>
            public GLTFScene[] scenes;
        }

        [Serializable]
        private class GLTFMesh
        {
            public string name;
            public GLTFPrimitive[] primitives;
        }

        [Serializable]
        private class GLTFPrimitive
        {
            public GLTFAttributes attributes;
            /// <summary>
            /// A -1 default marks "absent", since an omitted JSON key leaves the initializer and 0
            /// is a valid index.
            /// </summary>
            public int indices = -1;
            public int material = -1;
        }

        [Serializable]
        private class GLTFAttributes
        {
            /// <summary>
            /// Upper-case names match the glTF attribute keys.
            /// </summary>
            public int POSITION = -1;
            public int NORMAL = -1;
            public int TEXCOORD_0 = -1;
        }

        [Serializable]
        private class GLTFNode
        {
            public string name;
            public float[] translation;
            public float[] rotation;
            public float[] scale;
            public int[] children;
            /// <summary>
            /// -1 means the node carries no mesh; the node pass checks mesh &gt;= 0 before using
            /// it.
            /// </summary>
            public int mesh = -1;
        }

        [Serializable]
        private class GLTFMaterial
        {
            public string name;
            public GLTFPBR pbrMetallicRoughness;
            public GLTFTextureInfo normalTexture;
        }

        [Serializable]
        private class GLTFPBR
        {
            public float[] baseColorFactor;
            /// <summary>
            /// Nullable so an omitted factor can be told apart from an explicit 0.
            /// </summary>
            public float? metallicFactor;
            public float? roughnessFactor;
            public GLTFTextureInfo baseColorTexture;
        }

        [Serializable]
        private class GLTFTextureInfo
        {
            public int index = -1;
        }

        [Serializable]
        private class GLTFImage
        {
            public string mimeType;
            public string name;
            public string uri;
            /// <summary>
            /// Stays -1 for images given by uri, which getImageTexture then skips.
            /// </summary>
            public int bufferView = -1;
        }

        [Serializable]
        private class GLTFTexture
        {
            public int source = -1;
        }

        [Serializable]
        private class GLTFAccessor
        {
            public int bufferView;
            public int byteOffset;
            public int componentType;
            public int count;
            public string type;
        }

        [Serializable]
        private class GLTFBufferView
        {
            public int buffer;
            public int byteOffset;
            public int byteLength;
            /// <summary>
            /// 0 when omitted, which the accessor readers treat as tightly packed.
            /// </summary>
            public int byteStride;
        }

        [Serializable]
        private class GLTFScene
        {
            /// <summary>
            /// Indices into the node array of the nodes placed directly under the model root.
            /// </summary>
            public int[] nodes;
        }
    }
}
