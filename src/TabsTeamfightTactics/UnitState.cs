/*
 * Unity component holding one unit's battle state: its definition, side, stars, equipped gear,
 * base stats and the UI objects for its crown and gear labels. Each LateUpdate refreshes the crown
 * and equipment display through BattleEffects. Disabling clears gear abilities and the crown and
 * hides the labels, and destroying the component clears the icons.
 */
using System.Collections.Generic;
using Landfall.TABC;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;
using TabsTeamfightTactics.Next;

namespace TabsTeamfightTactics
{
    public class UnitState : MonoBehaviour
    {
        public Unit Unit;
        public NativeUnit Definition;
        public bool Player;
        public string InstanceKey;
        public float BaseHealth;
        internal bool CrownScaled;
        public bool Captured, Summoned;
        internal bool ReinforcementsCalled, DeathTriggered;
        internal readonly List<BattleEffects.NativeStat> NativeStats = new List<BattleEffects.NativeStat>();
        public int Stars = 1;
        public readonly List<GearInstance> Equipped = new List<GearInstance>();
        public float BaseDamage = 1, BaseHaste = 1, BaseSpeed = 1;
        internal float Lifesteal, Regeneration;
        internal Dictionary<string, int> Traits = new Dictionary<string, int>();
        internal readonly Dictionary<string, GameObject> GearAbilities = new Dictionary<string, GameObject>();
        internal GameObject EquipmentLabels;
        internal GameObject CrownLabels;
        internal Image CrownImage;
        internal TABCUnitUI NativeHealthBar;
        internal readonly Vector3[] CrownCorners = new Vector3[4];
        internal float NextCrownProbe;
        /// <summary>
        /// Recomputed on every read from the definition's trait keys plus the DefId of each
        /// equipped item, with a null item giving a null id.
        /// </summary>
        public string[] EffectiveTraits => EmblemRules.EffectiveTraits(Definition?.TraitKeys, Equipped.ConvertAll(g => g?.DefId));
        /// <summary>
        /// A null or empty key is never held. Otherwise the trait comes from the definition's
        /// factions, or from an equipped item whose catalog entry names the key as its emblem
        /// trait; null items and unfound entries fall through the null-conditional lookups.
        /// </summary>
        public bool HasTrait(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            if (Definition != null && Definition.HasFaction(key))
                return true;
            foreach (var item in Equipped)
                if (GearCatalog.Find(item?.DefId)?.EmblemTrait == key)
                    return true;
            return false;
        }

        private void LateUpdate()
        {
            BattleEffects.UpdateCrown(this);
            BattleEffects.UpdateEquipment(this);
        }

        private void OnDisable()
        {
            NativeClassAbilities.ClearGear(this);
            BattleEffects.ClearCrown(this);
            if (EquipmentLabels != null) EquipmentLabels.SetActive(false);
        }

        private void OnDestroy()
        {
            BattleEffects.ClearIcons(this);
        }
    }
}
