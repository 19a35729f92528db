/*
 * Compares a game entity name with a requested unit name after Key normalises both; an empty
 * result on either side never matches.
 */
namespace TabsTeamfightTactics.Next;

public static partial class NativeNames {
    public static bool Matches(string entityName, string requested) {
        var name = Key(entityName);
        var wanted = Key(requested);
        if (name.Length == 0 || wanted.Length == 0) return false;
        // Clubber aliases match only those three exact names; raptors exclude riders, and
        // skeletons exclude archers and giants. Anything else is a substring test.
        if (wanted is "CLUBBER" or "UNITTRIBALCLUBBER" or "UNITTRIBALCLUB")
            return name is "UNITTRIBALCLUB" or "UNITTRIBALCLUBBER" or "CLUBBER";
        if (wanted == "RAPTOR") return name.Contains("RAPTOR") && !name.Contains("RIDER");
        if (wanted is "SKELETON" or "SKELETONWARRIOR")
            return name.Contains("SKELETON") && !name.Contains("ARCHER") && !name.Contains("GIANT");
        return name.Contains(wanted);
    }
}
