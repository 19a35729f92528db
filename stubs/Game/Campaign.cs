// Stand-in for the game's API (the plug-in's host): a plain replacement written from the plug-in's calls, not the real game.
// Campaigns, campaign levels, maps and the battle boundary with its win conditions.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

/// <summary>The team line (the battle boundary) and the win conditions of a level.</summary>
public class TABSSceneSettings
{
    public enum TeamLineTypes { Linear, Circular }

    public float TeamLineCenterX, TeamLineCenterZ, TeamLineRotation, TeamLineRadius;
    public TeamLineTypes TeamLineType;
    public bool TeamSwap;
    public WinEvaluator[] WinEvaluators;

    public TABSSceneSettings(Vector3 center, float rotation, float radius, TeamLineTypes teamLineType, bool teamSwap, WinEvaluator[] winEvaluators)
    {
        TeamLineCenterX = center.x; TeamLineCenterZ = center.z; TeamLineRotation = rotation; TeamLineRadius = radius;
        TeamLineType = teamLineType; TeamSwap = teamSwap; WinEvaluators = winEvaluators;
    }

    public Vector3 GetTeamLineCenter() { return new Vector3(TeamLineCenterX, 0f, TeamLineCenterZ); }
}

/// <summary>A win condition: the last team with a living unit wins.</summary>
public class WinEvaluator
{
    public string Name;
    public WinEvaluator(string name) { Name = name; }

    /// <summary>True once one team has no living unit left; winner is the other team.</summary>
    public bool Evaluate(IEnumerable<Unit> units, out Team winner)
    {
        bool red = false, blue = false;
        foreach (var unit in units)
            if (unit != null && unit.data != null && !unit.data.Dead && unit.data.health > 0f) { if (unit.Team == Team.Red) red = true; else blue = true; }
        winner = red ? Team.Red : Team.Blue;
        return !(red && blue);
    }
}

namespace Landfall.TABS.Workshop
{
    public class TABSMapAsset : ScriptableObject
    {
        public DatabaseEntity Entity;
        public string MapName;
    }

    public class TABSCampaignAsset : ScriptableObject
    {
        public DatabaseEntity Entity;
        public TABSCampaignLevelAsset[] LevelsInCampaign;
    }

    public class TABSCampaignLevelAsset : ScriptableObject
    {
        /// <summary>A pre-placed unit of the level's own army.</summary>
        public class TABSLayoutUnit
        {
            public UnitBlueprint m_unitBlueprint;
            public Vector3 m_position;
            public Quaternion Rotation = Quaternion.identity;
            public bool CampaignUnit;
        }

        public DatabaseEntity Entity;
        public TABSMapAsset MapAsset;
        public int m_budget;
        /// <summary>The level's pre-placed army (the enemy, on the x &gt; 0 side).</summary>
        public TABSLayoutUnit[] BlueUnits;
        public TABSSceneSettings SceneSettings;
        public DatabaseID CustomMap;
        /// <summary>0 means no limit.</summary>
        public int MaxUnits;

        /// <summary>Every unit may be placed in the original levels.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAllowed(UnitBlueprint unit) { return unit != null; }
    }
}
