/*
 * Places enemy units on positions taken from the game's own campaign levels rather than generated
 * coordinates. Levels are grouped by map, and each map with a centred linear boundary becomes a
 * pool of unique slots, cached statically together with the level count. Build measures each
 * unit's footprint with Radius, asks AuthoredPlacementRules for a map order and a slot assignment,
 * and returns the first map that fits while updating the run's map history. BattleSettings then
 * rebuilds the anchor's boundary with the standard war win conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// Original TABS NPC placement data paired with original battle-boundary data.
    /// </summary>
    internal static class EncounterFormation
    {
        /// <summary>
        /// Result of Build: the level whose scene supplies the boundary, and the units with
        /// authored positions and rotations.
        /// </summary>
        internal sealed class Plan
        {
            internal TABSCampaignLevelAsset Anchor;
            internal TABSCampaignLevelAsset.TABSLayoutUnit[] Units;
        }

        sealed class MapPool
        {
            internal string Id;
            internal TABSCampaignLevelAsset Anchor;
            internal TABSCampaignLevelAsset.TABSLayoutUnit[] Slots;
            /// <summary>
            /// Holds the same positions as Slots at the same indexes, so one assignment index picks
            /// both.
            /// </summary>
            internal AuthoredSpot[] Points;
        }

        static MapPool[] pools;

        static bool CenteredNativeLine(TABSCampaignLevelAsset level)
        {
            var scene = level.SceneSettings;
            // Accepts only a linear, unswapped team line centred on x 0 and rotated 0 degrees,
            // each within .001; DeltaAngle makes 360 count as 0.
            return scene != null && scene.TeamLineType == TABSSceneSettings.TeamLineTypes.Linear && !scene.TeamSwap &&
                   Mathf.Abs(scene.TeamLineCenterX) < .001f && Mathf.Abs(Mathf.DeltaAngle(scene.TeamLineRotation, 0f)) < .001f;
        }

        static int cachedLevelCount = -1;

        static MapPool[] AuthoredMaps()
        {
            // Rebuild when the number of database levels changes.
            if (pools != null && cachedLevelCount == GameDatabase.Levels.Count) return pools;
            var result = new List<MapPool>();
            foreach (var group in GameDatabase.Levels.Where(l => l != null && l.MapAsset != null && l.MapAsset.Entity != null)
                         .GroupBy(l => GameDatabase.Id(l.MapAsset.Entity.GUID)).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // Use a real centred native boundary as the scene anchor.
                var anchor = group.Where(CenteredNativeLine).OrderBy(l => GameDatabase.Id(l.Entity.GUID), StringComparer.Ordinal).FirstOrDefault();
                if (anchor == null) continue;
                // Collapse exact duplicate positions.
                var slots = new Dictionary<Vector3, TABSCampaignLevelAsset.TABSLayoutUnit>();
                // Levels are walked in id order, so when two levels share a position the lower
                // id's slot is kept.
                foreach (var level in group.OrderBy(l => GameDatabase.Id(l.Entity.GUID), StringComparer.Ordinal))
                    foreach (var slot in level.BlueUnits ?? Array.Empty<TABSCampaignLevelAsset.TABSLayoutUnit>())
                    {
                        if (slot == null || slot.m_unitBlueprint == null) continue;
                        var p = slot.m_position;
                        // Only slots with x above zero and finite coordinates are used.
                        if (p.x <= 0 || float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z) ||
                            float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z)) continue;
                        if (!slots.ContainsKey(p)) slots.Add(p, slot);
                    }
                // Sorting by x, then z, then y fixes the slot indexes that Points and assignments
                // share.
                var ordered = slots.Values.OrderBy(s => s.m_position.x).ThenBy(s => s.m_position.z).ThenBy(s => s.m_position.y).ToArray();
                if (ordered.Length == 0) continue;
                result.Add(new MapPool { Id = group.Key, Anchor = anchor, Slots = ordered,
                    Points = ordered.Select(s => new AuthoredSpot(s.m_position.x, s.m_position.y, s.m_position.z)).ToArray() });
            }
            cachedLevelCount = GameDatabase.Levels.Count;
            pools = result.ToArray();
            MainPlugin.Log.LogInfo("Authored placement maps=" + pools.Length + " pools=" + string.Join(",", pools.Select(p => p.Anchor.MapAsset.MapName + ":" + p.Slots.Length)));
            return pools;
        }

        internal static TABSSceneSettings BattleSettings(TABSCampaignLevelAsset anchor)
        {
            var scene = anchor.SceneSettings;
            var war = GameDatabase.War();
            // Takes the boundary from the anchor's scene and the win evaluators from the
            // database's war entry, and throws if either is missing.
            if (scene == null || war == null) throw new InvalidOperationException("缺少原版边界或标准战争胜负条件。");
            return new TABSSceneSettings(scene.GetTeamLineCenter(), scene.TeamLineRotation, scene.TeamLineRadius, scene.TeamLineType, scene.TeamSwap, war.SceneSettings.WinEvaluators);
        }

        internal static Plan Build(NativeUnit[] units, int[] stars, RunData run)
        {
            // The two arrays must pair up index for index and contain no null unit.
            if (units.Length != stars.Length || units.Any(u => u == null)) throw new InvalidOperationException("原版落点规划缺少有效兵种或星级。");
            var cache = new Dictionary<string, float>(StringComparer.Ordinal);
            var radii = new double[units.Length];
            for (var index = 0; index < units.Length; index++)
            {
                // Footprints are cached per unit id and star count, so repeated units are measured
                // once; the cache size is what the log reports as uniqueFootprints.
                var key = units[index].Id + "@" + stars[index];
                float radius;
                if (!cache.TryGetValue(key, out radius)) { radius = Radius(units[index], stars[index]); cache.Add(key, radius); }
                radii[index] = radius;
            }
            var roles = units.Select(NativeCombatRole.Role).ToArray();
            var maps = AuthoredMaps();
            // The seed mixes the run seed with the serial times 31, and the recent and current
            // maps are passed in for the ordering.
            var order = AuthoredPlacementRules.MapOrder(maps.Select(m => m.Id).ToArray(), run.RecentEncounterMaps, run.Seed + run.Serial * 31, run.EncounterMapId);
            for (var orderIndex = 0; orderIndex < order.Length; orderIndex++)
            {
                var id = order[orderIndex];
                var map = maps.First(m => m.Id == id);
                // Null means this map cannot hold the line-up, so the next map is tried; otherwise
                // entry i is the slot index for unit i.
                var assignment = AuthoredPlacementRules.Assign(radii, map.Points, roles);
                if (assignment == null) continue;
                var placed = units.Select((u, i) => new TABSCampaignLevelAsset.TABSLayoutUnit { m_unitBlueprint = u.Blueprint, m_position = map.Slots[assignment[i]].m_position, Rotation = map.Slots[assignment[i]].Rotation, CampaignUnit = true }).ToArray();
                // The history grows only when the chosen map differs from the current one, and it
                // keeps just the last two maps.
                var newMap = run.EncounterMapId != id;
                run.EncounterMapId = id;
                run.RecentEncounterMaps = run.RecentEncounterMaps ?? new List<string>();
                if (newMap)
                {
                    run.RecentEncounterMaps.Add(id);
                    while (run.RecentEncounterMaps.Count > 2) run.RecentEncounterMaps.RemoveAt(0);
                }
                MainPlugin.Log.LogInfo("Authored placement map=" + map.Anchor.MapAsset.MapName + " originalSpots=" + map.Slots.Length + " enemies=" + units.Length + " uniqueFootprints=" + cache.Count + " persisted=" + !newMap);
                return new Plan { Anchor = map.Anchor, Units = placed };
            }
            throw new InvalidOperationException("没有原版地图的已编排敌方落点能容纳当前阵型（" + units.Length + "名，已检查" + maps.Length + "张地图）；没有生成额外坐标。请调整阵型配置。");
        }

        internal static float Radius(NativeUnit unit, int stars)
        {
            var blueprint = unit.Blueprint; var radius = .8f;
            if (blueprint.UnitBase != null)
            {
                var root = blueprint.UnitBase.transform; var rootScale = root.lossyScale;
                foreach (var collider in blueprint.UnitBase.GetComponentsInChildren<Collider>(true))
                {
                    if (!collider.enabled || collider.isTrigger) continue;
                    Vector3 center = Vector3.zero, size = Vector3.zero;
                    var box = collider as BoxCollider; var sphere = collider as SphereCollider; var capsule = collider as CapsuleCollider; var mesh = collider as MeshCollider;
                    // Each collider becomes a local box: spheres use their diameter, capsules
                    // their diameter plus their height along their axis when longer, and meshes
                    // the shared mesh bounds; other types are skipped.
                    if (box != null) { size = box.size; center = box.center; }
                    else if (sphere != null) { size = Vector3.one * sphere.radius * 2; center = sphere.center; }
                    else if (capsule != null) { size = Vector3.one * capsule.radius * 2; size[capsule.direction] = Mathf.Max(size[capsule.direction], capsule.height); center = capsule.center; }
                    else if (mesh != null && mesh.sharedMesh != null) { size = mesh.sharedMesh.bounds.size; center = mesh.sharedMesh.bounds.center; }
                    else continue;
                    for (var corner = 0; corner < 8; corner++)
                    {
                        // Bits 0, 1 and 2 of corner pick the sign on x, y and z, covering all 8
                        // box corners.
                        var point = center + Vector3.Scale(size * .5f, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                        var local = root.InverseTransformPoint(collider.transform.TransformPoint(point));
                        // Only the horizontal x and z extents count, taken in root space and
                        // multiplied by the root's lossy scale; a corner at (1.5, 0, -2) with unit
                        // scale lifts the radius to 2.
                        radius = Mathf.Max(radius, Mathf.Abs(local.x * rootScale.x), Mathf.Abs(local.z * rootScale.z));
                    }
                }
            }
            var name = blueprint.Entity.Name.ToUpperInvariant();
            // Names containing TANK, GIANT or MAMMOTH get at least 3.5; with a star size of 1.5
            // that returns 3.5 × 1.5 × 1.2 = 6.3.
            if (name.Contains("TANK") || name.Contains("GIANT") || name.Contains("MAMMOTH")) radius = Mathf.Max(radius, 3.5f);
            // The actual unit footprint, scaled by star size, plus clearance.
            return radius * Mathf.Max(.1f, StarRules.SpawnSize(blueprint.sizeMultiplier, stars, blueprint.Entity.Name)) * 1.2f;
        }
    }
}
