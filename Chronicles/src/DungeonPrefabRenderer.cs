/*
 * Merges dungeon prefab meshes into batches keyed by mesh, tinted material, submesh and a 24-unit
 * XZ sector, then draws those batches whenever a camera is about to cull. Add flattens a prefab's
 * enabled mesh renderers into per-instance matrices and grows each batch's world-space box. Draw
 * culls whole batches by frustum and distance, then issues instanced draws in pages of 1023
 * matrices, or one draw per matrix when instancing is unavailable. The tinted material copies
 * belong to this component and are destroyed with it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Chronicles
{
    public sealed class DungeonPrefabRenderer : MonoBehaviour
    {
        sealed class Batch
        {
            public Mesh mesh;
            public Material material;
            public int submesh;
            public Bounds bounds;
            public readonly List<Matrix4x4> matrices = new();
        }

        /// <summary>
        /// The last two ints are the sector indexes floor(x/24) and floor(z/24) of the piece's
        /// position passed to Add, not of each child mesh.
        /// </summary>
        readonly Dictionary<(Mesh, Material, int, int, int), Batch> batches = new();
        /// <summary>
        /// Reused on every Draw call instead of being reallocated.
        /// </summary>
        readonly Plane[] planes = new Plane[6];
        /// <summary>
        /// One tinted copy per source material. The tint uses region as it is when the copy is
        /// first made, so changing region later does not retint existing copies.
        /// </summary>
        readonly Dictionary<Material, Material> themed = new();
        /// <summary>
        /// 1023 is the most instances Graphics.DrawMeshInstanced accepts in one call.
        /// </summary>
        readonly Matrix4x4[] page = new Matrix4x4[1023];
        public int region;

        /// <summary>
        /// Counts Add calls, not instances or batches.
        /// </summary>
        public int PieceCount { get; private set; }
        public int BatchCount => batches.Count;

        // Toda pieza de un dungeon queda fusionada por malla/material y sector.
        // Después se dibujan con GPU instancing en paginas de 1023 instancias, sin
        // crear GameObjects, MeshRenderers ni colliders por habitación.
        public void Add(GameObject prefab, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            if (prefab == null) throw new System.InvalidOperationException("Falta una pieza del paquete de dungeons.");
            // Combines the requested scale with the prefab root's own local scale.
            var root = Matrix4x4.TRS(position, rotation, Vector3.Scale(scale, prefab.transform.localScale));
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                var mesh = filter.sharedMesh;
                if (renderer == null || mesh == null || !renderer.enabled) continue;
                // Strips the prefab root's own placement so that each child keeps its pose
                // relative to the root, then places it with root.
                var matrix = root * prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                var materials = renderer.sharedMaterials;
                // Submeshes without a material slot, and material slots beyond the submesh count,
                // are skipped.
                for (var submesh = 0; submesh < mesh.subMeshCount && submesh < materials.Length; submesh++)
                {
                    var source = materials[submesh];
                    if (source == null) continue;
                    if (!themed.TryGetValue(source, out var material))
                    {
                        material = new Material(source) { name = source.name + " · región " + region, enableInstancing = true };
                        // Multiplies the source colour by a per-region factor, Karakoram and
                        // Taklamakan each having their own and all other regions sharing a third.
                        // Channels above 1 brighten the colour.
                        material.color = source.color * (region == WorldContent.Karakoram ? new Color(.82f, .98f, 1.16f) : region == WorldContent.Taklamakan ? new Color(1.18f, 1.01f, .78f) : new Color(1.04f, 1.04f, 1.09f));
                        themed[source] = material;
                    }
                    // For example, a piece at x = 50, z = -10 lands in sector (2, -1).
                    var key = (mesh, material, submesh, Mathf.FloorToInt(position.x / 24f), Mathf.FloorToInt(position.z / 24f));
                    if (!batches.TryGetValue(key, out var batch))
                        batches[key] = batch = new Batch { mesh = mesh, material = material, submesh = submesh,
                            bounds = new Bounds(matrix.MultiplyPoint3x4(mesh.bounds.center), Vector3.zero) };
                    var meshBounds = mesh.bounds;
                    // Bits 0, 1 and 2 of corner choose the sign on x, y and z, so all eight
                    // corners of the mesh box are transformed. This keeps the box correct under
                    // rotation.
                    for (var corner = 0; corner < 8; corner++)
                        batch.bounds.Encapsulate(matrix.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents,
                            new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
                    batch.matrices.Add(matrix);
                }
            }
            PieceCount++;
        }

        /// <summary>
        /// Drawing is tied to the enabled state; OnDisable unsubscribes, so a disabled component
        /// stops drawing.
        /// </summary>
        void OnEnable() => Camera.onPreCull += Draw;
        void OnDisable() => Camera.onPreCull -= Draw;
        void OnDestroy()
        {
            // Only the copies made in Add are destroyed. The source materials are left alone.
            foreach (var material in themed.Values) Destroy(material);
        }

        void Draw(Camera camera)
        {
            if (!isActiveAndEnabled || camera == null || camera.cameraType == CameraType.Preview) return;
            // Skips cameras whose culling mask excludes this GameObject's layer.
            if ((camera.cullingMask & (1 << gameObject.layer)) == 0) return;
            GeometryUtility.CalculateFrustumPlanes(camera, planes);
            var instancing = SystemInfo.supportsInstancing;
            foreach (var batch in batches.Values)
            {
                if (!GeometryUtility.TestPlanesAABB(planes, batch.bounds)) continue;
                // Perspective cameras skip batches whose nearest point is more than 160 units
                // away. Orthographic cameras get no distance cut.
                if (!camera.orthographic && batch.bounds.SqrDistance(camera.transform.position) > 160f * 160f) continue;
                if (instancing && batch.material.enableInstancing)
                {
                    // For example, 2500 matrices are drawn as pages of 1023, 1023 and 454.
                    for (var first = 0; first < batch.matrices.Count; first += 1023)
                    {
                        var count = Mathf.Min(1023, batch.matrices.Count - first);
                        batch.matrices.CopyTo(first, page, 0, count);
                        // Instances cast no shadows but receive them, and use blended light
                        // probes.
                        Graphics.DrawMeshInstanced(batch.mesh, batch.submesh, batch.material, page, count,
                            null, ShadowCastingMode.Off, true, gameObject.layer, camera, LightProbeUsage.BlendProbes);
                    }
                }
                else
                    foreach (var matrix in batch.matrices)
                        Graphics.DrawMesh(batch.mesh, matrix, batch.material, gameObject.layer, camera, batch.submesh, null, false, true, false);
            }
        }
    }
}
