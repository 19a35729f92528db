/*
 * Draws a coloured contour around units of three or more stars and scales size and combat stats by
 * star count. Apply walks a unit, its nested units and riders and sets each one's tier; the first
 * non-zero tier builds material copies and a surface list, and Attach appends the mask and fill
 * materials to those renderers. Unreadable multi-submesh meshes are instead drawn through one
 * command buffer that GpuContours shares among attached outlines, which also resizes every outline
 * before the main camera culls. Detach and OnDestroy undo these changes.
 */
using System;
using Landfall.TABS;
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    public sealed class StarOutline : MonoBehaviour
    {
        /// <summary>
        /// One renderer of this unit: Original is its mesh, Owned a prepared copy made only for
        /// readable meshes, and GpuContour marks unreadable meshes with several submeshes.
        /// </summary>
        private sealed class Surface
        {
            public Renderer Renderer;
            public MeshFilter Filter;
            public SkinnedMeshRenderer Skin;
            public Mesh Original;
            public Mesh Owned;
            public bool GpuContour;
            public int SubmeshCount;
        }

        /// <summary>
        /// Static state shared by every outline: one command buffer on the main camera after
        /// forward transparent rendering, and a dirty flag that makes the next pre-cull re-record
        /// it.
        /// </summary>
        private static class GpuContours
        {
            private static global::UnityEngine.Rendering.CommandBuffer buffer;
            private static global::UnityEngine.Camera camera;
            private static bool dirty;
            private static readonly System.Collections.Generic.List<StarOutline> outlines = new System.Collections.Generic.List<StarOutline>();

            internal static void Register(StarOutline outline)
            {
                if (outlines.Contains(outline)) return;
                outlines.Add(outline);
                dirty = true;
                // The buffer and the onPreCull hook are created only on the first registration;
                // duplicates are ignored above.
                if (buffer != null) return;
                buffer = new global::UnityEngine.Rendering.CommandBuffer { name = "Tactics star contours (unreadable meshes)" };
                global::UnityEngine.Camera.onPreCull += BeforeCameraCull;
            }

            internal static void Unregister(StarOutline outline)
            {
                if (!outlines.Remove(outline)) return;
                dirty = true;
                // When the last outline leaves, the hook is removed and the buffer taken off the
                // camera and released, so the next Register starts over.
                if (outlines.Count != 0) return;
                global::UnityEngine.Camera.onPreCull -= BeforeCameraCull;
                if (camera != null && buffer != null) camera.RemoveCommandBuffer(global::UnityEngine.Rendering.CameraEvent.AfterForwardAlpha, buffer);
                camera = null;
                if (buffer != null) buffer.Release();
                buffer = null;
                dirty = false;
            }

            private static void BeforeCameraCull(global::UnityEngine.Camera renderingCamera)
            {
                if (buffer == null) return;
                var mainCamera = global::UnityEngine.Camera.main;
                // Moves the buffer whenever Camera.main changes; other cameras then stop here and
                // get neither width updates nor a re-record.
                if (camera != mainCamera)
                {
                    if (camera != null) camera.RemoveCommandBuffer(global::UnityEngine.Rendering.CameraEvent.AfterForwardAlpha, buffer);
                    camera = mainCamera;
                    if (camera != null) camera.AddCommandBuffer(global::UnityEngine.Rendering.CameraEvent.AfterForwardAlpha, buffer);
                }
                if (renderingCamera != camera) return;
                // Widths refresh on every main-camera cull, while the buffer is rebuilt only after
                // registrations change, with each outline's mask recorded before its fill.
                foreach (var outline in outlines)
                    if (outline != null && outline.attached) outline.UpdateWidth(renderingCamera);
                if (!dirty) return;
                buffer.Clear();
                foreach (var outline in outlines)
                {
                    if (outline == null || !outline.attached) continue;
                    DrawSurfaces(outline, outline.mask);
                    DrawSurfaces(outline, outline.fill);
                }
                dirty = false;
            }

            private static void DrawSurfaces(StarOutline outline, Material material)
            {
                foreach (var surface in outline.surfaces)
                {
                    if (!surface.GpuContour || surface.Renderer == null) continue;
                    for (int submesh = 0; submesh < surface.SubmeshCount; submesh++)
                        buffer.DrawRenderer(surface.Renderer, material, submesh);
                }
            }
        }

        private Material mask;
        private Material fill;
        /// <summary>
        /// tier is 0 when off, otherwise 3 to 5; attached means the materials are on the renderers
        /// and the outline is registered.
        /// </summary>
        private int tier;
        private bool initialized;
        private bool attached;
        /// <summary>
        /// Static, so the missing-shader warning is logged once across all outlines.
        /// </summary>
        private static bool missingMaterialsWarning;
        private float nextPrismaticUpdate;
        private readonly System.Collections.Generic.List<Surface> surfaces = new System.Collections.Generic.List<Surface>();

        /// <summary>
        /// Below three stars existing outlines are only switched off and no component is added; at
        /// three or more the tier is clamped, so 7 stars draws as tier 5.
        /// </summary>
        public static void Apply(Unit root, int stars)
        {
            foreach (var unit in Family(root))
            {
                var outline = unit.GetComponent<StarOutline>();
                if (stars < 3)
                {
                    if (outline != null) outline.SetTier(0);
                    continue;
                }
                if (outline == null) outline = unit.gameObject.AddComponent<StarOutline>();
                outline.SetTier(Mathf.Clamp(stars, 3, 5));
            }
        }

        public static void Clear(Unit root)
        {
            foreach (var unit in Family(root))
            {
                var outline = unit.GetComponent<StarOutline>();
                if (outline != null) outline.SetTier(0);
            }
        }

        /// <summary>
        /// Breadth-first walk over the root, every Unit beneath it including inactive ones, and its
        /// riders' units; the visited set yields each unit once even when reached by several paths.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Unit> Family(Unit root)
        {
            var visited = new System.Collections.Generic.HashSet<Unit>();
            var pending = new System.Collections.Generic.Queue<Unit>();
            if (root != null) pending.Enqueue(root);
            while (pending.Count > 0)
            {
                var unit = pending.Dequeue();
                if (unit == null || !visited.Add(unit)) continue;
                yield return unit;
                foreach (var child in unit.GetComponentsInChildren<Unit>(true))
                    if (child != unit) pending.Enqueue(child);
                var holder = unit.GetComponent<RiderHolder>();
                if (holder != null && holder.riders != null)
                    foreach (var rider in holder.riders)
                    {
                        if (rider == null) continue;
                        var riderUnit = rider.GetComponent<Unit>();
                        if (riderUnit != null) pending.Enqueue(riderUnit);
                    }
            }
        }

        private void SetTier(int value)
        {
            // Turning off keeps the materials and surfaces for later reuse.
            if (value == 0) { tier = 0; enabled = false; Detach(); return; }
            // If Initialize fails, initialized stays false, so each later call retries while the
            // warning appears only once.
            if (!initialized && !Initialize()) return;
            if (tier != value)
            {
                tier = value;
                // Colour is set only when the tier changes, and the width stays 0 until the next
                // pre-cull computes it.
                fill.SetColor("_OutlineColor", ContourColor(tier, Time.unscaledTime * 0.18f));
                fill.SetFloat("_OutlineWidth", 0f);
            }
            enabled = true;
            if (gameObject.activeInHierarchy) Attach();
        }

        private static Color ContourColor(int stars, float phase)
        {
            // Five stars cycle the prismatic colour by phase, four are red, three gold; the result
            // is darkened to 65% with alpha kept, so gold becomes (0.65, 0.468, 0.0325).
            var contour = stars >= 5 ? UiPalette.PrismaticColor(phase) : stars == 4 ? new Color(0.95f,0.08f,0.10f,1) : new Color(1f,0.72f,0.05f,1);
            return new Color(contour.r * 0.65f, contour.g * 0.65f, contour.b * 0.65f, contour.a);
        }

        private bool Initialize()
        {
            var maskTemplate = Resources.Load<Material>("Materials/OutlineMask");
            var fillTemplate = Resources.Load<Material>("Materials/OutlineFill");
            // Both templates and their shaders must load and be supported here, otherwise no
            // contour is built.
            if (maskTemplate == null || fillTemplate == null || maskTemplate.shader == null || fillTemplate.shader == null || !maskTemplate.shader.isSupported || !fillTemplate.shader.isSupported)
            {
                if (!missingMaterialsWarning) { missingMaterialsWarning = true; MainPlugin.Log.LogWarning("Star contour unavailable: native OutlineMask/OutlineFill shaders are missing or unsupported."); }
                return false;
            }
            mask = new Material(maskTemplate) { name = "Tactics star outline mask" };
            fill = new Material(fillTemplate) { name = "Tactics star outline fill" };
            mask.SetFloat("_ZTest", 8f);
            fill.SetFloat("_ZTest", 4f); // LessEqual visibility.
            fill.SetFloat("_OutlineWidth", 0f);
            var containingUnit = GetComponent<Unit>();
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                // Renderers whose nearest Unit is a nested unit are left to that unit's own
                // outline, so none gets the materials twice.
                if (renderer.GetComponentInParent<Unit>(true) != containingUnit) continue;
                var surface = new Surface { Renderer = renderer, Skin = renderer as SkinnedMeshRenderer };
                surface.Filter = surface.Skin == null ? renderer.GetComponent<MeshFilter>() : null;
                surface.Original = surface.Skin != null ? surface.Skin.sharedMesh : surface.Filter != null ? surface.Filter.sharedMesh : null;
                if (surface.Original == null) continue;
                surface.SubmeshCount = surface.Original.subMeshCount;
                // An unreadable mesh with a single submesh still gets materials appended directly,
                // just without a prepared copy.
                surface.GpuContour = !surface.Original.isReadable && surface.SubmeshCount > 1;
                if (surface.Original.isReadable)
                {
                    // The copy keeps preparation off the shared model asset.
                    surface.Owned = Instantiate(surface.Original);
                    surface.Owned.name = surface.Original.name + " (Tactics star outline)";
                    PrepareMesh(surface.Owned, surface.Skin != null, renderer.sharedMaterials.Length);
                }
                surfaces.Add(surface);
            }
            initialized = true;
            return true;
        }

        /// <summary>
        /// Skinned meshes get a zeroed fourth UV set; others store in UV channel 3 normals averaged
        /// over all vertices at one position, so a cube's 24 vertices at 8 corners each get the
        /// normalized sum of three face normals.
        /// </summary>
        private static void PrepareMesh(Mesh mesh, bool skinned, int materialCount)
        {
            if (!mesh.isReadable) return;
            if (skinned)
            {
                mesh.uv4 = new Vector2[mesh.vertexCount];
            }
            else
            {
                var vertices = mesh.vertices;
                var normals = mesh.normals;
                if (vertices.Length == normals.Length)
                {
                    var normalSums = new System.Collections.Generic.Dictionary<Vector3, Vector3>();
                    for (int i = 0; i < vertices.Length; i++) { Vector3 sum; normalSums.TryGetValue(vertices[i], out sum); normalSums[vertices[i]] = sum + normals[i]; }
                    for (int i = 0; i < vertices.Length; i++) normals[i] = normalSums[vertices[i]].normalized;
                    mesh.SetUVs(3, new System.Collections.Generic.List<Vector3>(normals));
                }
            }
            // Unity renders materials beyond the submesh count with the last submesh, so a new
            // last submesh holding every triangle lets the appended mask and fill cover the whole
            // mesh.
            if (mesh.subMeshCount > 1 && mesh.subMeshCount <= materialCount)
            {
                var triangles = mesh.triangles;
                int filler = mesh.subMeshCount;
                mesh.subMeshCount = filler + 1;
                mesh.SetTriangles(triangles, filler);
            }
        }

        private void Update()
        {
            // Only tier 5 animates, at most every 0.08 seconds of unscaled time, so it keeps
            // cycling while game time is paused.
            if (tier < 5 || !attached || fill == null || Time.unscaledTime < nextPrismaticUpdate) return;
            nextPrismaticUpdate = Time.unscaledTime + 0.08f;
            fill.SetColor("_OutlineColor", ContourColor(tier, Time.unscaledTime * 0.18f));
        }

        private void UpdateWidth(Camera renderingCamera)
        {
            if (fill == null || renderingCamera == null || !attached) return;
            // Takes the farthest camera-space depth any surface's bounding sphere reaches, at
            // least 0.10; view space looks down negative z, so a centre at z = -10 with extents of
            // length 2 gives 12.
            float farDepth = 0.10f;
            var world = renderingCamera.worldToCameraMatrix;
            foreach (var surface in surfaces)
            {
                if (surface.Renderer == null) continue;
                var bounds = surface.Renderer.bounds;
                farDepth = Mathf.Max(farDepth, -world.MultiplyPoint3x4(bounds.center).z + bounds.extents.magnitude);
            }
            // m11 of the projection matrix is its vertical scale, passed with the pixel height and
            // projection mode.
            fill.SetFloat("_OutlineWidth", OutlineWidthRules.ShaderWidth(farDepth, Mathf.Abs(renderingCamera.projectionMatrix.m11), renderingCamera.pixelHeight, renderingCamera.orthographic));
        }

        private void OnEnable() { if (tier >= 3 && initialized) Attach(); }
        private void OnDisable() { Detach(); }

        private void Attach()
        {
            if (attached || !initialized || tier < 3) return;
            foreach (var surface in surfaces)
            {
                if (surface.Renderer == null) continue;
                if (surface.GpuContour) continue; // Whole-renderer buffer avoids Mesh.GetTriangles on native importer data.
                // Replace the shared model mesh only for this materialized instance.
                if (surface.Owned != null)
                {
                    if (surface.Skin != null) surface.Skin.sharedMesh = surface.Owned;
                    else if (surface.Filter != null) surface.Filter.sharedMesh = surface.Owned;
                }
                // Mask and fill go after the renderer's own materials, which places them on the
                // whole-mesh submesh when PrepareMesh added one.
                var materials = new System.Collections.Generic.List<Material>(surface.Renderer.sharedMaterials);
                materials.Add(mask);
                materials.Add(fill);
                surface.Renderer.sharedMaterials = materials.ToArray();
            }
            NativeRendererCache.HierarchyChanged(transform.root);
            attached = true;
            // attached is set before registering because the command buffer skips outlines not
            // attached.
            GpuContours.Register(this);
        }

        private void Detach()
        {
            if (!attached) return;
            // Unregistering first marks the buffer dirty or releases it, so this outline's
            // renderers are no longer drawn.
            GpuContours.Unregister(this);
            foreach (var surface in surfaces)
            {
                if (surface.Renderer == null || surface.GpuContour) continue;
                var materials = new System.Collections.Generic.List<Material>(surface.Renderer.sharedMaterials);
                materials.RemoveAll(material => material == mask || material == fill);
                surface.Renderer.sharedMaterials = materials.ToArray();
                if (surface.Owned != null)
                {
                    // The original returns only while our copy is still assigned, so a mesh set by
                    // other code meanwhile is kept.
                    if (surface.Skin != null && surface.Skin.sharedMesh == surface.Owned) surface.Skin.sharedMesh = surface.Original;
                    else if (surface.Filter != null && surface.Filter.sharedMesh == surface.Owned) surface.Filter.sharedMesh = surface.Original;
                }
            }
            NativeRendererCache.HierarchyChanged(transform.root);
            attached = false;
        }

        private void OnDestroy()
        {
            // Detaching first restores original meshes and materials, so renderers hold no
            // reference to the copies destroyed next.
            Detach();
            foreach (var surface in surfaces) if (surface.Owned != null) Destroy(surface.Owned);
            surfaces.Clear();
            if (mask != null) Destroy(mask);
            if (fill != null) Destroy(fill);
        }
    }

    public static class StarRules
    {
        public static float SpawnSize(float original, int stars)
        {
            // Five stars scale by 1.4, four add 0.2, three add 0.1, fewer keep the size, never
            // below 0.05; 1.0 gives 1.1, 1.2 and 1.4.
            return Math.Max(0.05f, stars >= 5 ? original * 1.4f : original + (stars >= 4 ? 0.2f : stars == 3 ? 0.1f : 0f));
        }

        public static float SpawnSize(float original, int stars, string entityName)
        {
            var name = (entityName ?? "").ToUpperInvariant();
            // Compared upper-cased with null as empty; these listed units grow no larger than the
            // three-star size.
            bool giant = name == "UNIT_LEGACY_LEG_SUPERPEASANT" || name == "UNIT_SECRET_TREEGIANT" || name == "UNIT_SECRET_ICEGIANT" || name == "UNIT_SECRET_SKELETONGIANT" || name == "UNIT_SECRET_SAMURAI_GIANT";
            return SpawnSize(original, giant && stars >= 3 ? 3 : stars);
        }

        /// <summary>
        /// With base 200: two stars 300, three 700, four (200 + 100) × 7 = 2100, five (200 + 300) ×
        /// 10 = 5000.
        /// </summary>
        public static float Health(float baseHealth, int stars) { return stars >= 5 ? (baseHealth + 300) * 10 : stars >= 4 ? (baseHealth + 100) * 7 : baseHealth * (stars == 3 ? 3.5f : stars == 2 ? 1.5f : 1); }
        /// <summary>
        /// Three or more stars add 1000 at cost 5 or more, 500 at 4 and 100 otherwise, so a
        /// three-star cost-4 unit with base 200 has 1200.
        /// </summary>
        public static float Health(float baseHealth, int stars, int cost) { return Health(baseHealth, stars) + (stars >= 3 ? (cost >= 5 ? 1000 : cost == 4 ? 500 : 100) : 0); }

        public static float DamageMultiplier(int stars) { return stars >= 5 ? 10 : stars == 4 ? 8 : stars == 3 ? 3.5f : stars == 2 ? 1.5f : 1; }
        /// <summary>
        /// Two stars leave movement unchanged, unlike damage and attack speed.
        /// </summary>
        public static float MovementMultiplier(int stars) { return stars >= 5 ? 2 : stars == 4 ? 1.6f : stars == 3 ? 1.3f : 1; }
        public static float AttackSpeedMultiplier(int stars) { return stars >= 5 ? 1.3f : stars == 4 ? 1.2f : stars == 3 ? 1.1f : stars == 2 ? 1.05f : 1; }
    }
}
