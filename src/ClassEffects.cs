/*
 * Tracks class-trait state for each deployed unit during a battle, turning trait counts into stat
 * bonuses, attack-speed changes, one-time abilities, guardian shields and gunner bonus damage.
 * Prepare must run before ApplyStats and CaptureHaste, which do nothing class-specific for units
 * without a registered Runtime. Each melee swing or ranged shot creates an AttackToken, and the
 * thread-static Current carries it while game code runs. The Harmony patches set and restore
 * Current around iterators, projectile spawns, explosions and collisions, and copy it onto spawned
 * objects as NativeAttackTag components, so a later hit can be traced back to its attack. Reset
 * unbinds everything and bumps the epoch, which makes every older token count as stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace TabsTeamfightTactics.Next
{
	internal static class ClassEffects
	{
		/// <summary>
		/// One token per counted attack. Epoch ties it to the battle it was made in, and Extra is
		/// gunner bonus damage that Reserve and Finish hand out to at most one successful hit.
		/// Reserved stops a second reservation while one is still open.
		/// </summary>
		internal sealed class AttackToken
		{
			internal Unit Source;
			internal int Epoch;
			internal float Extra;
			internal bool Consumed;
			internal bool Reserved;
			internal bool SuppressProcs;
			internal GearEffects.HitStamp Gear;
		}
		/// <summary>
		/// Binds one shot iterator to its weapon. Fired makes sure only the first shootEvent seen
		/// during that iterator creates an attack.
		/// </summary>
		internal sealed class ShotBinding
		{
			internal RangeWeapon Weapon;
			internal AttackToken Token;
			internal bool Fired;
		}
		/// <summary>
		/// Holds the Current and CurrentShot values from before an iterator step, so the Finalizer
		/// can put them back.
		/// </summary>
		internal struct HitContext
		{
			internal AttackToken Token;
			internal ShotBinding Shot;
		}

		/// <summary>
		/// Per-unit battle state. The Swings, Shoots, Transforms and BoundWeapons lists record
		/// every subscription and mapping made by Register, so Unbind can undo exactly those.
		/// </summary>
		internal sealed class Runtime
		{
			internal UnitState State;
			internal int Attacks;
			/// <summary>
			/// These flags are copied to the replacement runtime on transformation, so one-time
			/// effects are not granted again to the new body.
			/// </summary>
			internal bool Transformed, GuardianHalf, GuardianStart, PoofGiven;
			internal float HasteFactor, HasteBonus;
			internal GameObject Guardian;
			/// <summary>
			/// A key that is missing counts as 0.
			/// </summary>
			internal int Count(string key) { int value; return Counts.TryGetValue(key, out value) ? value : 0; }
			internal readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
			internal readonly List<GameObject> Added = new List<GameObject>();
			internal readonly HashSet<string> NativeAbilities = new HashSet<string>();
			internal readonly List<KeyValuePair<MeleeWeapon, Action>> Swings = new List<KeyValuePair<MeleeWeapon, Action>>();
			internal readonly List<Weapon> BoundWeapons = new List<Weapon>();
			internal readonly List<KeyValuePair<RangeWeapon, UnityAction>> Shoots = new List<KeyValuePair<RangeWeapon, UnityAction>>();
			internal readonly List<KeyValuePair<UnitSpawner, Action<GameObject>>> Transforms = new List<KeyValuePair<UnitSpawner, Action<GameObject>>>();
		}

		/// <summary>
		/// The attack whose code is running now. The patches save it before a hooked method and
		/// restore it afterwards, so nested calls cannot leak a token outward.
		/// </summary>
		[ThreadStatic]
		internal static AttackToken Current;
		[ThreadStatic]
		internal static ShotBinding CurrentShot;
		private static readonly Dictionary<Unit, Runtime> Units = new Dictionary<Unit, Runtime>();
		private static readonly Dictionary<Weapon, Runtime> Weapons = new Dictionary<Weapon, Runtime>();
		/// <summary>
		/// Holds only the latest swing's token for each collision weapon. Each swing overwrites or
		/// removes it.
		/// </summary>
		private static readonly Dictionary<CollisionWeapon, AttackToken> MeleeHits = new Dictionary<CollisionWeapon, AttackToken>();
		/// <summary>
		/// Keyed by iterator objects. A ConditionalWeakTable does not keep its keys alive, so
		/// finished iterators drop out by themselves.
		/// </summary>
		private static ConditionalWeakTable<object, ShotBinding> Shots = new ConditionalWeakTable<object, ShotBinding>();
		/// <summary>
		/// Raised by Reset. A token whose Epoch differs is ignored by Valid, Tag and Reserve.
		/// </summary>
		private static int epoch;

		private static bool Has(UnitState state, string key) { return state != null && state.HasTrait(key); }
		private static bool Alive(UnitState state) { return state != null && state.Unit != null && state.Unit.data != null && !state.Unit.data.Dead && state.Unit.data.health > 0f; }

		internal static void Prepare(IList<UnitState> deployed)
		{
			foreach (UnitState state in deployed)
				Register(state, null);
		}
		private static Runtime Register(UnitState state, Runtime previous)
		{
			// HasteFactor starts at the unit's base haste until CaptureHaste replaces it.
			Runtime runtime = new Runtime { State = state, Transformed = previous != null, HasteFactor = state.BaseHaste };
			foreach (string key in ClassRules.Keys)
				runtime.Counts[key] = previous != null ? previous.Count(key) : state.Traits.TryGetValue(key, out int count) ? count : 0;
			if (previous != null)
			{
				runtime.Attacks = previous.Attacks;
				runtime.GuardianHalf = previous.GuardianHalf;
				runtime.GuardianStart = previous.GuardianStart;
				runtime.PoofGiven = previous.PoofGiven;
			}
			Units[state.Unit] = runtime;
			// Includes inactive children. The check below skips components whose nearest Unit is a
			// different, nested unit.
			foreach (Component component in state.Unit.GetComponentsInChildren<Component>(true))
			{
				if (component == null || component.GetComponentInParent<Unit>(true) != state.Unit)
					continue;
				if (component is SpecialAbility special && special.Entity != null)
					runtime.NativeAbilities.Add(special.Entity.Name);
				Weapon weapon = component as Weapon;
				if (weapon != null)
				{
					Weapons[weapon] = runtime;
					runtime.BoundWeapons.Add(weapon);
					MeleeWeapon melee = weapon as MeleeWeapon;
					if (melee != null)
					{
						CollisionWeapon collision = melee.GetComponent<CollisionWeapon>();
						// Each swing makes a new token for this weapon's collisions. When Attack
						// returns null, the stored entry is removed, so a later collision cannot
						// reuse an older swing's token.
						Action handler = () =>
						{
							AttackToken attack = Attack(melee);
							if (collision != null)
							{
								if (attack != null)
									MeleeHits[collision] = attack;
								else
									MeleeHits.Remove(collision);
							}
						};
						melee.swingAction += handler;
						// The same delegate instance is kept because Unbind needs it to
						// unsubscribe.
						runtime.Swings.Add(new KeyValuePair<MeleeWeapon, Action>(melee, handler));
					}
					RangeWeapon ranged = weapon as RangeWeapon;
					if (ranged != null && ranged.shootEvent != null)
					{
						UnityAction handler = () => Shoot(ranged);
						ranged.shootEvent.AddListener(handler);
						runtime.Shoots.Add(new KeyValuePair<RangeWeapon, UnityAction>(ranged, handler));
					}
				}
				UnitSpawner spawner = component as UnitSpawner;
				if (spawner != null && NativeClassAbilities.IsTransformation(spawner))
				{
					// When a transformation spawner produces a body with a Unit during battle, the
					// original state and the new unit go to the bridge.
					Action<GameObject> handler = body =>
					{
						if (body == null || !Scope.Active || !Scope.C.InBattle)
							return;
						Unit unit = body.GetComponent<Unit>();
						if (unit != null)
							Scope.C.Bridge.RegisterTransformation(runtime.State, unit);
					};
					spawner.spawnUnitAction += handler;
					runtime.Transforms.Add(new KeyValuePair<UnitSpawner, Action<GameObject>>(spawner, handler));
				}
			}
			return runtime;
		}

		/// <summary>
		/// Arcanist team damage comes from the caller's counts even when the unit is unregistered.
		/// Every other bonus reads the runtime's counts. Health and speed percentages are summed
		/// first and applied once; for example, brawler 0.1 plus guardian 0.15 multiplies by 1.25.
		/// </summary>
		internal static void ApplyStats(UnitState state, Dictionary<string, int> own, ref float hp, ref float flatHp, ref float damage, ref float haste, ref float speed)
		{
			own.TryGetValue("arcanist", out int arcanist);
			damage += ClassRules.ArcanistTeamDamage(arcanist);
			if (!Units.TryGetValue(state.Unit, out Runtime runtime))
				return;
			float healthPercent = 0f, speedPercent = 0f;
			if (Has(state, "assassin"))
			{
				speedPercent += ClassRules.AssassinSpeed(runtime.Count("assassin"));
				state.Lifesteal += ClassRules.AssassinLifesteal(runtime.Count("assassin"));
			}
			if (Has(state, "brawler")) healthPercent += ClassRules.BrawlerHealth(runtime.Count("brawler"));
			if (Has(state, "arcanist")) damage += ClassRules.ArcanistSelfDamage(runtime.Count("arcanist"));
			if (Has(state, "guardian"))
			{
				healthPercent += ClassRules.GuardianHealth(runtime.Count("guardian"));
				flatHp += ClassRules.GuardianFlatHealth(runtime.Count("guardian"));
			}
			if (Has(state, "gunner")) damage += ClassRules.GunnerDamage(runtime.Count("gunner"));
			if (Has(state, "vanguard"))
			{
				flatHp += ClassRules.VanguardFlatHealth(runtime.Count("vanguard"));
				damage += ClassRules.VanguardDamage(runtime.Count("vanguard"));
				haste += ClassRules.VanguardHaste(runtime.Count("vanguard"));
			}
			if (Has(state, "cavalier"))
			{
				healthPercent += ClassRules.CavalierHealth(runtime.Count("cavalier"));
				speedPercent += ClassRules.CavalierSpeed(runtime.Count("cavalier"));
				damage += ClassRules.CavalierDamage(runtime.Count("cavalier"));
			}
			if (Has(state, "colossus"))
			{
				healthPercent += ClassRules.ColossusHealth(runtime.Count("colossus"));
				damage += ClassRules.ColossusDamage(runtime.Count("colossus"));
			}
			// Shapeshifter bonuses apply only to a body registered through Transform.
			if (runtime.Transformed && Has(state, "shapeshifter"))
			{
				flatHp += ClassRules.ShapeshifterFlatHealth(runtime.Count("shapeshifter"));
				healthPercent += ClassRules.ShapeshifterHealth(runtime.Count("shapeshifter"));
				haste += ClassRules.ShapeshifterHaste(runtime.Count("shapeshifter"));
			}
			// Flat health is added before the percentage. For example, hp 100, flatHp 50 and
			// healthPercent 0.2 give 180. flatHp is then zeroed so the caller cannot add it a second
			// time.
			hp = (hp + flatHp) * (1f + healthPercent);
			flatHp = 0f;
			speed *= 1f + speedPercent;
		}

		/// <summary>
		/// Saves the factor and bonus so Attack can recompute speed as Attacks grows. It returns
		/// the bonus plus the rapidfire and gear haste for the current attack count.
		/// </summary>
		internal static float CaptureHaste(UnitState state, float factor, float bonus)
		{
			if (!Units.TryGetValue(state.Unit, out Runtime runtime))
				return bonus;
			runtime.HasteFactor = factor;
			runtime.HasteBonus = bonus;
			return bonus + (Has(state, "rapidfire") ? ClassRules.RapidfireHaste(runtime.Count("rapidfire"), runtime.Attacks) : 0f) + GearEffects.AttackHaste(state, runtime.Attacks);
		}

		internal static AttackToken Attack(Weapon weapon)
		{
			if (!Scope.Active || !Scope.C.InBattle || weapon == null || !Weapons.TryGetValue(weapon, out Runtime runtime) || !Alive(runtime.State))
				return null;
			if (Current != null && Current.SuppressProcs)
				return null;
			// Stops counting at int.MaxValue instead of wrapping around.
			if (runtime.Attacks < int.MaxValue)
				runtime.Attacks++;
			GearEffects.HitStamp gear = GearEffects.Attack(runtime.State, runtime.Attacks);
			float rapidfire = Has(runtime.State, "rapidfire") ? ClassRules.RapidfireHaste(runtime.Count("rapidfire"), runtime.Attacks) : 0f;
			// For example, factor 1.2, bonus 0.1, rapidfire 0.05 and gear 0 give 1.2 × 1.15 =
			// 1.38. The result is never below 0.01.
			float speed = Mathf.Max(0.01f, runtime.HasteFactor * (1f + runtime.HasteBonus + rapidfire + GearEffects.AttackHaste(runtime.State, runtime.Attacks)));
			// Passes the difference between the new target speed and the unit's current
			// multiplier.
			runtime.State.Unit.AddAttackSpeed(speed - runtime.State.Unit.attackSpeedMultiplier);
			int gunners = runtime.Count("gunner");
			// Extra damage is set only on attacks that ClassRules marks as gunner procs.
			float extra = Has(runtime.State, "gunner") && ClassRules.IsGunnerProc(gunners, runtime.Attacks) ? ClassRules.GunnerExtraDamage(gunners) : 0f;
			return new AttackToken { Source = runtime.State.Unit, Epoch = epoch, Extra = extra, Gear = gear };
		}
		/// <summary>
		/// While such a token is Current, Attack returns null and Reserve refuses it, so the damage
		/// it covers neither counts as an attack nor procs.
		/// </summary>
		internal static AttackToken Suppressed(Unit source) { return new AttackToken { Source = source, Epoch = epoch, SuppressProcs = true }; }
		internal static bool Valid(AttackToken token) { return token != null && token.Epoch == epoch; }
		internal static void BindShot(RangeWeapon weapon, object iterator)
		{
			if (!Scope.Active || !Scope.C.InBattle || !Weapons.ContainsKey(weapon))
				return;
			// ConditionalWeakTable.Add throws if the key already exists, so any older binding is
			// removed first. The same applies in BindIterator.
			Shots.Remove(iterator);
			Shots.Add(iterator, new ShotBinding { Weapon = weapon });
		}
		/// <summary>
		/// Runs from the shootEvent. It acts only while the bound iterator for this weapon is
		/// stepping, because the iterator prefix set CurrentShot. The token becomes Current
		/// straight away, so projectiles spawned later in the same step are tagged with it.
		/// </summary>
		private static void Shoot(RangeWeapon weapon)
		{
			ShotBinding shot = CurrentShot;
			if (shot == null || shot.Weapon != weapon || shot.Fired)
				return;
			shot.Fired = true;
			shot.Token = Attack(weapon);
			Current = shot.Token;
		}
		/// <summary>
		/// The binding has no Weapon and is already marked Fired. The iterator prefix therefore
		/// restores its token as Current but leaves CurrentShot null, so no new attack can start. A
		/// null token leaves the iterator unbound.
		/// </summary>
		internal static void BindIterator(object iterator, AttackToken token)
		{
			if (token != null)
			{
				Shots.Remove(iterator);
				Shots.Add(iterator, new ShotBinding { Token = token, Fired = true });
			}
		}
		internal static ShotBinding Shot(object iterator) { ShotBinding shot; return Shots.TryGetValue(iterator, out shot) ? shot : null; }
		internal static AttackToken Melee(CollisionWeapon weapon) { AttackToken token; return MeleeHits.TryGetValue(weapon, out token) ? token : null; }
		internal static void Tag(GameObject body, AttackToken token)
		{
			if (body == null)
				return;
			NativeAttackTag tag = body.GetComponent<NativeAttackTag>();
			// A stale or null token clears an existing tag rather than removing the component.
			if (token == null || token.Epoch != epoch)
			{
				if (tag != null)
					tag.Token = null;
				return;
			}
			if (tag == null)
				tag = body.AddComponent<NativeAttackTag>();
			tag.Token = token;
		}
		internal static AttackToken Token(Component component)
		{
			// Searches the component's own object and its parents.
			NativeAttackTag tag = component == null ? null : component.GetComponentInParent<NativeAttackTag>();
			return tag == null ? null : tag.Token;
		}
		/// <summary>
		/// Called in place of Instantiate inside ProjectileHit.Spawn. Its parameters and return
		/// type match, so the stack the caller expects stays the same.
		/// </summary>
		internal static GameObject InstantiateEffect(GameObject prefab, Vector3 position, Quaternion rotation)
		{
			GameObject effect = UnityEngine.Object.Instantiate(prefab, position, rotation);
			Tag(effect, Current);
			return effect;
		}
		/// <summary>
		/// Adds a token's Extra to damage once, and only when the attack is Current, still valid,
		/// made by this source and aimed at a living enemy with positive damage. For example,
		/// damage 40 with Extra 15 becomes 55. The returned token must be passed to Finish.
		/// </summary>
		internal static AttackToken Reserve(Unit source, Unit victim, ref float damage)
		{
			AttackToken token = Current;
			if (token == null || token.SuppressProcs || token.Epoch != epoch || token.Consumed || token.Reserved || token.Extra <= 0f || token.Source != source || source == null || victim == null || source.Team == victim.Team || victim.data == null || victim.data.Dead || victim.data.health <= 0f || damage <= 0f)
				return null;
			token.Reserved = true;
			damage += token.Extra;
			return token;
		}
		/// <summary>
		/// Marks the token Consumed only when damage actually landed. If the hit failed, the bonus
		/// stays available for a later hit of the same attack.
		/// </summary>
		internal static void Finish(AttackToken token, bool damaged)
		{
			if (token == null)
				return;
			token.Reserved = false;
			if (damaged)
				token.Consumed = true;
		}
		internal static void StartAbilities()
		{
			foreach (Runtime runtime in Units.Values)
				StartAbilities(runtime);
		}
		private static void Add(Runtime runtime, string key, bool shield = false)
		{
			GameObject added = NativeClassAbilities.Attach(runtime.State, key, shield);
			if (added != null)
				runtime.Added.Add(added);
		}
		private static void StartAbilities(Runtime runtime)
		{
			UnitState state = runtime.State;
			// Given once per unit, and the flag survives transformation. It is skipped when the
			// unit already has the ability natively.
			if (Has(state, "assassin") && ClassRules.Tier("assassin", runtime.Count("assassin")) >= 3 && !runtime.PoofGiven)
			{
				runtime.PoofGiven = true;
				if (!runtime.NativeAbilities.Contains(NativeClassAbilities.Assassin))
					Add(runtime, NativeClassAbilities.Assassin);
			}
			if (Has(state, "colossus") && ClassRules.Tier("colossus", runtime.Count("colossus")) > 0)
			{
				// The god block takes the place of the normal block. If the unit natively has the
				// god block, nothing is added.
				string key = ClassRules.ColossusGodBlock(runtime.Count("colossus")) ? NativeClassAbilities.GodBlock : NativeClassAbilities.NormalBlock;
				if (!runtime.NativeAbilities.Contains(key) && !runtime.NativeAbilities.Contains(NativeClassAbilities.GodBlock))
					Add(runtime, key);
			}
			if (Has(state, "guardian") && ClassRules.GuardianStartShield(runtime.Count("guardian")) && !runtime.GuardianStart)
			{
				runtime.GuardianStart = true;
				Shield(runtime);
			}
		}
		/// <summary>
		/// Destroys the previous guardian object first, so the runtime tracks at most one shield
		/// object.
		/// </summary>
		private static void Shield(Runtime runtime)
		{
			NativeClassAbilities.Destroy(runtime.Guardian);
			runtime.Guardian = NativeClassAbilities.Attach(runtime.State, NativeClassAbilities.Guardian, true);
			if (runtime.Guardian != null)
				runtime.Added.Add(runtime.Guardian);
		}
		/// <summary>
		/// Fires once, at or below half health; with max health 800 that is at 400 or less.
		/// </summary>
		internal static void HealthChanged(Unit unit)
		{
			if (unit == null || !Units.TryGetValue(unit, out Runtime runtime) || runtime.GuardianHalf || !Alive(runtime.State) || !Has(runtime.State, "guardian") || ClassRules.Tier("guardian", runtime.Count("guardian")) == 0)
				return;
			if (unit.data.health <= unit.data.maxHealth * 0.5f)
			{
				runtime.GuardianHalf = true;
				Shield(runtime);
			}
		}
		/// <summary>
		/// Checks every registered unit on each call, so half-health shields trigger even without a
		/// health-change hook.
		/// </summary>
		internal static void Tick()
		{
			foreach (Runtime runtime in Units.Values)
				HealthChanged(runtime.State.Unit);
		}
		/// <summary>
		/// Unbind destroys the old body's added abilities. StartAbilities then re-adds abilities
		/// for the replacement, and the copied flags stop one-time effects from repeating.
		/// </summary>
		internal static void Transform(UnitState original, UnitState replacement)
		{
			if (!Units.TryGetValue(original.Unit, out Runtime previous))
				return;
			Unbind(previous);
			Units.Remove(original.Unit);
			StartAbilities(Register(replacement, previous));
		}
		private static void Unbind(Runtime runtime)
		{
			foreach (KeyValuePair<MeleeWeapon, Action> handler in runtime.Swings)
				if (handler.Key != null)
				{
					handler.Key.swingAction -= handler.Value;
					Weapons.Remove(handler.Key);
				}
			foreach (KeyValuePair<RangeWeapon, UnityAction> handler in runtime.Shoots)
				if (handler.Key != null && handler.Key.shootEvent != null)
					handler.Key.shootEvent.RemoveListener(handler.Value);
			foreach (Weapon weapon in runtime.BoundWeapons)
				if (weapon != null)
					Weapons.Remove(weapon);
			foreach (KeyValuePair<UnitSpawner, Action<GameObject>> handler in runtime.Transforms)
				if (handler.Key != null)
					handler.Key.spawnUnitAction -= handler.Value;
			foreach (GameObject added in runtime.Added)
				NativeClassAbilities.Destroy(added);
		}
		/// <summary>
		/// The weak table is replaced to drop every shot binding. Raising epoch invalidates tokens
		/// still held by tags or iterators left in the scene.
		/// </summary>
		internal static void Reset()
		{
			foreach (Runtime runtime in Units.Values)
				Unbind(runtime);
			Units.Clear();
			Weapons.Clear();
			MeleeHits.Clear();
			Shots = new ConditionalWeakTable<object, ShotBinding>();
			Current = null;
			CurrentShot = null;
			epoch++;
		}
	}

	[HarmonyPatch(typeof(RangeWeapon), "DelayShoot")]
	internal static class ClassRangedAttackPatch
	{
		/// <summary>
		/// Binds the iterator that DelayShoot returns before it starts running.
		/// </summary>
		private static void Postfix(RangeWeapon __instance, System.Collections.IEnumerator __result)
		{
			if (__result != null)
				ClassEffects.BindShot(__instance, __result);
		}
	}

	[HarmonyPatch]
	internal static class ClassRangedIteratorPatch
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			// Targets MoveNext on the nested iterator type whose name begins with each prefix.
			// Single throws if no type or more than one type matches.
			yield return Iterator(typeof(RangeWeapon), "<DelayShoot>");
			yield return Iterator(typeof(ProjectileHit), "<SpawnAfterDelay>");
		}
		private static MethodInfo Iterator(Type type, string name)
		{
			Type iterator = type.GetNestedTypes(BindingFlags.NonPublic).Single(t => t.Name.StartsWith(name, StringComparison.Ordinal));
			return iterator.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
		}
		/// <summary>
		/// Saves the outer context, then installs this iterator's binding for this step. An unbound
		/// iterator runs with no token instead of inheriting the caller's.
		/// </summary>
		private static void Prefix(object __instance, out ClassEffects.HitContext __state)
		{
			__state = new ClassEffects.HitContext { Token = ClassEffects.Current, Shot = ClassEffects.CurrentShot };
			ClassEffects.ShotBinding shot = ClassEffects.Shot(__instance);
			ClassEffects.CurrentShot = shot != null && shot.Weapon != null ? shot : null;
			ClassEffects.Current = shot == null ? null : shot.Token;
		}
		/// <summary>
		/// Restores the saved context even when MoveNext throws. Returning __exception rethrows it
		/// unchanged.
		/// </summary>
		private static Exception Finalizer(Exception __exception, ClassEffects.HitContext __state)
		{
			ClassEffects.Current = __state.Token;
			ClassEffects.CurrentShot = __state.Shot;
			return __exception;
		}
	}

	[HarmonyPatch(typeof(ProjectileHit), "SpawnAfterDelay")]
	internal static class ClassDelayedProjectileEffectPatch
	{
		private static void Postfix(ProjectileHit __instance, System.Collections.IEnumerator __result)
		{
			if (__result != null)
				ClassEffects.BindIterator(__result, ClassEffects.Current ?? ClassEffects.Token(__instance));
		}
	}

	[HarmonyPatch(typeof(RangeWeapon), "SetProjectileStats")]
	internal static class ClassSpawnedProjectilePatch
	{
		private static void Postfix(GameObject spawnedObject)
		{
			// Every projectile that RangeWeapon sets up inherits the attack that is Current.
			ClassEffects.Tag(spawnedObject, ClassEffects.Current);
		}
	}

	[HarmonyPatch]
	internal static class ClassHitContextPatch
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.Method(typeof(ProjectileHit), "Hit");
			yield return AccessTools.Method(typeof(ProjectileHit), "Spawn");
			yield return AccessTools.Method(typeof(CollisionWeapon), "OnCollisionEnter");
			yield return AccessTools.Method(typeof(Explosion), "Explode");
		}
		/// <summary>
		/// A collision weapon uses only its latest swing's token, even if that is null. The other
		/// hooked methods keep Current or fall back to the tag on the instance's hierarchy.
		/// </summary>
		private static void Prefix(Component __instance, out ClassEffects.AttackToken __state)
		{
			__state = ClassEffects.Current;
			ClassEffects.Current = __instance is CollisionWeapon ? ClassEffects.Melee((CollisionWeapon)__instance) : ClassEffects.Current ?? ClassEffects.Token(__instance);
		}
		private static Exception Finalizer(Exception __exception, ClassEffects.AttackToken __state)
		{
			ClassEffects.Current = __state;
			return __exception;
		}
	}

	[HarmonyPatch(typeof(ProjectileHit), "Spawn")]
	internal static class ClassProjectileChildSpawnPatch
	{
		/// <summary>
		/// Replaces each Instantiate&lt;GameObject&gt;(GameObject, Vector3, Quaternion) call with
		/// InstantiateEffect. The opcode is set to Call because the replacement is static, and
		/// every other instruction passes through unchanged.
		/// </summary>
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			MethodInfo replacement = AccessTools.Method(typeof(ClassEffects), "InstantiateEffect");
			foreach (CodeInstruction instruction in instructions)
			{
				MethodInfo method = instruction.operand as MethodInfo;
				if (method != null && method.DeclaringType == typeof(UnityEngine.Object) && method.Name == "Instantiate" && method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(GameObject) && method.GetParameters().Length == 3 && method.GetParameters()[1].ParameterType == typeof(Vector3) && method.GetParameters()[2].ParameterType == typeof(Quaternion))
				{
					instruction.opcode = OpCodes.Call;
					instruction.operand = replacement;
				}
				yield return instruction;
			}
		}
	}

	[HarmonyPatch(typeof(TeamHolder), "AddTeamHolder", new Type[] { typeof(GameObject), typeof(GameObject) })]
	internal static class ClassTeamHolderPropagationPatch
	{
		private static void Postfix(GameObject target, GameObject spawner)
		{
			if (!Scope.Active || !Scope.C.InBattle)
				return;
			// An object given a team holder inherits Current, or else the spawner's tag.
			ClassEffects.Tag(target, ClassEffects.Current ?? (spawner == null ? null : ClassEffects.Token(spawner.transform)));
		}
	}
	[HarmonyPatch(typeof(TeamHolder), "AddTeamHolder", new Type[] { typeof(GameObject), typeof(Unit), typeof(TeamHolder) })]
	internal static class ClassTeamHolderCopyPropagationPatch
	{
		// __0 and __2 are the first argument (GameObject) and the third argument (TeamHolder),
		// taken by position.
		private static void Postfix(GameObject __0, TeamHolder __2)
		{
			if (Scope.Active && Scope.C.InBattle)
				ClassEffects.Tag(__0, ClassEffects.Current ?? ClassEffects.Token(__2));
		}
	}
}
