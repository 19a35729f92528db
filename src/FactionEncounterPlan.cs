namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// One encounter's enemy line-up and budget.
    /// </summary>
    public sealed class FactionEncounterPlan
    {
        public string[] UnitIds;
        public int[] Stars;
        public decimal Value;
        public int UniqueMembers;
        public int Threshold;
        /// <summary>
        /// Starts at -1, which is never a valid index.
        /// </summary>
        public int LevelIndex = -1;
    }
}
