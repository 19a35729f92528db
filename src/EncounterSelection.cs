/*
 * Holds one chosen encounter: its template, its units with their stars, a variant, a value and a
 * generated flag.
 */
using Landfall.TABS.Workshop;

namespace TabsTeamfightTactics.Next
{
    internal sealed class EncounterSelection
    {
        public int CoreIndex;
        public TABSCampaignLevelAsset Template;
        public NativeUnit[] Units;
        public int[] Stars;
        public string Variant;
        public decimal Value;
        public bool Generated;
    }
}
