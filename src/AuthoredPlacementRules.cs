/*
 * Places units on a fixed set of authored spots and orders maps for play. Assign goes through the
 * units in priority order and greedily gives each one the first free spot that keeps its left edge
 * at X 0 or beyond, stays inside its combat role's X band and clears every unit already placed. If
 * any unit finds no spot, it retries from a shifted starting spot, up to four attempts, and
 * returns null when none succeeds. MapOrder rotates the map list by a seed, then puts the
 * persisted map first and recently played maps last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    internal sealed class AuthoredSpot
    {
        internal readonly double X, Y, Z;
        internal AuthoredSpot(double x,double y,double z){X=x;Y=y;Z=z;}
    }
    internal static class AuthoredPlacementRules
    {
        /// <summary>
        /// The grid cell is packed into one key, with x in the high 32 bits and z's unsigned bit
        /// pattern in the low 32 bits, so a negative z cannot spill into x.
        /// </summary>
        static long Cell(int x,int z)=>((long)x<<32)^(uint)z;
        /// <summary>
        /// Returns one spot index per unit and an empty array for no units. It returns null for
        /// fewer spots than units, a non-finite or non-positive radius, or when no attempt places
        /// every unit. Roles default to 0, must match the unit count and must each be 0, 1 or 2,
        /// otherwise it throws.
        /// </summary>
        internal static int[] Assign(double[]radii,AuthoredSpot[]spots,int[]roles=null)
        {
            if(radii.Length==0)return Array.Empty<int>();
            if(spots.Length<radii.Length)return null;
            if(radii.Any(r=>double.IsNaN(r)||double.IsInfinity(r)||r<=0))return null;
            roles=roles??new int[radii.Length];
            if(roles.Length!=radii.Length||roles.Any(r=>r<0||r>2))throw new ArgumentException("Invalid combat roles.");
            // Role 2 units go first, then role 0, then role 1. Within a role, the larger radius
            // goes first and ties go by index, so big units claim room before small ones fill
            // gaps.
            int[]unitOrder=Enumerable.Range(0,radii.Length).OrderBy(i=>roles[i]==2?-1:roles[i]).ThenByDescending(i=>radii[i]).ThenBy(i=>i).ToArray();
            // Role 0 scans spots from the lowest X and roles 1 and 2 from the highest X, with ties
            // broken by Z.
            int[]byLeft=Enumerable.Range(0,spots.Length).OrderBy(i=>spots[i].X).ThenBy(i=>spots[i].Z).ToArray();
            int[]byRight=Enumerable.Range(0,spots.Length).OrderByDescending(i=>spots[i].X).ThenBy(i=>spots[i].Z).ToArray();
            // The cell size equals the largest possible clearance, 2 times the biggest radius plus
            // 2. Any conflicting unit must then lie in the 3 by 3 cells around the candidate.
            double cell=radii.Max()*2+2;
            for(int attempt=0;attempt<4;attempt++)
            {
                int[]assigned=Enumerable.Repeat(-1,radii.Length).ToArray();bool[]taken=new bool[spots.Length];
                var buckets=new Dictionary<long,List<int>>();bool complete=true;
                double[]minLeft=new[]{double.PositiveInfinity,double.PositiveInfinity,double.PositiveInfinity},maxRight=new[]{double.NegativeInfinity,double.NegativeInfinity,double.NegativeInfinity};
                foreach(int unit in unitOrder)
                {
                    bool found=false;
                    for(int step=0;step<spots.Length;step++)
                    {
                        // Each attempt starts a quarter further through the ordered spots and
                        // wraps around; with 8 spots, attempts start at 0, 2, 4 and 6.
                        int ordinal=(step+attempt*spots.Length/4)%spots.Length;
                        int spot=(roles[unit]==0?byLeft:byRight)[ordinal];
                        if(taken[spot]||spots[spot].X<radii[unit])continue;
                        AuthoredSpot candidate=spots[spot];
                        bool crossesRoleBand=false;
                        // A unit's left edge must be at least 2 right of every lower role's
                        // rightmost edge, and its right edge at least 2 left of every higher
                        // role's leftmost edge. This keeps the roles in separate X bands with role
                        // 0 leftmost.
                        for(int role=0;role<3;role++)
                        {
                            if(role<roles[unit]&&candidate.X-radii[unit]<maxRight[role]+2)crossesRoleBand=true;
                            if(role>roles[unit]&&candidate.X+radii[unit]>minLeft[role]-2)crossesRoleBand=true;
                        }
                        if(crossesRoleBand)continue;
                        int cx=(int)Math.Floor(candidate.X/cell),cz=(int)Math.Floor(candidate.Z/cell);
                        bool near=false;
                        for(int dx=cx-1;dx<=cx+1&&!near;dx++)
                        for(int dz=cz-1;dz<=cz+1&&!near;dz++)
                        {
                            if(!buckets.TryGetValue(Cell(dx,dz),out var peers))continue;
                            foreach(int other in peers)
                            {
                                AuthoredSpot peer=spots[assigned[other]];
                                double need=radii[unit]+radii[other]+2;
                                // Clearance is checked per axis as a square: there is a conflict
                                // only when both the X gap and the Z gap are below the two radii
                                // plus 2.
                                if(Math.Abs(candidate.X-peer.X)<need&&Math.Abs(candidate.Z-peer.Z)<need){near=true;break;}
                            }
                        }
                        if(near)continue;
                        assigned[unit]=spot;taken[spot]=true;
                        // Widens this role's band to include the placed unit's edges, for the
                        // checks on later units.
                        minLeft[roles[unit]]=Math.Min(minLeft[roles[unit]],candidate.X-radii[unit]);
                        maxRight[roles[unit]]=Math.Max(maxRight[roles[unit]],candidate.X+radii[unit]);
                        long key=Cell(cx,cz);if(!buckets.TryGetValue(key,out var bucket))buckets.Add(key,bucket=new List<int>());bucket.Add(unit);
                        found=true;break;
                    }
                    // One unplaced unit abandons the whole attempt; later attempts start again
                    // from empty.
                    if(!found){complete=false;break;}
                }
                if(complete)return assigned;
            }
            return null;
        }
        /// <summary>
        /// The seed is used as unsigned, so a negative seed still gives a valid start index. A
        /// stable sort then puts the persisted map first, other maps next and maps found in recent
        /// last, keeping the rotated order within each group. Example: maps A,B,C,D with seed 5
        /// rotate to B,C,D,A; with recent {B} and persisted D the result is D,C,A,B.
        /// </summary>
        internal static string[] MapOrder(string[]maps,IEnumerable<string>recent,int seed,string persisted)
        {
            if(maps.Length == 0)return maps;
            string[]history=(recent??Enumerable.Empty<string>()).ToArray();int start=(int)((uint)seed%(uint)maps.Length);
            return maps.Select((_,i)=>maps[(start+i)%maps.Length]).OrderBy(id=>id==persisted?-1:Array.IndexOf(history,id)<0?0:1).ToArray();
        }
    }
}
