/*
 * Holds the free-mode settings and a marker component for spawned units. The start-encounter
 * limits come from FinaleRules' static estimate, so a later ConfigureEstimate changes what
 * ClampStartEncounter accepts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    [Serializable]
    public sealed class FreeModeOptions
    {
        public bool InfiniteGold;
        public bool AllUnits;
        public bool UnlimitedPlacement;
        public bool AllEquipment;
        public int StarMask = 1;
        public int StartStage = 1;
        public int StartRound = 1;

        public static int MaximumStartStage => FinaleRules.EstimatedLastStage;
        public int MaximumStartRound => FinaleRules.MaximumRound(Math.Max(1, Math.Min(MaximumStartStage, StartStage)));

        public void ClampStartEncounter()
        {
            StartStage = Math.Max(1, Math.Min(MaximumStartStage, StartStage));
            StartRound = Math.Max(1, Math.Min(MaximumStartRound, StartRound));
        }

        public void AdjustStartStage(int delta)
        {
            StartStage = (int)Math.Max(1L, Math.Min(MaximumStartStage, StartStage + (long)delta));
            ClampStartEncounter();
        }

        public void AdjustStartRound(int delta)
        {
            // Clamping first applies the delta to an in-range round, and the last clamp keeps the
            // result within the stage's limit.
            ClampStartEncounter();
            StartRound = (int)Math.Max(1L, Math.Min(MaximumStartRound, StartRound + (long)delta));
            ClampStartEncounter();
        }

        /// <summary>
        /// Bit k - 1 of StarMask selects star level k, for k from 1 to 5, and higher bits are
        /// ignored. Example: mask 5 gives [1, 3]. A mask with none of the five bits set gives [1].
        /// </summary>
        public int[] SelectedStars()
        {
            var result = new List<int>();
            for (int stars = 1; stars <= 5; stars++)
                if ((StarMask & (1 << (stars - 1))) != 0) result.Add(stars);
            return result.Count == 0 ? new[] { 1 } : result.ToArray();
        }
    }

    public sealed class SpawnMarker : MonoBehaviour
    {
        public int Stars;
        public bool Summon;
        public float NativeHealthRatio = 1f;
    }
}
