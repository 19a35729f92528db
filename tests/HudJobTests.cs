/*
 * Plays the mode's HUD as a player would through the test host: the guide, the run panels with
 * their tooltips and toasts, the HUD in another language, and code that acts outside the mode on
 * native play and on another UI mod's methods. Press clicks and waits thirty frames, and Hover
 * sends a pointer-enter to the centre of a UI element. Tip, Plain and Line find tooltip objects,
 * strip rich-text tags and pick one line out of the screen dump. Tests that swap the console
 * writer or the static locale put them back in a finally block, so later tests see the originals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using TabsTeamfightTactics.Next;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The guide, the run's panels and tooltips, the HUD in another language, and the patches that act
/// outside the mode, through MainPlugin as a player sees them.
/// </summary>
public class HudJobTests
{
    /// <summary>A click, then half a second of frames, as the host's input line does.</summary>
    static void Press(Host.Player player, string text)
    {
        // Fails the test when the host finds nothing with that text to click.
        Assert.True(player.Click(text));
        player.Frames(30);
    }

    /// <summary>Points at a HUD element without clicking it, as the mouse does.</summary>
    static void Hover(GameObject target)
    {
        // Corners 0 and 2 are the bottom-left and top-right, so their midpoint is the element's
        // centre; the mouse moves there too, so code reading the mouse position sees the same
        // point.
        var corners = new Vector3[4];
        ((RectTransform)target.transform).GetWorldCorners(corners);
        var data = new PointerEventData(EventSystem.current) { position = (corners[0] + corners[2]) * .5f };
        Input.SetMousePosition(data.position);
        ExecuteEvents.Execute(target, data, ExecuteEvents.pointerEnterHandler);
    }

    /// <summary>
    /// Throws when no TooltipHover carries that object name.
    /// </summary>
    static GameObject Tip(string name) { return Object.FindObjectsOfType<TacticsHud.TooltipHover>().First(tip => tip.name == name).gameObject; }

    /// <summary>
    /// Removes anything between angle brackets and turns line breaks into spaces, so
    /// "&lt;b&gt;a&lt;/b&gt;\nb" becomes "a b".
    /// </summary>
    static string Plain(string text) { return System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "").Replace("\n", " "); }

    /// <summary>
    /// Leading spaces are ignored; First throws when no line starts with the prefix.
    /// </summary>
    static string Line(string screen, string start) { return screen.Split('\n').First(line => line.TrimStart().StartsWith(start)); }

    [Fact]
    public void Guide_ListsUnitsByTrait_ItemsWithTheirRecipes_AndAugmentsByTier()
    {
        var player = TestSetup.Play();
        player.Click("自走棋模式");
        Press(player, "图鉴");
        var screen = player.Screen();
        Assert.Contains("Guide: [卡组] | [装备] | [海克斯] | [返回]", screen);
        // The faction buttons are one fixed first entry followed by every distinct trait key in
        // unit order, each named through FactionName and shown in brackets.
        var traits = GameDatabase.Units.SelectMany(u => u.TraitKeys).Distinct().ToList();
        Assert.Equal(new[] { "全部羁绊" }.Concat(traits.Select(GameDatabase.FactionName)).Select(name => "[" + name + "]"),
            Line(screen, "Guide/Guide factions:").Split(':')[1].Trim().Split(" | "));
        // With no filter every unit appears once; catalog entries are counted by their trailing
        // star.
        Assert.Equal(GameDatabase.Units.Count, Line(screen, "Guide/Guide unit catalog:").Split(" | ").Count(item => item.EndsWith("★")));

        Press(player, "维京");
        var catalog = Line(player.Screen(), "Guide/Guide unit catalog:");
        // The viking filter leaves exactly the viking units, each named with a space on either
        // side.
        Assert.Equal(GameDatabase.Units.Count(u => u.HasFaction("viking")), catalog.Split(" | ").Count(item => item.EndsWith("★")));
        Assert.All(GameDatabase.Units.Where(u => u.HasFaction("viking")), u => Assert.Contains(" " + u.Name + " ", catalog));

        Press(player, "装备");
        screen = player.Screen();
        foreach (var section in new[] { "基础装备", "合成装备", "光明装备", "转职装备" }) Assert.Contains("Guide/" + section + ":", screen);
        // A completed item shows its recipe; a component lists every item it goes into.
        var item = GearCatalog.All.First(g => !g.Component && !g.Radiant && g.RecipeA != null && g.EmblemTrait == null);
        Hover(Tip(item.Name));
        Assert.Contains("Item details/Details content: " + item.Name + " " + item.Description + " | + | =", player.Screen());
        var component = GearCatalog.Find(item.RecipeA);
        Hover(Tip(component.Name));
        var details = Line(player.Screen(), "Item details/Details content:");
        // Every item that uses the component, as GuideRecipes lists them, must appear after an
        // equals sign.
        Assert.All(GuideRecipes.ForComponent(GearCatalog.All, component.Id), recipe => Assert.Contains("= | " + recipe.Name, details));

        Press(player, "海克斯");
        Assert.Contains(AugmentCatalog.All.First(a => a.Tier == "silver").Name, player.Screen());
        // The prismatic filter lists every prismatic augment and hides the silver one shown
        // before.
        Press(player, "棱彩");
        var augments = Line(player.Screen(), "Guide/Guide augments:");
        Assert.All(AugmentCatalog.All.Where(a => a.Tier == "prismatic"), a => Assert.Contains(a.Name, augments));
        Assert.DoesNotContain(AugmentCatalog.All.First(a => a.Tier == "silver").Name, augments);

        Press(player, "返回");
        Assert.Contains("Mode menu: [新游戏]", player.Screen());
    }

    [Fact]
    public void RunPanels_ShowTheRunWithTooltipsAndToasts_AndHideBehindTheGamesMenusAndTheBattle()
    {
        var player = TestSetup.NewRun();
        var run = player.Plugin.Controller.Run;
        // Three known augments are offered, so picking spoon gives a known augment to hover later.
        run.PendingChoices = new List<string> { "spoon", "tiny_titans", "windfall_silver" };
        player.Frames(30);
        var augment = AugmentCatalog.Find("spoon");
        Press(player, augment.Name);
        // A cost-1 legacy unit from the shop pool, so the trait panel shows one legacy member.
        var legacy = GameDatabase.Units.First(u => u.ShopEligible && u.Cost == 1 && u.HasFaction("legacy"));
        run.Roster = new List<CardStack> { new CardStack { UnitId = legacy.Id } };
        run.Health = 60;
        player.Frames(60);
        Press(player, legacy.Name);
        Assert.True(player.Place(-10, 0));
        player.Frames(30);
        var screen = player.Screen();
        Assert.Contains("Run/Shop: 0 | 血量：60 | 3级 | 1/10 |", screen);
        // The shop odds for level 3 appear as percentages with at most one decimal, so 0.75 shows
        // as 75%.
        Assert.Contains(string.Join("  ", Rules.ShopWeights(3).Select(p => (p * 100).ToString("0.#") + "%")), screen);
        Assert.Contains("Run/Text: 回合 1-1", screen);
        Assert.Contains("Run/Owned augments: 强化符文 · 1", screen);
        // The legacy trait is active with one member: its count, name and tiers.
        Assert.Contains("Run/Traits: 羁绊 | 1 | 传奇 | " + Plain(TraitText.Progress("legacy", 1)), screen);
        var hud = GameObject.Find("Teamfight Tactics HUD");
        // The health fill scales with the share of health left, so 60 of 100 gives 204 × 0.6 =
        // 122.4.
        Assert.Equal(204 * .6f, hud.transform.Find("Run/Shop/Health bar/Health fill").GetComponent<RectTransform>().sizeDelta.x, 3);
        // The round stands just right of the game's start button.
        var corners = new Vector3[4];
        ((RectTransform)PlacementUI.Instance.StartButton.transform).GetWorldCorners(corners);
        var round = hud.GetComponentsInChildren<TMP_Text>().First(text => text.text == "回合 1-1").transform.parent;
        // The round label's parent must sit within 30 units to the right of the start button's
        // top-right corner.
        Assert.InRange(round.position.x - corners[2].x, 0, 30);

        Hover(hud.transform.Find("Run/Traits/Traits viewport/Trait rows/Trait").gameObject);
        Assert.Contains("Item details/Details content: 传奇 " + Plain(TraitText.Description("legacy", 1)), player.Screen());
        // The tooltip has one child per unit with the legacy faction in the database, not only the
        // units owned.
        Assert.Equal(GameDatabase.Units.Count(u => u.HasFaction("legacy")), hud.transform.Find("Item details/Details content/Trait members").childCount);
        Hover(hud.transform.Find("Run/Owned augments").gameObject);
        Assert.Contains("Item details/Details content: " + augment.Name + " " + augment.Description, player.Screen());

        Assert.True(player.Place(-10, 0));
        Press(player, "Start battle");
        Assert.Contains("Notification: 请先放置至少一个单位。", player.Screen());
        // The toast is still shown 210 frames after the click and is gone by 270.
        player.Frames(180);
        Assert.Contains("请先放置至少一个单位。", player.Screen());
        player.Frames(60);
        Assert.DoesNotContain("请先放置至少一个单位。", player.Screen());

        // The run panels hide under the game's menu and its settings page and come back on resume.
        Press(player, "Menu");
        Assert.DoesNotContain("Run/", player.Screen());
        Press(player, "Settings");
        Assert.DoesNotContain("Run/", player.Screen());
        Press(player, "Back");
        Press(player, "Resume");
        Assert.Contains("Run/Text: 回合 1-1", player.Screen());

        Assert.True(player.Place(-10, 0));
        Press(player, "Start battle");
        // Starting the battle hides every run panel.
        Assert.DoesNotContain("Run/", player.Screen());

        // Free mode's infinite gold shows as ∞.
        player = TestSetup.Play();
        player.Click("自走棋模式");
        Press(player, "自由模式");
        Press(player, "无限金币");
        Press(player, "开始");
        player.Frames(60);
        Assert.Contains("Run/Shop: ∞ |", player.Screen());
    }

    [Fact]
    public void OtherLanguage_TheHudsTextsComeThroughTheCatalogAndTheGamesTables_AndTheFontFollows()
    {
        var player = TestSetup.NewRun();
        // The locale is a private static field, set through reflection and restored in finally so
        // other tests keep the original language.
        var locale = AccessTools.Field(typeof(Localizer), "m_locale");
        var before = locale.GetValue(null);
        try
        {
            locale.SetValue(null, Localizer.Language.LANG_EN_US);
            player.Frames(30);
            var screen = player.Screen();
            var english = Localizer.GetLanguage(Localizer.Language.LANG_EN_US);
            // Every shop offer's unit name comes from the English table, looked up by its
            // blueprint entity's name key.
            foreach (var offer in player.Plugin.Controller.Run.Shop)
                Assert.Contains("★ " + english[GameDatabase.Find(offer.UnitId).Blueprint.Entity.Name] + " ", screen);
            // The HUD's own texts come from the plug-in's catalog.
            Assert.Contains("Run/Shop: 0 | HP: 100 | Level 1 | 0/3 | (Buy XP 4) | (Reroll 2) | (Lock shop) | (Sell)", screen);
            // Every TextMeshPro text under the HUD, inactive ones included, uses the font the
            // localizer gives for the current language.
            Assert.All(GameObject.Find("Teamfight Tactics HUD").GetComponentsInChildren<TextMeshProUGUI>(true),
                text => Assert.Same(Localizer.GetCurrentFont(0), text.font));
        }
        finally
        {
            locale.SetValue(null, before);
            player.Frames(30);
        }
        // Once the locale is restored, the level text is back in the original language.
        Assert.Contains(" | 1级 | 0/3 | ", player.Screen());
    }

    [Fact]
    public void OutsideTheMode_TheNativeLevelRunsUnchanged_AndTheSafetyPatchesKeepBrokenUnitsFighting()
    {
        // Console output is captured so any logged exception or outline warning during native play
        // fails the test.
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            var player = TestSetup.Play();
            Press(player, "Campaign");
            var screen = player.Screen();
            // Campaign play shows the game's own placement bar and budget and no run panels.
            Assert.Contains("[All factions] | [Edit]", screen);
            Assert.Contains("Money: 800", screen);
            Assert.DoesNotContain("Run/", screen);
            Assert.True(player.Place(-10, 0));
            Assert.True(player.Place(-10, 4));
            var units = Object.FindObjectsOfType<Unit>().Where(unit => unit.Team == Team.Blue).ToArray();
            // One unit has lost its head's body and the other has a destroyed standing body; a part
            // without readable normals gets an outline, and a burn ends on a unit whose colour list
            // is gone.
            AccessTools.Field(typeof(Balance), "head").SetValue(units[0].GetComponent<Balance>(), null);
            // The first rigidbody of the standing handler is destroyed and given a velocity one
            // frame later; after the fight that velocity must read the same.
            var standing = ((Rigidbody[])AccessTools.Field(typeof(StandingHandler), "m_rigs").GetValue(units[1].GetComponent<StandingHandler>()))[0];
            Object.Destroy(standing);
            player.Frames(1);
            standing.velocity = Vector3.right;
            var part = new GameObject("Part without normals");
            part.transform.SetParent(units[0].transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new Vector3[3], isReadable = false };
            var painted = part.AddComponent<MeshRenderer>();
            part.AddComponent<Outline>();
            var burn = new GameObject("Burn").AddComponent<DamageOverTimeEffect>();
            burn.transform.SetParent(units[0].transform, false);
            burn.DoEffect();
            // The colour reaches a part added after the unit was made.
            Assert.Equal("Unit colour", painted.sharedMaterials[0].name);
            units[0].GetComponent<UnitColorHandler>().colors = null;

            Press(player, "Start battle");
            // Waits up to 3000 frames, in steps of 60, for the result screen.
            for (var i = 0; i < 50 && !player.Screen().Contains("ResultScreen"); i++) player.Frames(60);
            Assert.Contains("ResultScreen", player.Screen());
            Assert.Equal(Vector3.right, standing.velocity);
        }
        finally { Console.SetOut(console); }
        Assert.DoesNotContain("[Exception]", log.ToString());
        Assert.DoesNotContain("Outline: mesh without normals", log.ToString());
    }

    [Fact]
    public void OtherUiMod_IsPatchedOnlyOnceItsTypesAreLoaded()
    {
        TestSetup.Play();
        // Before the UCU types exist, no patched method belongs to that namespace.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => method.DeclaringType.Namespace == "UCU");
        // A stand-in for the other mod: UCU.StartUp.ABUI() and UCU.Main.MoveTo(bool Bool) with its UI fields.
        var module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("UCU"), AssemblyBuilderAccess.Run).DefineDynamicModule("UCU");
        var startup = module.DefineType("UCU.StartUp", TypeAttributes.Public);
        startup.DefineMethod("ABUI", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes).GetILGenerator().Emit(OpCodes.Ret);
        var main = module.DefineType("UCU.Main", TypeAttributes.Public);
        main.DefineField("UI", typeof(Transform), FieldAttributes.Public);
        main.DefineField("Minbutton", typeof(RectTransform), FieldAttributes.Public);
        var move = main.DefineMethod("MoveTo", MethodAttributes.Public, typeof(void), new[] { typeof(bool) });
        move.DefineParameter(1, ParameterAttributes.None, "Bool");
        move.GetILGenerator().Emit(OpCodes.Ret);
        // CreateType finishes each type so its methods can be looked up and their patch owners
        // read.
        var abui = startup.CreateType().GetMethod("ABUI");
        var moveTo = main.CreateType().GetMethod("MoveTo");
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        // Starting the game again with the types loaded installs the patches; its console output
        // is captured for the compatibility message.
        try { TestSetup.Play(); }
        finally { Console.SetOut(console); }
        Assert.Contains(MainPlugin.PluginId, Harmony.GetPatchInfo(abui).Owners);
        Assert.Contains(MainPlugin.PluginId, Harmony.GetPatchInfo(moveTo).Owners);
        Assert.Contains("UCM UI compatibility installed", log.ToString());
    }
}
