/*
 * Defines the equipment catalog and the runtime gear effects for units in battle. GearCatalog
 * builds every item once at startup: seven components, the two-component recipes, a radiant copy
 * of each recipe item, and one emblem per trait, each with a generated description. GearRules
 * holds the pure arithmetic for stacking, interval ticks, health, range and heals. GearEffects
 * uses those rules during battle: Attack marks on-hit effects or spawns projectiles, Hit applies
 * the marked effects to each victim, Damage turns dealt damage into ally heals, and Tick runs
 * timed heals from per-unit clocks that Transform and Reset maintain. The Harmony patch keeps the
 * active attack token set while damage-over-time effects update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Globalization;
using Newtonsoft.Json;
using LandfallUnit = Landfall.TABS.Unit;

namespace TabsTeamfightTactics.Next {
/// <summary>
/// Plain data record for one item. Percent fields are fractions (.10 means 10%), and the Flat
/// fields are absolute amounts. ProcEvery 0 means the effect never fires through
/// GearRules.ShouldProc. SelfHealInterval defaults to 2 seconds for every item.
/// </summary>
public class GearDef{public string Id,Name,Description,RecipeA,RecipeB,Ability,Effect,EmblemTrait;public bool Component,Radiant;public float HealthFlat,DamagePercent,HastePercent,Lifesteal,HealPercent,MovePercent,RangePercent,HealthPercent,RangeFlat,TeamHealDamageRatio,TeamHealPercent,TeamHealInterval,AttackHastePerStack;public int ProcEvery;public float SelfHealInterval=2f;}
public static class GearCatalog{
/// <summary>
/// Built once when the class is first used. Find and Combine search this list in order, so the
/// first entry with a given Id wins.
/// </summary>
public readonly static List<GearDef> All=Build();
/// <summary>
/// Components are added first, then each recipe item followed directly by its radiant copy, then
/// emblems. The pair of ids passed to Add is the recipe.
/// </summary>
private static List<GearDef> Build(){var all=new List<GearDef>();Component(all,new GearDef{Id="belt",Name="腰带",HealthFlat=200});Component(all,new GearDef{Id="sword",Name="剑",DamagePercent=.05f});Component(all,new GearDef{Id="bow",Name="弓",HastePercent=.10f});Component(all,new GearDef{Id="glove",Name="拳套",MovePercent=.10f});Component(all,new GearDef{Id="scythe",Name="镰刀",Lifesteal=.02f});Component(all,new GearDef{Id="staff",Name="木棍",HealPercent=.01f});Component(all,new GearDef{Id="pistol",Name="手枪",RangeFlat=1});
Add(all,"belt","belt",new GearDef{Id="warmog",Name="斯巴达胸甲",HealthFlat=600,HealthPercent=.15f});Add(all,"belt","sword",new GearDef{Id="zeke",Name="骑士盾牌",HealthFlat=400,DamagePercent=.10f,Ability="MOVE_MISC_BLOCKSLOW"});Add(all,"belt","bow",new GearDef{Id="icebow",Name="冰弓",HealthFlat=200,HastePercent=.20f,Effect="ice_hit",ProcEvery=1});Add(all,"belt","glove",new GearDef{Id="stoneplate",Name="挑战者手套",HealthFlat=300,MovePercent=.20f,Ability="MOVE_GOOD_BLOCKSHIELD"});Add(all,"belt","scythe",new GearDef{Id="crescent",Name="月牙刃",HealthFlat=200,Lifesteal=.06f});Add(all,"belt","staff",new GearDef{Id="holyarmor",Name="神圣胸甲",HealthFlat=400,HealPercent=.04f});Add(all,"belt","pistol",new GearDef{Id="garand",Name="加兰德步枪",HealthFlat=200,RangePercent=.20f});
Add(all,"sword","sword",new GearDef{Id="deathblade",Name="毁灭长剑",DamagePercent=.55f});Add(all,"sword","bow",new GearDef{Id="giantslayer",Name="光辉飞镖",DamagePercent=.10f,Effect="attack_haste_stack",AttackHastePerStack=.10f});Add(all,"sword","glove",new GearDef{Id="bloodthirster",Name="螃蟹拳套",DamagePercent=.05f,MovePercent=.05f,Ability="MOVE_MISC_SHOGUN_DODGE"});Add(all,"sword","scythe",new GearDef{Id="voidblade",Name="虚空大剑",DamagePercent=.10f,Lifesteal=.20f});Add(all,"sword","staff",new GearDef{Id="wizardstaff",Name="巫师法杖",DamagePercent=.07f,TeamHealDamageRatio=.40f});Add(all,"sword","pistol",new GearDef{Id="flamethrower",Name="喷火器",DamagePercent=.10f,RangePercent=.20f,Effect="fire_hit",ProcEvery=2});
Add(all,"bow","bow",new GearDef{Id="rfc",Name="连弩",HastePercent=.60f,RangePercent=2});Add(all,"bow","glove",new GearDef{Id="throwingaxe",Name="飞斧",HastePercent=.20f,MovePercent=.20f,Effect="ullr_axe",ProcEvery=4});Add(all,"bow","scythe",new GearDef{Id="potion",Name="药水瓶",HastePercent=.05f,Lifesteal=.04f,Effect="potion_projectile",ProcEvery=3});Add(all,"bow","staff",new GearDef{Id="arbiterbook",Name="神圣仲裁人之书",HastePercent=.05f,Effect="magic_homing",ProcEvery=1});Add(all,"bow","pistol",new GearDef{Id="heavycrossbow",Name="重弩",HastePercent=.20f,RangeFlat=2,Effect="ballista_bolt",ProcEvery=4});
Add(all,"glove","glove",new GearDef{Id="dragonfist",Name="超级拳击手套",DamagePercent=.05f,MovePercent=.10f,Ability="MOVE_MISC_DRAGONPUNCH"});Add(all,"glove","scythe",new GearDef{Id="deathbringer",Name="死亡使者战刃",DamagePercent=.10f,MovePercent=.20f,Lifesteal=.04f,Ability="MOVE_MISC_MOVE_REAPERDEATH"});Add(all,"glove","staff",new GearDef{Id="solarstaff",Name="太阳能法杖",MovePercent=.10f,HealPercent=.02f,Ability="MOVE_GOOD_MOVE_SOLAR_MAELSTROM"});Add(all,"glove","pistol",new GearDef{Id="claws",Name="利爪",MovePercent=.20f,RangeFlat=2,Ability="MOVE_EVIL_ASSASSIN_POOF"});
Add(all,"staff","staff",new GearDef{Id="healerstaff",Name="治疗师法杖",HealthFlat=100,TeamHealPercent=.05f,TeamHealInterval=5f});Add(all,"staff","pistol",new GearDef{Id="crowbar",Name="撬棍",HealPercent=.02f,Ability="MOVE_MISC_MOVE_JARL_ENRAGE"});
Add(all,"pistol","pistol",new GearDef{Id="awp",Name="AWP",RangePercent=2f,DamagePercent=1f,HastePercent=-.50f});
Add(all,"scythe","scythe",new GearDef{Id="reaperscythe",Name="死神之镰",DamagePercent=.10f,Lifesteal=.10f,Ability="MOVE_MISC_MOVE_REAPERWINGS"});Add(all,"scythe","staff",new GearDef{Id="witchstaff",Name="女巫法杖",Lifesteal=.04f,HastePercent=.20f,Effect="witch_orb",ProcEvery=1});Add(all,"scythe","pistol",new GearDef{Id="gatling",Name="加特林",Lifesteal=.02f,HastePercent=.80f,DamagePercent=-.50f});
// One emblem per EmblemRules key. Emblems have no recipe and no stats, so Split returns null for
// them and RandomId never picks them.
foreach(var e in EmblemRules.Keys) all.Add(new GearDef{Id="emblem_"+e,Name=EmblemRules.Name(e)+"转职",EmblemTrait=e,Description="携带者获得"+EmblemRules.Name(e)+"羁绊。"});
return all;}
private static void Component(List<GearDef> all,GearDef gear){gear.Component=true;gear.Description=Describe(gear);all.Add(gear);} 
/// <summary>
/// The radiant copy keeps the recipe, ability, effect and intervals. It doubles each numeric stat,
/// except that damage and haste go through RadiantBonus, so penalties such as the gatling's -50%
/// damage stay at -50% rather than becoming -100%. The radiant throwing axe procs every 3 attacks
/// instead of 4.
/// </summary>
private static void Add(List<GearDef> all,string recipeA,string recipeB,GearDef gear){gear.RecipeA=recipeA;gear.RecipeB=recipeB;gear.Description=Describe(gear);all.Add(gear);var radiant=new GearDef{Id="radiant_"+gear.Id,Name="光明·"+gear.Name,RecipeA=recipeA,RecipeB=recipeB,Radiant=true,Ability=gear.Ability,Effect=gear.Effect,ProcEvery=gear.Id=="throwingaxe"?3:gear.ProcEvery,SelfHealInterval=gear.SelfHealInterval,TeamHealInterval=gear.TeamHealInterval,HealthFlat=gear.HealthFlat*2,HealthPercent=gear.HealthPercent*2,DamagePercent=RadiantBonus(gear.DamagePercent),HastePercent=RadiantBonus(gear.HastePercent),Lifesteal=gear.Lifesteal*2,HealPercent=gear.HealPercent*2,MovePercent=gear.MovePercent*2,RangePercent=gear.RangePercent*2,RangeFlat=gear.RangeFlat*2,TeamHealDamageRatio=gear.TeamHealDamageRatio*2,TeamHealPercent=gear.TeamHealPercent*2,AttackHastePerStack=gear.AttackHastePerStack*2};radiant.Description=Describe(radiant);all.Add(radiant);}
/// <summary>
/// Only positive values are doubled. For example, .20 becomes .40, and -.50 stays -.50.
/// </summary>
private static float RadiantBonus(float value){return value>0?value*2:value;}
/// <summary>
/// Uses the invariant culture and at most two decimals, so .05*100 prints as 5 and 1.5 prints as
/// 1.5 on any system locale.
/// </summary>
private static string Number(float value){return value.ToString("0.##",CultureInfo.InvariantCulture);}
private static string Percent(float value){return Number(value*100)+"%";}
/// <summary>
/// Zero stats produce no text. Positive values get an explicit plus sign, and negative values keep
/// the sign from the number itself.
/// </summary>
private static void Bonus(List<string> text,string label,float value,bool percent){if(value!=0)text.Add(label+" "+(value>0?"+":"")+(percent?Percent(value):Number(value)));}
/// <summary>
/// Builds the tooltip by joining the non-zero parts in a fixed order: health, damage, haste, move,
/// range, lifesteal, heals, effect, ability.
/// </summary>
private static string Describe(GearDef gear){
var text=new List<string>();
Bonus(text,"生命",gear.HealthFlat,false);Bonus(text,"最大生命",gear.HealthPercent,true);
// Deathblade and its radiant copy show a fixed split text instead of the generic damage line. The
// generic line would print +55% or +110% from DamagePercent.
if(gear.Id=="deathblade"||gear.Id=="radiant_deathblade")text.Add(gear.Radiant?"伤害 +30%，额外伤害 +80%（相加共 +110%）":"伤害 +15%，额外伤害 +40%（相加共 +55%）");else Bonus(text,"伤害",gear.DamagePercent,true);
Bonus(text,"攻击速度",gear.HastePercent,true);Bonus(text,"移动速度",gear.MovePercent,true);Bonus(text,"射程",gear.RangeFlat,false);Bonus(text,"射程",gear.RangePercent,true);
if(gear.Lifesteal>0)text.Add("吸血 "+Percent(gear.Lifesteal));
// The interval comes from SelfHealInterval, the same value that Tick uses as the period for this
// heal.
if(gear.HealPercent>0)text.Add("每 "+Number(gear.SelfHealInterval)+" 秒回复自身最大生命 "+Percent(gear.HealPercent));
if(gear.TeamHealDamageRatio>0)text.Add("造成伤害时，为每名存活友军回复实际伤害的 "+Percent(gear.TeamHealDamageRatio)+" 生命");
if(gear.TeamHealPercent>0)text.Add("每 "+Number(gear.TeamHealInterval)+" 秒为全体存活友军回复各自最大生命 "+Percent(gear.TeamHealPercent));
if(gear.Effect=="attack_haste_stack")text.Add("每次攻击叠加 "+Percent(gear.AttackHastePerStack)+" 攻击速度，无层数上限");
else if(gear.Effect=="ice_hit")text.Add("每次攻击命中附加寒冰效果");
else if(gear.Effect=="fire_hit")text.Add("每 "+gear.ProcEvery+" 次攻击命中附加火焰弓效果");
else if(gear.Effect=="ullr_axe")text.Add("每 "+gear.ProcEvery+" 次攻击追加乌勒尔飞斧");
else if(gear.Effect=="potion_projectile")text.Add("每 "+gear.ProcEvery+" 次攻击追加原版药水瓶");
else if(gear.Effect=="witch_orb")text.Add("每次攻击追加女巫法球");
else if(gear.Effect=="magic_homing")text.Add("每次攻击追加追踪魔法弹");
else if(gear.Effect=="ballista_bolt")text.Add("每 "+gear.ProcEvery+" 次攻击追加弩炮箭");
if(gear.Ability=="MOVE_MISC_BLOCKSLOW")text.Add("获得抛射物格挡");else if(gear.Ability=="MOVE_GOOD_BLOCKSHIELD")text.Add("获得守护者护盾");else if(gear.Ability=="MOVE_MISC_SHOGUN_DODGE")text.Add("获得将军闪避");else if(gear.Ability=="MOVE_MISC_DRAGONPUNCH")text.Add("获得神龙拳");else if(gear.Ability=="MOVE_MISC_MOVE_REAPERWINGS")text.Add("获得死神触手");else if(gear.Ability=="MOVE_MISC_MOVE_REAPERDEATH")text.Add("获得死神爆炸");else if(gear.Ability=="MOVE_GOOD_MOVE_SOLAR_MAELSTROM")text.Add("获得太阳风暴");else if(gear.Ability=="MOVE_EVIL_ASSASSIN_POOF")text.Add("获得杀手隐身");else if(gear.Ability=="MOVE_MISC_MOVE_JARL_ENRAGE")text.Add("获得激怒");
// The parts are joined with a full-width comma. An item with nothing to describe gets an empty
// description.
return string.Join("，",text);}
public static GearDef Find(string id){return All.Find(x=>x.Id==id);}
/// <summary>
/// Only two known components can combine. The recipe match ignores order, so ("sword","belt") and
/// ("belt","sword") both give "zeke". Radiant copies share the recipe but are excluded, so the base
/// item is always returned. Returns null for anything else.
/// </summary>
public static string Combine(string a,string b){var first=Find(a);var second=Find(b);if(first==null||second==null||!first.Component||!second.Component)return null;var result=All.Find(x=>!x.Component&&!x.Radiant&&((x.RecipeA==a&&x.RecipeB==b)||(x.RecipeA==b&&x.RecipeB==a)));return result==null?null:result.Id;}
/// <summary>
/// The inverse of Combine for base recipe items. Components, radiant items, emblems and unknown ids
/// all return null.
/// </summary>
public static string[] Split(string id){var gear=Find(id);return gear==null||gear.Component||gear.Radiant||gear.RecipeA==null?null:new[]{gear.RecipeA,gear.RecipeB};}
/// <summary>
/// Picks uniformly from non-emblem items with the requested component and radiant flags. Since no
/// component is radiant, asking for component and radiant together returns null.
/// </summary>
public static string RandomId(System.Random random,bool component,bool radiant=false){if(random==null)throw new ArgumentNullException("random");var candidates=All.FindAll(x=>x.Component==component&&x.Radiant==radiant&&string.IsNullOrEmpty(x.EmblemTrait));return candidates.Count>0?candidates[random.Next(candidates.Count)].Id:null;}
}
internal static class GearEffects{
/// <summary>
/// Elapsed-time accumulators keyed by "&lt;gear token&gt;:self" or "&lt;gear token&gt;:team", so
/// two copies of the same item on one unit keep separate clocks.
/// </summary>
private sealed class Runtime{internal readonly Dictionary<string,float> Clocks=new Dictionary<string,float>();}
/// <summary>
/// Created when an attack procs ice or fire. Victims makes each victim receive the marked effects
/// at most once per stamp, even if one attack hits it several times.
/// </summary>
internal sealed class HitStamp{internal bool Ice,Fire;internal readonly HashSet<LandfallUnit> Victims=new HashSet<LandfallUnit>();}
/// <summary>
/// Entries are created lazily by State and only removed by Transform or Reset. Heal clocks
/// therefore persist for a unit until one of those is called.
/// </summary>
private readonly static Dictionary<LandfallUnit,Runtime> States=new Dictionary<LandfallUnit,Runtime>();
private static Runtime State(LandfallUnit unit){Runtime state;if(!States.TryGetValue(unit,out state)){state=new Runtime();States[unit]=state;}return state;}
/// <summary>
/// Treats a unit as alive only with data present, not flagged dead, health above zero and its
/// GameObject active.
/// </summary>
private static bool Alive(LandfallUnit unit){return unit!=null&&unit.data!=null&&!unit.data.Dead&&unit.data.health>0&&unit.gameObject.activeInHierarchy;}
/// <summary>
/// Ignores dead units and non-finite or non-positive amounts, and never raises health above
/// maxHealth.
/// </summary>
private static void Heal(LandfallUnit unit,float amount){if(Alive(unit)&&amount>0&&!float.IsNaN(amount)&&!float.IsInfinity(amount))unit.data.health=Mathf.Min(unit.data.maxHealth,unit.data.health+amount);}
/// <summary>
/// Duplicate items with the same effect count once, through GearRules.UniqueEffects.
/// </summary>
internal static float AttackHaste(UnitState state,int attacks){return GearRules.AttackHasteBonus(state.Equipped.Where(x=>x!=null).Select(x=>x.DefId),attacks);}

/// <summary>
/// Runs once per attack with the unit's attack counter. Ice and fire only mark the returned stamp,
/// to be applied later in Hit. Projectile effects spawn at once. Returns null when no on-hit effect
/// procs.
/// </summary>
internal static HitStamp Attack(UnitState source,int attack){
if(source==null||!Alive(source.Unit))return null;HitStamp stamp=null;var seen=new HashSet<string>();
// Each effect is recorded as seen before the proc check. So when a unit carries both the base and
// radiant throwing axe, only the first one in Equipped is used, and its ProcEvery (4 or 3) decides
// the proc.
foreach(var gear in source.Equipped){var def=gear==null?null:GearCatalog.Find(gear.DefId);if(def==null||string.IsNullOrEmpty(def.Effect)||!seen.Add(def.Effect)||!GearRules.ShouldProc(attack,def.ProcEvery))continue;
if(def.Effect=="ice_hit"||def.Effect=="fire_hit"){if(stamp==null)stamp=new HitStamp();if(def.Effect=="ice_hit")stamp.Ice=true;if(def.Effect=="fire_hit")stamp.Fire=true;}
else if(def.Effect=="ullr_axe"||def.Effect=="magic_homing"||def.Effect=="ballista_bolt"||def.Effect=="potion_projectile"||def.Effect=="witch_orb"){
var target=source.Unit.data.targetData==null?null:source.Unit.data.targetData.unit;
// Projectiles only go at a live enemy target. ClassEffects.Current is swapped to a suppressed
// token for the spawn and restored in finally, even if spawning throws.
if(Alive(target)&&target.Team!=source.Unit.Team){var old=ClassEffects.Current;try{ClassEffects.Current=ClassEffects.Suppressed(source.Unit);NativeGearResources.SpawnProjectile(source,target,def.Effect=="ullr_axe"?"axe":def.Effect=="magic_homing"?"arbiter":def.Effect=="ballista_bolt"?"ballista":def.Effect=="potion_projectile"?"potion":"witch_orb");}finally{ClassEffects.Current=old;}}
}}
return stamp;}


/// <summary>
/// Applies a stamp's effects when a hit lands. It skips hits that have no stamp, hits from
/// suppressed tokens, hits whose token belongs to another source, and friendly or dead victims. The
/// effects are applied under a suppressed token, so their own damage does not reach this path again
/// with the original stamp.
/// </summary>
internal static void Hit(ClassEffects.AttackToken token,LandfallUnit source,LandfallUnit victim){
if(token==null||token.SuppressProcs||token.Source!=source||token.Gear==null||!Alive(victim)||source==null||source.Team==victim.Team)return;var stamp=token.Gear;if(!stamp.Victims.Add(victim))return;var old=ClassEffects.Current;try{ClassEffects.Current=ClassEffects.Suppressed(source);if(stamp.Ice)NativeGearResources.ApplyHitEffect(source,victim,"ice");if(stamp.Fire)NativeGearResources.ApplyHitEffect(source,victim,"fire");}finally{ClassEffects.Current=old;}}

/// <summary>
/// Ratios from every equipped item are summed, with duplicates included. For example, 100 damage
/// with one wizard staff (.40) heals each live ally, the source included, by 40.
/// </summary>
internal static void Damage(UnitState source,float actualDamage,IEnumerable<UnitState> units){
if(source==null||!Alive(source.Unit)||actualDamage<=0||float.IsNaN(actualDamage)||float.IsInfinity(actualDamage))return;float ratio=0;
foreach(var gear in source.Equipped){var def=gear==null?null:GearCatalog.Find(gear.DefId);if(def!=null)ratio+=def.TeamHealDamageRatio;}
if(ratio<=0)return;float heal=GearRules.HealFromDamage(actualDamage,ratio);
// Allies come from the given units list. Heal filters out the dead and caps each heal at that
// ally's max health.
foreach(var target in units)if(target!=null&&target.Unit!=null&&target.Unit.Team==source.Unit.Team)Heal(target.Unit,heal);}


/// <summary>
/// Call once per frame with the frame's delta time. Units with no gear or that are dead are
/// skipped, and their clocks do not advance.
/// </summary>
internal static void Tick(IList<UnitState> units,float delta){
foreach(var state in units){if(state==null||!Alive(state.Unit)||state.Equipped.Count==0)continue;var runtime=State(state.Unit);
foreach(var gear in state.Equipped){var def=gear==null?null:GearCatalog.Find(gear.DefId);if(def==null)continue;
// Example: a staff with HealPercent .01 and interval 2, at delta .5, heals 1% of max health on
// every fourth frame. A long frame can yield several ticks at once.
if(def.HealPercent>0){string key=gear.Token+":self";float elapsed;runtime.Clocks.TryGetValue(key,out elapsed);int n=GearRules.IntervalTicks(ref elapsed,delta,def.SelfHealInterval);runtime.Clocks[key]=elapsed;if(n>0)Heal(state.Unit,state.Unit.data.maxHealth*def.HealPercent*n);}
// Heals every live unit on the holder's team, the holder included, by that unit's own max health
// times the percent times the tick count.
if(def.TeamHealPercent>0){string key=gear.Token+":team";float elapsed;runtime.Clocks.TryGetValue(key,out elapsed);int n=GearRules.IntervalTicks(ref elapsed,delta,def.TeamHealInterval);runtime.Clocks[key]=elapsed;if(n>0)foreach(var ally in units)if(ally!=null&&ally.Unit!=null&&ally.Unit.Team==state.Unit.Team&&Alive(ally.Unit))Heal(ally.Unit,ally.Unit.data.maxHealth*def.TeamHealPercent*n);}}}}

/// <summary>
/// Moves the heal clocks to the replacement unit, so a unit that is swapped mid-battle does not
/// restart its heal timers.
/// </summary>
internal static void Transform(UnitState original,UnitState replacement){if(original==null||replacement==null)return;Runtime runtime;if(States.TryGetValue(original.Unit,out runtime)){States.Remove(original.Unit);States[replacement.Unit]=runtime;}}
internal static void Reset(){States.Clear();}
}

/// <summary>
/// Saves the current attack token, then while a battle is active switches to the token tied to this
/// damage-over-time effect. Burn damage is then attributed to the attack that started it.
/// </summary>
[HarmonyPatch(typeof(DamageOverTimeEffect),"Update")]
internal static class GearBurnContextPatch{private static void Prefix(DamageOverTimeEffect __instance,out ClassEffects.AttackToken __state){__state=ClassEffects.Current;if(!Scope.Active||!Scope.C.InBattle)return;var token=ClassEffects.Token(__instance);if(ClassEffects.Valid(token))ClassEffects.Current=token;}private static Exception Finalizer(Exception __exception,ClassEffects.AttackToken __state){ClassEffects.Current=__state;return __exception;}}

public static class GearRules{
/// <summary>
/// Carries the leftover time in elapsed and returns the whole intervals passed. For example,
/// elapsed 1.5, delta 1.2 and interval 2 give total 2.7, one tick, and elapsed .7. Bad delta or
/// interval returns 0 without changing elapsed, and a bad elapsed resets to 0.
/// </summary>
public static int IntervalTicks(ref float elapsed,float delta,float interval){if(!Finite(delta)||delta<=0||!Finite(interval)||interval<=0)return 0;if(!Finite(elapsed)||elapsed<0)elapsed=0;double total=(double)elapsed+delta,times=Math.Floor(total/interval);elapsed=(float)(total%interval);return times>=int.MaxValue?int.MaxValue:(int)times;}
/// <summary>
/// True on attacks every, 2*every and so on. For example, with every 4, attack 4 procs and attack 6
/// does not. Attack 0 and every 0 never proc.
/// </summary>
public static bool ShouldProc(int attackCount,int every){return attackCount>0&&every>0&&attackCount%every==0;}
/// <summary>
/// Keeps one item per effect in first-seen order. A radiant item replaces a base item already kept
/// for the same effect, but the reverse never happens.
/// </summary>
public static List<GearDef> UniqueEffects(IEnumerable<string> gearIds){var unique=new List<GearDef>();if(gearIds==null)return unique;foreach(string id in gearIds){GearDef gear=GearCatalog.Find(id);if(gear==null||string.IsNullOrEmpty(gear.Effect))continue;int old=unique.FindIndex(x=>x.Effect==gear.Effect);if(old<0)unique.Add(gear);else if(gear.Radiant&&!unique[old].Radiant)unique[old]=gear;}return unique;}
/// <summary>
/// Haste grows linearly and without a cap. For example, one giant slayer (.10 per stack) after 5
/// attacks gives .50.
/// </summary>
public static float AttackHasteBonus(IEnumerable<string> gearIds,int attacks){if(attacks<=0)return 0f;float value=0f;foreach(GearDef gear in UniqueEffects(gearIds))value+=gear.AttackHastePerStack;return value*attacks;}


/// <summary>
/// Sums HealPercent across all ids, duplicates included. Unknown ids add nothing.
/// </summary>
public static float SelfHealPercent(IEnumerable<string> gearIds){float value=0;if(gearIds!=null)foreach(string id in gearIds){GearDef gear=GearCatalog.Find(id);if(gear!=null)value+=gear.HealPercent;}return value;}
/// <summary>
/// Flat bonuses are added before the percent multiplier. For example, base 1000 with the warmog
/// gives (1000+600)*1.15 = 1840. The result never goes below 0.
/// </summary>
public static float MaxHealth(float baseHealth,IEnumerable<string> gearIds){float flat=0,percent=0;if(gearIds!=null)foreach(string id in gearIds){GearDef gear=GearCatalog.Find(id);if(gear!=null){flat+=gear.HealthFlat;percent+=gear.HealthPercent;}}return Math.Max(0,(baseHealth+flat)*(1+percent));}
/// <summary>
/// Same shape as MaxHealth. For example, base 5 with the pistol and the garand gives (5+1)*1.2 =
/// 7.2.
/// </summary>
public static float Range(float baseRange,IEnumerable<string> gearIds){float flat=0,percent=0;if(gearIds!=null)foreach(string id in gearIds){GearDef gear=GearCatalog.Find(id);if(gear!=null){flat+=gear.RangeFlat;percent+=gear.RangePercent;}}return Math.Max(0,(baseRange+flat)*(1+percent));}

/// <summary>
/// Multiplies in double and caps at float.MaxValue so huge hits don't overflow to infinity.
/// Non-finite or non-positive input gives 0.
/// </summary>
public static float HealFromDamage(float actualDamage,float ratio){if(!Finite(actualDamage)||!Finite(ratio)||actualDamage<=0||ratio<=0)return 0;double value=(double)actualDamage*ratio;return value>float.MaxValue?float.MaxValue:(float)value;}
/// <summary>
/// Returns the heal that actually fits. For example, current 80, max 100 and a request of 50 give
/// 20. Dead or invalid units get 0.
/// </summary>
public static float ClampHeal(float currentHealth,float maxHealth,float requestedHeal){if(!Finite(currentHealth)||!Finite(maxHealth)||!Finite(requestedHeal)||currentHealth<=0||maxHealth<=0||requestedHeal<=0)return 0;return Math.Min(requestedHeal,Math.Max(0,maxHealth-currentHealth));}
private static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
}

public static class GuideRecipes{
/// <summary>
/// Lists the base recipe items that use the component as either ingredient, in catalog order. A
/// same-component recipe such as belt plus belt appears once.
/// </summary>
public static List<GearDef> ForComponent(IEnumerable<GearDef> catalog,string componentId) {
 var result=new List<GearDef>();
 if(catalog==null||string.IsNullOrEmpty(componentId))return result;
 foreach(var meta in catalog){ if(meta==null||meta.Component||meta.Radiant||string.IsNullOrEmpty(meta.RecipeA)||string.IsNullOrEmpty(meta.RecipeB))continue;
  if(meta.RecipeA==componentId||meta.RecipeB==componentId)result.Add(meta);
 }
 return result;
}
}

public static class HudWorkRules{
/// <summary>
/// The encounter HUD shows only inside an encounter, and only once placement layout is ready, a
/// battle is running, or the round has settled.
/// </summary>
public static bool EncounterVisible(bool inEncounter,bool placementLayoutReady,bool inBattle,bool settled){return inEncounter && (placementLayoutReady || inBattle || settled);}
/// <summary>
/// Run lists are needed only while visible and outside the menu, free setup and fighting.
/// </summary>
public static bool NeedsRunLists(bool menu,bool freeSetup,bool visible,bool fighting){return visible&&!menu&&!freeSetup&&!fighting;}
/// <summary>
/// Sales data adds the selling flag on top of the run-list conditions.
/// </summary>
public static bool NeedsSales(bool selling,bool menu,bool freeSetup,bool visible,bool fighting){return selling&&NeedsRunLists(menu,freeSetup,visible,fighting);}
}

/// <summary>
/// Each new stack gets a fresh 32-hex-digit GUID token and starts at one star with count one.
/// </summary>
[Serializable] public class CardStack{public string UnitId;public long BudgetExemptCopies;public string Token=Guid.NewGuid().ToString("N");public int Stars=1;public int Count=1;}
/// <summary>
/// Token is unique per instance, so Tick keys heal clocks by instance rather than by item kind.
/// </summary>
[Serializable] public class GearInstance{public string DefId;public string Token=Guid.NewGuid().ToString("N");}
}
