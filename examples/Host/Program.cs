using System;
using System.Linq;

namespace Host
{
    /// <summary>
    /// Starts the stand-in game with the plug-in loaded, then reads a player's actions, one per
    /// line, until "quit" or the end of input.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var player = Player.Start();
            var patched = HarmonyLib.Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType?.Name + "." + m.Name).OrderBy(n => n).ToList();
            Console.WriteLine("Harmony patched " + patched.Count + " methods: " + string.Join(", ", patched));
            Console.WriteLine("Ready. Type: click <text>, rclick <text>, drag <text> <text | x z>, place <x> <z>, frames <n>, screen, quit");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var output = player.Do(line);
                if (output.Length > 0) Console.WriteLine(output);
            }
        }
    }
}
