// Stand-in for the game's API (the plug-in's host): a plain replacement written from the plug-in's calls, not the real game.
// The unit placement brush: places and removes units on the board during placement and keeps the
// record of every placement, which the game places again on each return to placement.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS.GameState;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS.UnitPlacement
{
    public class UnitPlacementBrush : MonoBehaviour
    {
        public record class Placement(Unit Unit, UnitBlueprint Blueprint, Team Team, bool CampaignUnit,
            WinConditions.RuntimeReference RuntimeReference, Vector3 Position, Quaternion Rotation);

        const float PickRadius = 1.5f;
        readonly List<Placement> m_placements = new List<Placement>();

        public IReadOnlyList<Placement> Placements => m_placements;
        internal int BlueUnitsPlaced => m_placements.Count(p => p.Team == Team.Blue);

        static GameStateManager Game => GameStateManager.Instance;
        static bool InPlacement => Game != null && Game.CurrentState == GameStateManager.State.Placement;
        static int Cost(UnitBlueprint blueprint) => (int)System.Math.Round(blueprint.GetUnitCost());

        /// <summary>
        /// The player's click on the board: a placed unit of the player's within reach of the point is
        /// removed; otherwise the selected unit is placed there, facing +x. True when a unit was placed or
        /// removed.
        /// </summary>
        public bool Place(Vector3 point)
        {
            if (!InPlacement) return false;
            var hit = m_placements.Where(p => p.Team == Team.Blue && p.Unit != null)
                .OrderBy(p => Flat(p.Unit.transform.position, point)).FirstOrDefault();
            if (hit != null && Flat(hit.Unit.transform.position, point) <= PickRadius) { RemoveUnitInternal(hit.Unit); return true; }
            var ui = PlacementUI.Instance;
            DatabaseID? id = ui == null ? null : ui.UnitSelectionWithController();
            if (id == null) return false;
            var button = ui.UnitLayoutGroup.GetUnitButton(id.Value);
            if (button == null || button.Blueprint == null) return false;
            return PlaceUnitInternal(button.Blueprint, Team.Blue, false, NewReference(), point, Quaternion.Euler(0f, 90f, 0f));
        }

        /// <summary>Places a unit as the player's brush does, with a new reference; the unit, or null when refused.</summary>
        public Unit PlaceUnit(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation)
        {
            if (!InPlacement || !PlaceUnitInternal(blueprint, team, false, NewReference(), position, rotation)) return null;
            return m_placements[m_placements.Count - 1].Unit;
        }

        public void Remove(Unit unit)
        {
            if (InPlacement && m_placements.Any(p => p.Unit == unit)) RemoveUnitInternal(unit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool PlaceUnitInternal(UnitBlueprint blueprint, Team team, bool campaignUnit, WinConditions.RuntimeReference runtimeReference, Vector3 position, Quaternion rotation)
        {
            if (blueprint == null) return false;
            if (team == Team.Blue && position.x >= 0f) return false;
            int cost = Cost(blueprint);
            if (!Game.Budget.CanAfford(team, cost)) return false;
            if (team == Team.Blue)
            {
                int? max = Game.MaxUnits.GetMaxUnits();
                if (max.HasValue && BlueUnitsPlaced >= max.Value) return false;
            }
            blueprint.Spawn(position, rotation, team, out Unit unit, 1f, campaignUnit, team == Team.Blue, null, null);
            if (unit == null) return false;
            m_placements.Add(new Placement(unit, blueprint, team, campaignUnit, runtimeReference, position, rotation));
            Game.Budget.SpendAmount(team, cost);
            Game.Placement.Money.SetMoney();
            Game.MaxUnits.Refresh();
            Game.Mode.OnUnitSpawned(unit, team);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RemoveUnitInternal(Unit unit)
        {
            int index = m_placements.FindIndex(p => p.Unit == unit);
            if (index < 0) return;
            var placement = m_placements[index];
            m_placements.RemoveAt(index);
            Game.Budget.ReturnAmount(placement.Team, Cost(placement.Blueprint));
            Destroy(unit.gameObject);
            Game.Placement.Money.SetMoney();
            Game.MaxUnits.Refresh();
        }

        /// <summary>
        /// Every unit on the board goes (battle spawns too), then each recorded placement is placed
        /// again in order with its own reference, position and rotation; with a level, its pre-placed
        /// army is placed instead, on Red, as campaign units.
        /// </summary>
        internal void Replace(TABSCampaignLevelAsset level)
        {
            foreach (var unit in FindObjectsOfType<Unit>()) { unit.gameObject.SetActive(false); Destroy(unit.gameObject); }
            var order = level == null ? m_placements.ToList()
                : (level.BlueUnits ?? new TABSCampaignLevelAsset.TABSLayoutUnit[0]).Where(u => u != null)
                    .Select(u => new Placement(null, u.m_unitBlueprint, Team.Red, true, NewReference(), u.m_position, u.Rotation)).ToList();
            m_placements.Clear();
            foreach (var p in order) PlaceUnitInternal(p.Blueprint, p.Team, p.CampaignUnit, p.RuntimeReference, p.Position, p.Rotation);
        }

        static WinConditions.RuntimeReference NewReference() => new WinConditions.RuntimeReference { Guid = System.Guid.NewGuid() };
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    }
}
