/*
 * Lays out circular units in rows of five, largest radius first, stepping along X from frontX in
 * the sign direction and centering each row on centerZ. The returned points keep the input order.
 */
using System;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public sealed class FormationPoint
    {
        public double X;
        public double Z;
    }

    public static class FormationLayoutRules
    {
        public static FormationPoint[] Pack(double[] radii, double frontX, double centerZ, int sign)
        {
            var result = new FormationPoint[radii.Length];
            var order = Enumerable.Range(0, radii.Length).OrderByDescending(i => radii[i]).ToArray();
            double x = frontX;
            sign = sign < 0 ? -1 : 1;
            for (int row = 0; row * 5 < order.Length; row++)
            {
                var members = order.Skip(row * 5).Take(5).ToArray();
                double depth = members.Max(i => radii[i]);
                // x moves by the row's largest radius plus 2 both before and after placing, so
                // rows never overlap.
                x += sign * (depth + 2);
                double width = members.Sum(i => (2 * radii[i]) + 2);
                // Each unit takes 2r + 2 of width. Example: radii [1, 1] with centerZ 0 give a
                // width of 8 and centers at -2 and 2.
                double z = centerZ - (width / 2);
                foreach (var member in members)
                {
                    z += radii[member] + 1;
                    result[member] = new FormationPoint { X = x, Z = z };
                    z += radii[member] + 1;
                }
                x += sign * (depth + 2);
            }
            return result;
        }
    }
}
