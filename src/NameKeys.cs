namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// Entity ids and display names meet in one form: underscores and spaces dropped, then
    /// upper-cased, so "UNIT_TRIBAL_CLUB" and "Tribal Club" both give "UNITTRIBALCLUB". Null gives "".
    /// </summary>
    internal static class NameKeys
    {
        internal static string Key(string name) => (name ?? "").Replace("_", "").Replace(" ", "").ToUpperInvariant();
    }

    public static partial class ClassRules { static string Key(string name) => NameKeys.Key(name); }
    public static partial class CoreCarryRules { static string Key(string name) => NameKeys.Key(name); }
    public static partial class UnitFactionRules { static string Key(string name) => NameKeys.Key(name); }
    public static partial class NativeNames { static string Key(string name) => NameKeys.Key(name); }
    public static partial class ClassCatalog { static string Normalize(string name) => NameKeys.Key(name); }
    public static partial class MonarchRules { static string Normalize(string name) => NameKeys.Key(name); }
}
