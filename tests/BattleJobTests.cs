/*
 * Drives whole runs of the tactics mode through the test host's player and checks the battle cycle
 * from the start gate to settlement, the next encounter and replay. Each test builds a run with
 * Encounter, which resets the run state and, for any round past 1-1, rebuilds the encounter
 * through Relaunch. Place, Fight and Saved then act as a player would and read the run file. The
 * run object from the controller is edited directly between frames, and the HUD and board pick
 * those edits up on the following frames or on a relaunch. Assertions read the host's text dump of
 * the screen, the units in the scene and the saved file.
 */
using System.IO;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameState;
using TabsTeamfightTactics;
using TabsTeamfightTactics.Next;
using Xunit;

public class BattleJobTests
{
    /// <summary>
    /// A new run with its first augment choice set aside, at the given stage and round with the
    /// given cards ("name:stars") as the roster; a later round's encounter is loaded by leaving
    /// through the game's menu and continuing.
    /// </summary>
    static Host.Player Encounter(int stage, int round, params string[] cards)
    {
        var player = TestSetup.NewRun();
        var run = player.Plugin.Controller.Run;
        // Clearing both the choice kind and its pending entries sets aside the new run's augment
        // choice, which otherwise makes Start battle refuse to begin.
        run.ChoiceKind = null;
        run.PendingChoices.Clear();
        // Adds the round's running number, counting seven rounds per stage, so 3-2 gives (3 − 1) ×
        // 7 + 2 = 16.
        run.AugmentRounds.Add((stage - 1) * 7 + round);
        run.Stage = stage;
        run.Round = round;
        run.Roster.Clear();
        // Each card is "name:stars" and the name is looked up in GameDatabase, so "吹箭手:3" becomes
        // one stack of that unit at three stars; a card without a colon throws on the index.
        foreach (var card in cards)
            run.Roster.Add(new CardStack { UnitId = Unit(card.Split(':')[0]).Id, Stars = int.Parse(card.Split(':')[1]) });
        // At 1-1 the encounter already built fits, so sixty frames let the HUD catch up; any other
        // stage or round needs a relaunch for its own encounter to be built.
        if (stage > 1 || round > 1) Relaunch(player);
        else player.Frames(60);
        return player;
    }

    static void Relaunch(Host.Player player)
    {
        var run = player.Plugin.Controller.Run;
        // Emptying the stored encounter lets the relaunch build a new one for the current stage
        // and round; a kept list is replayed as it was, which the loss case in NextEncounter
        // checks.
        run.EncounterUnitIds.Clear();
        run.EncounterStars.Clear();
        TestSetup.Relaunch(player);
    }

    /// <summary>
    /// First throws when no unit has the name, so a renamed unit fails the test here.
    /// </summary>
    static NativeUnit Unit(string name) => GameDatabase.Units.First(u => u.Name == name);

    /// <summary>
    /// Only Blue units are matched, by their UnitState definition name, and the first one the scene
    /// search returns is used.
    /// </summary>
    static Unit OnBoard(string name) =>
        UnityEngine.Object.FindObjectsOfType<Unit>().First(u => u.Team == Team.Blue && u.GetComponent<UnitState>()?.Definition?.Name == name);

    static void Place(Host.Player player, string name, float x, float z)
    {
        // Clicks the roster entry, whose label is the name followed by a star, and expects the
        // host to answer "placed" for the ground point.
        player.Click(name + " ★");
        Assert.Equal("placed", player.Do("place " + x + " " + z));
    }

    static void Fight(Host.Player player)
    {
        player.Do("click Start battle");
        // Polls in steps of 50 frames, up to 4000 frames, for the run to settle; the assertion
        // after it fails any fight that lasts longer.
        for (var i = 0; i < 80 && !player.Plugin.Controller.Run.Settled; i++) player.Frames(50);
        Assert.True(player.Plugin.Controller.Run.Settled);
    }

    /// <summary>
    /// Reads the run file as written so far, so these checks see what has been saved rather than
    /// the live run object.
    /// </summary>
    static string Saved() => File.ReadAllText(RunStore.FilePath);

    [Fact]
    public void StartGate_RefusesAnOpenChoiceAnEmptyOrOverfullBoard_ClaimsTheVault_ThenStarts()
    {
        var player = TestSetup.NewRun();
        var run = player.Plugin.Controller.Run;
        // A fresh run opens with an augment choice, and Start battle is refused while that choice
        // is open.
        Assert.Equal("augment", run.ChoiceKind);
        player.Do("click Start battle");
        Assert.Contains("Notification: 请先完成当前选择。", player.Screen());
        run.ChoiceKind = null;
        run.PendingChoices.Clear();
        run.Roster.Clear();
        foreach (var name in new[] { "吹箭手", "棍棒手", "棍棒手" }) run.Roster.Add(new CardStack { UnitId = Unit(name).Id });
        // Level 2 allows the three placements below; sixty frames let the HUD rebuild around the
        // edited roster.
        run.Level = 2;
        player.Frames(60);

        player.Do("click Start battle");
        Assert.Contains("Notification: 请先放置至少一个单位。", player.Screen());
        Place(player, "吹箭手", -5, 0);
        Place(player, "棍棒手", -5, 5);
        Place(player, "棍棒手", -5, -5);
        // Dropping back to level 1 with three units placed makes the team too large, so the start
        // is refused and the game stays in Placement.
        run.Level = 1;
        player.Do("click Start battle");
        Assert.Contains("Notification: 队伍人数超过上限，请先移除单位。", player.Screen());
        Assert.Equal(GameStateManager.State.Placement, GameStateManager.Instance.CurrentState);

        // A pending vault is claimed first, then the fight begins and the run panels hide.
        run.Level = 2;
        run.PendingVault = true;
        run.Vault.Add(new Reward { Kind = "gold", Amount = 3 });
        // Gold is read before the click so the vault's 3 gold can be checked after the claim.
        var gold = run.Gold;
        player.Do("click Start battle");
        Assert.Equal(GameStateManager.State.Battle, GameStateManager.Instance.CurrentState);
        Assert.True(player.Plugin.Controller.InBattle);
        Assert.False(run.PendingVault);
        Assert.Equal(gold + 3, run.Gold);
        // The traits are recorded as the fight starts, with tribal counted at 2 for this board.
        Assert.Equal(2, run.LastTraits["tribal"]);
        Assert.Contains("tribal", run.LastFactions);
        var screen = player.Screen();
        Assert.DoesNotContain("Run/", screen);
        Assert.Contains("[Back to placement]", screen);
        Assert.Contains("\"EncounterStarted\": true", Saved());
    }

    [Fact]
    public void Effects_StarsGearAndTraits_SetThePlayersHealthAndDamage_AsTheRulesCompute()
    {
        // Both units at three stars with a belt and a sword on the bench; at 1-1 no relaunch
        // happens.
        var player = Encounter(1, 1, "吹箭手:3", "棍棒手:3");
        var run = player.Plugin.Controller.Run;
        run.Gear.Add(new GearInstance { DefId = "belt" });
        run.Gear.Add(new GearInstance { DefId = "sword" });
        player.Frames(30);
        Place(player, "吹箭手", -5, 0);
        Place(player, "棍棒手", -5, 5);
        // Both items go to the clubber at (-5, 5), so the blowdart carries no gear and its numbers
        // come from its stars alone.
        player.Do("drag 腰带 -5 5");
        player.Do("drag 剑 -5 5");
        var blowdart = OnBoard("吹箭手");
        var clubber = OnBoard("棍棒手");
        // Damage is read as the levelMultiplier of the first Weapon found under the unit.
        float Damage(Unit unit) => unit.GetComponentInChildren<Weapon>().levelMultiplier;

        // Placement: stars (size, health, damage) and gear.
        Assert.Equal(StarRules.Health(90, 3, 1), blowdart.data.maxHealth);
        Assert.Equal(StarRules.DamageMultiplier(3), Damage(blowdart), 3);
        Assert.Equal(StarRules.SpawnSize(1, 3), blowdart.transform.localScale.x, 3);
        // The belt adds a flat 200 health and the sword multiplies damage by 1.05 on top of the
        // star multiplier.
        Assert.Equal(StarRules.Health(150, 3, 1) + 200, clubber.data.maxHealth);
        Assert.Equal(StarRules.DamageMultiplier(3) * 1.05f, Damage(clubber), 3);
        // Three stars outline the unit, also one whose object is inactive when it gets them.
        bool Outlined(Unit unit) => unit.GetComponentsInChildren<UnityEngine.Renderer>(true).Any(r => r.sharedMaterials.Any(m => m.name == "Tactics star outline mask"));
        Assert.True(Outlined(blowdart));
        // The enemy is deactivated around StarOutline.Apply so the outline has to be added while
        // its object is inactive.
        var enemy = UnityEngine.Object.FindObjectsOfType<Unit>().First(u => u.Team == Team.Red && !Outlined(u));
        enemy.gameObject.SetActive(false);
        StarOutline.Apply(enemy, 3);
        enemy.gameObject.SetActive(true);
        Assert.True(Outlined(enemy));

        // Battle: the lone legacy unit (cost 1, double power) gets x5 health, +200 and x2 damage.
        player.Do("click Start battle");
        // Health(90, 3, 1) is 415, the 415/415 of the gear tests, so 415 × 5 + 200 = 2275, the
        // maximum the screen line shows.
        Assert.Equal(StarRules.Health(90, 3, 1) * 5 + TraitRules.LegacyFlatHealth(1), blowdart.data.maxHealth);
        Assert.Equal(StarRules.DamageMultiplier(3) * 2, Damage(blowdart), 3);
        // The clubber's maximum stays at its placement value once the battle starts.
        Assert.Equal(StarRules.Health(150, 3, 1) + 200, clubber.data.maxHealth);
        Assert.Contains(player.Screen().Split('\n'), line => line.StartsWith("  Blue 吹箭手 ★★★") && line.Contains("/2275"));
    }

    [Fact]
    public void Settle_AWinPaysTheStreak_ALossCostsHealthDoubledByTheCursedCrown_AndAtZeroTheRunIsDead()
    {
        var player = Encounter(1, 1, "吹箭手:3");
        var run = player.Plugin.Controller.Run;
        var gold = run.Gold;
        Place(player, "吹箭手", -5, 0);
        Fight(player);
        Assert.Contains("ResultScreen/Panel: Victory | [Continue]", player.Screen());
        Assert.True(run.LastWon);
        Assert.Equal(1, run.WinStreak);
        // One win in a row pays WinStreakGold(1) on top of the gold held before the fight.
        Assert.Equal(gold + EconomyRules.WinStreakGold(1), run.Gold);
        Assert.Contains("\"Settled\": true", Saved());

        // At 3-2 a single one-star unit is expected to lose; health is set to 50 so the loss
        // leaves the run above zero.
        player = Encounter(3, 2, "农民:1");
        run = player.Plugin.Controller.Run;
        run.Health = 50;
        Place(player, "农民", -5, 0);
        Fight(player);
        Assert.Contains("ResultScreen/Panel: Defeat | [Continue]", player.Screen());
        // The loss damage depends on the stage, 3 here, and the false flag; the run survives it.
        Assert.Equal(50 - Rules.LossDamage(3, false), run.Health);
        Assert.False(run.Dead);

        player = Encounter(3, 2, "农民:1");
        run = player.Plugin.Controller.Run;
        // With cursed_crown owned, the loss takes at least the 6 health left; health stops at 0,
        // the run is marked dead and that is saved.
        run.Augments.Add("cursed_crown");
        run.Health = 6;
        Place(player, "农民", -5, 0);
        Fight(player);
        Assert.Equal(0, run.Health);
        Assert.True(run.Dead);
        Assert.Contains("\"Dead\": true", Saved());
    }

    [Fact]
    public void NextEncounter_AfterAWinTheNextRoundLoads_AfterALossTheMenuReplaysIt_AndTheLastFinaleWinCompletesTheRun()
    {
        var player = Encounter(1, 1, "吹箭手:3");
        var run = player.Plugin.Controller.Run;
        Place(player, "吹箭手", -5, 0);
        Fight(player);
        // Gold and the encounter's unit ids are taken after settlement, so only the Continue step
        // is measured.
        var gold = run.Gold;
        var encounter = run.EncounterUnitIds.ToList();
        player.Do("click Continue");
        player.Frames(60);
        Assert.Contains("Run/Text: 回合 1-2", player.Screen());
        // Continue moves the run to 1-2 with 2 experience, at least 5 more gold, one recorded win
        // and a newly drawn encounter, and the bridge reports ready.
        Assert.Equal(2, run.Experience);
        Assert.True(run.Gold >= gold + 5);
        Assert.Equal(1, run.Wins);
        Assert.NotEqual(encounter, run.EncounterUnitIds);
        Assert.True(player.Plugin.Controller.Bridge.Ready);

        player = Encounter(3, 2, "农民:1");
        run = player.Plugin.Controller.Run;
        Place(player, "农民", -5, 0);
        Fight(player);
        encounter = run.EncounterUnitIds.ToList();
        player.Do("click Continue");
        player.Frames(60);
        // After a loss, Continue leaves to the mode menu, whose continue entry shows 97 health and
        // round 3-2; continuing replays the same encounter ids.
        Assert.Contains("Mode menu: [新游戏] | [继续 · 97血 · 3-2]", player.Screen());
        player.Do("click 继续");
        player.Frames(60);
        Assert.Contains("Run/Text: 回合 3-2", player.Screen());
        Assert.Equal(encounter, run.EncounterUnitIds);

        // The last finale round: FinaleStage 2 makes 5-7 the fourth finale fight.
        player = Encounter(1, 1, "吹箭手:5", "吹箭手:5", "棍棒手:5");
        run = player.Plugin.Controller.Run;
        run.FinaleStage = 2;
        run.Stage = 5;
        run.Round = 7;
        run.Level = 5;
        run.Gear.Add(new GearInstance { DefId = "deathblade" });
        run.Gear.Add(new GearInstance { DefId = "warmog" });
        Relaunch(player);
        Assert.Contains("Red 超级农民", player.Screen());
        Place(player, "吹箭手", -5, 0);
        Place(player, "吹箭手", -5, -5);
        Place(player, "棍棒手", -5, 5);
        player.Do("drag 毁灭长剑 -5 0");
        player.Do("drag 斯巴达胸甲 -5 5");
        Fight(player);
        player.Do("click Continue");
        player.Frames(60);
        var screen = player.Screen();
        // Winning the last finale round leaves to the mode menu with no continue entry and marks
        // the run completed, both in memory and in the file.
        Assert.Contains("Mode menu: [新游戏] | (已通关)", screen);
        Assert.Contains("Mode menu/Title: 通关成功", screen);
        Assert.True(run.Completed);
        Assert.Contains("\"Completed\": true", Saved());
    }

    [Fact]
    public void Replay_BackToPlacementMidFight_RestoresTheSetupWithItsGear_AndTheFightStartsAgain()
    {
        var player = Encounter(1, 1, "吹箭手:3");
        var run = player.Plugin.Controller.Run;
        run.Gear.Add(new GearInstance { DefId = "belt" });
        player.Frames(30);
        Place(player, "吹箭手", -5, 0);
        player.Do("drag 腰带 -5 0");
        player.Do("click Start battle");
        player.Frames(100);
        // After 100 frames of battle the blowdart is no longer listed at its placement point.
        Assert.DoesNotContain("at (-5, 0)", player.Screen());

        // Going back mid-fight restores the unit to (-5, 0) at 615 health, 415 for three stars
        // plus the belt's 200, with its belt; the round stays 1-1 and the run stays unsettled.
        Assert.Equal("clicked", player.Do("click Back to placement"));
        var screen = player.Screen();
        Assert.Contains("Blue 吹箭手 ★★★ at (-5, 0) health 615/615 [腰带]", screen);
        Assert.Contains("Run/Text: 回合 1-1", screen);
        Assert.False(player.Plugin.Controller.InBattle);
        Assert.False(run.Settled);

        // The restored setup can be fought again to a win.
        Fight(player);
        Assert.True(run.LastWon);
        // Settled: the result screen has no way back.
        Assert.Equal("nothing to click: Back to placement", player.Do("click Back to placement"));
    }
}
