/*
 * Harmony patches and helpers that add star tiers to the native unit spawn, damage, death, gold
 * label and unit roster UI while Scope.Active is true; otherwise the native methods run unchanged.
 * A spawn temporarily rescales the shared blueprint's sizeMultiplier by star tier and tags the
 * spawned unit with a SpawnMarker. It then restores the native size, and nested spawns chain
 * through a thread-static stack. Damage patching snapshots victim health before TakeDamage and
 * reports only the health actually lost to class, battle and gear effects. Roster buttons built
 * from StarRosterData get a StarRosterTag, and the setup, selection and lookup patches key buttons
 * by unit ID plus tier index, so several tiers of one unit can exist as separate cards.
 */
using Landfall.TABS;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TabsTeamfightTactics.Next {
  [HarmonyPatch]
  internal static class NativeSizePatch {
    /// <summary>
    /// Per-spawn record of the blueprint's native size, the linear size ratio applied, the star
    /// tier, and the enclosing spawn's record, so nested spawns form a stack.
    /// </summary>
    internal sealed class State {
      public UnitBlueprint Blueprint;
      public float Saved, Ratio;
      public int Stars;
      public State Parent;
      public bool Restored;
    }
    /// <summary>
    /// Innermost spawn in progress on this thread; when non-null, a spawn is running inside another
    /// and inherits its star count.
    /// </summary>
    [ThreadStaticAttribute] static State active;

    /// <summary>
    /// Selects the single declared Spawn overload with nine parameters whose fourth is a ref Unit;
    /// Single throws if zero or several overloads match.
    /// </summary>
    static MethodBase TargetMethod() {
      return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).Single(m=>m.Name=="Spawn" && m.GetParameters().Length==9 && m.GetParameters()[3].ParameterType==typeof(Unit).MakeByRefType());
    }
    static void Prefix(UnitBlueprint __instance, Team team, ref Vector3 posistion, out State __state) {
      __state=null;
      if(!Scope.Active || __instance==null) return;
      // Nested spawns reuse the outer spawn's tier; only a top-level spawn asks the bridge for a
      // star count.
      int stars=active!=null ? active.Stars : Scope.C.Bridge.SpawnStar(__instance,team,posistion);
      float native=__instance.sizeMultiplier;
      float adjusted=StarRules.SpawnSize(native,stars,__instance.Entity.Name);
      // Ratio is the linear scale, for example native 1.0 and adjusted 1.5 gives 1.5; a native
      // size of zero or less yields 1 to avoid dividing by zero.
      __state=new State{Blueprint=__instance,Saved=native,Ratio=native>0f ? adjusted/native : 1f,Stars=stars,Parent=active};
      active=__state;
      // The blueprint is shared, so anything spawning from it sees this multiplier until Restore
      // writes the saved value back.
      __instance.sizeMultiplier=adjusted;
    }
    static void Postfix(Unit unitToSpawn, State __state) {
      // Restore runs before the null checks, so the blueprint and the stack are reset even when no
      // unit came back.
      Restore(__state);
      if(__state==null || unitToSpawn==null) return;
      SpawnMarker marker=unitToSpawn.GetComponent<SpawnMarker>() ?? unitToSpawn.gameObject.AddComponent<SpawnMarker>();
      marker.Stars=__state.Stars;
      // Health scales with the square of the size ratio: a ratio of 1.5 gives 2.25.
      marker.NativeHealthRatio=__state.Ratio*__state.Ratio;
      // Units created while another spawn was active, or during a bridge extra spawn, are marked
      // as summons.
      marker.Summon=GameBridge.SpawningExtra || __state.Parent!=null;
    }
    /// <summary>
    /// Restore is idempotent through Restored, because both Postfix and Finalizer call it; it also
    /// pops the stack back to the parent.
    /// </summary>
    static void Restore(State s) {
      if(s==null || s.Restored) return;
      s.Restored=true;
      if(s.Blueprint!=null) s.Blueprint.sizeMultiplier=s.Saved;
      active=s.Parent;
    }
    /// <summary>
    /// Finalizer runs even when Spawn throws, so the size and stack are still restored; returning
    /// the exception rethrows it unchanged.
    /// </summary>
    static Exception Finalizer(Exception __exception, State __state) {
      Restore(__state);
      return __exception;
    }
  }

  [HarmonyPatch(typeof(HealthHandler),"TakeDamage",new[]{typeof(float),typeof(Vector3),typeof(Unit),typeof(DamageType)})]
  internal static class ActualDamagePatch {
    // Carries attacker, victim, pre-hit health and attack tokens from Prefix to Postfix; a default
    // snapshot means there is nothing to report.
    struct Snapshot { public Unit Source, Victim; public float Health; public ClassEffects.AttackToken Attack; public ClassEffects.AttackToken Context; }
    static void Prefix(HealthHandler __instance, Unit damager, ref float damage, out Snapshot __state) {
      __state=default;
      if(!Scope.Active || !Scope.C.InBattle) return;
      // Damage with no damager is attributed to the source of the current class-effect attack, if
      // that token is valid.
      Unit source=damager ?? (ClassEffects.Valid(ClassEffects.Current) ? ClassEffects.Current.Source : null);
      if(source==null) return;
      DataHandler data=__instance.GetComponent<DataHandler>();
      // Missing, dead or same-team victims leave the default snapshot, so no effects fire.
      if(data==null || data.unit==null || data.Dead || data.unit.Team==source.Team) return;
      __state=new Snapshot{Source=source,Victim=data.unit,Health=data.health,Context=ClassEffects.Current};
      // Reserve may change damage through the ref before the native TakeDamage applies it.
      __state.Attack=ClassEffects.Reserve(source,data.unit,ref damage);
    }
    static void Postfix(Snapshot __state) {
      if(!Scope.Active || __state.Victim==null || __state.Victim.data==null) return;
      // Counted damage is health actually lost, with negative post-hit health treated as 0 and the
      // result clamped to 0..pre-hit health: 30 health falling to -10 counts 30, and healing
      // counts 0.
      float damage=Math.Min(__state.Health,Math.Max(0f,__state.Health-Math.Max(0f,__state.Victim.data.health)));
      // The reserved attack is finished, flagged by whether any health was lost.
      ClassEffects.Finish(__state.Attack,damage>0f);
      ClassEffects.HealthChanged(__state.Victim);
      if(damage>0f) { BattleEffects.DamageDealt(__state.Source,__state.Victim,damage,Scope.C.Run); if(ClassEffects.Valid(__state.Context)) GearEffects.Hit(__state.Context,__state.Source,__state.Victim); }
    }
    // Postfix does not run when TakeDamage throws, so the reserved attack is finished here as not
    // landed.
    static Exception Finalizer(Exception __exception, Snapshot __state) {
      if(__exception != null) ClassEffects.Finish(__state.Attack,false);
      return __exception;
    }
  }

  [HarmonyPatch(typeof(HealthHandler),"Die",new[]{typeof(Unit)})]
  internal static class DeathPatch {
    // Exceptions from death observers go to Scope.Error instead of propagating into the native
    // Die.
    static void Postfix(HealthHandler __instance) { if(Scope.Active && Scope.C.InBattle) try { BattleEffects.ObserveDeath(__instance.GetComponentInParent<Unit>()); } catch(Exception e) { Scope.Error(e); } }
  }

  [HarmonyPatch(typeof(MoneyUI),"SetMoney")]
  internal static class NativeGoldLabelPatch {
    /// <summary>
    /// While active, replaces the native label entirely: it shows ∞ in free mode with infinite
    /// gold, otherwise the run's gold, and returning false skips the native SetMoney.
    /// </summary>
    static bool Prefix(MoneyUI __instance) {
      if(!Scope.Active) return true;
      if(__instance.moneyText!=null) __instance.moneyText.text=Scope.C.Run.FreeMode && Scope.C.Run.FreeInfiniteGold ? "∞" : Scope.C.Run.Gold.ToString();
      return false;
    }
  }

  internal static class NativeRendererCache {
    /// <summary>
    /// Makes every color handler under root, inactive ones included, re-initialise after the
    /// hierarchy changed.
    /// </summary>
    internal static void HierarchyChanged(Transform root) {
      if(root==null) return;
      foreach(UnitColorHandler handler in root.GetComponentsInChildren<UnitColorHandler>(true))
        handler.ForceReInitialize();
    }
  }

  [HarmonyPatch(typeof(UnitColorHandler),"SetMaterial")]
  internal static class NativeMaterialTransitionPatch {
    /// <summary>
    /// Re-initialising before every SetMaterial makes the handler include renderers added or
    /// removed since its last initialisation.
    /// </summary>
    static void Prefix(UnitColorHandler __instance) { __instance.ForceReInitialize(); }
  }

  internal static class StarTierSelection {
    /// <summary>
    /// A replay tier in 1..5 wins over the selected tier. If the preferred tier is valid but has no
    /// remaining units, 0 is returned rather than another tier; for example selected 3, replay 0
    /// and remaining(3)=0 gives 0. Only when neither is in 1..5 does it scan upward from 1 for the
    /// first tier with units.
    /// </summary>
    internal static int Resolve(int selected, int replay, Func<int,int> remaining) {
      int preferred=replay>=1 && replay<=5 ? replay : selected;
      if(preferred>=1 && preferred<=5) return remaining(preferred)>0 ? preferred : 0;
      for(int s=1;s<=5;s++) if(remaining(s)>0) return s;
      return 0;
    }
  }

  /// <summary>
  /// Marks a roster button as a tier card and owns the labels and border added to it.
  /// </summary>
  public sealed class StarRosterTag : MonoBehaviour {
    public int Stars, Index;
    public string UnitId;
    public TMP_Text StarLabel, CountLabel;
    internal GameObject TierBorder;
    internal int BorderStars;
    NativeRectState nativeName;
    bool cardArranged;
    /// <summary>
    /// Moves the native name text to a center pivot, horizontally centered and 21 units above the
    /// card's bottom edge, after snapshotting its rect so RestoreNativeRects can undo it; it runs
    /// once until restored.
    /// </summary>
    internal void ArrangeCard(UnitButton button) {
      if(cardArranged) return;
      LocalizeText local=AccessTools.Field(typeof(UnitButton),"m_unitName").GetValue(button) as LocalizeText;
      if(local!=null && local.Text!=null) {
        RectTransform rect=local.Text.rectTransform;
        nativeName=new NativeRectState(rect);
        RectTransform card=button.transform as RectTransform;
        rect.pivot=new Vector2(0.5f,0.5f);
        // The point is computed in the card's local space and converted to world space, so it
        // follows the card's scale.
        if(card!=null) rect.position=card.TransformPoint(new Vector3(card.rect.center.x,card.rect.yMin+21f,0f));
      }
      cardArranged=true;
    }
    internal void RestoreNativeRects() {
      nativeName?.Restore();
      nativeName=null;
      cardArranged=false;
    }
    /// <summary>
    /// Snapshot of anchors, pivot, size delta and anchored position, written back verbatim by
    /// Restore.
    /// </summary>
    sealed class NativeRectState {
      internal RectTransform Rect;
      Vector2 min,max,pivot,size,position;
      internal NativeRectState(RectTransform rect) {
        Rect=rect;
        min=rect.anchorMin;
        max=rect.anchorMax;
        pivot=rect.pivot;
        size=rect.sizeDelta;
        position=rect.anchoredPosition;
      }
      internal void Restore() {
        if(Rect==null) return;
        Rect.anchorMin=min;
        Rect.anchorMax=max;
        Rect.pivot=pivot;
        Rect.sizeDelta=size;
        Rect.anchoredPosition=position;
      }
    }
    /// <summary>
    /// When the mode is off, this restores the name layout and hides the added elements every frame
    /// without destroying them.
    /// </summary>
    void LateUpdate() {
      if(Scope.Active) return;
      RestoreNativeRects();
      if(StarLabel!=null) StarLabel.gameObject.SetActive(false);
      if(CountLabel!=null) CountLabel.gameObject.SetActive(false);
      if(TierBorder!=null) TierBorder.SetActive(false);
    }
    void OnDisable() { RestoreNativeRects(); }
    void OnDestroy() { RestoreNativeRects(); }
  }

  internal sealed class StarRosterData : UnitButton.UnitButtonData {
    internal readonly int Stars;
    internal readonly int Index;
    internal StarRosterData(UnitBlueprint unit, PlacementUI ui, int stars, int index, bool unlocked)
      : base(unit, ui, unlocked, false) { Stars=stars; Index=index; }
  }

  internal static class NativeStarRoster {
    /// <summary>
    /// Refreshes a tagged card: it arranges the name, locks the card when the bridge has no
    /// remaining units of its tier, hides the native cost, and creates or updates the star and
    /// count labels and the border.
    /// </summary>
    internal static void Update(UnitButton button) {
      StarRosterTag tag=button.GetComponent<StarRosterTag>();
      if(tag==null || !Scope.Active) return;
      tag.ArrangeCard(button);
      int count=Scope.C.Bridge.Remaining(tag.UnitId,tag.Stars);
      button.SetUnlocked(count>0,false);
      TMP_Text cost=AccessTools.Field(typeof(UnitButton),"m_cost").GetValue(button) as TMP_Text;
      string stars=new string('★',tag.Stars);
      Color starColor=UiPalette.StarColor(tag.Stars);
      // If a native card pool recycles this instance into another tier, replace its full-card border.
      if(tag.TierBorder!=null && tag.BorderStars!=tag.Stars) { UnityEngine.Object.Destroy(tag.TierBorder); tag.TierBorder=null; }
      // Only tiers of three stars and above get a border, and BorderStars records the tier it was
      // drawn for.
      if(tag.Stars>=3 && tag.TierBorder==null) { tag.TierBorder=TierFrame(button,tag.Stars); tag.BorderStars=tag.Stars; }
      if(tag.TierBorder!=null) tag.TierBorder.SetActive(tag.Stars>=3);
      if(cost!=null) cost.enabled=false;
      // Both labels are created once, taking the cost text's font, and only when the cost text
      // exists.
      if(tag.StarLabel==null && cost!=null) {
        tag.StarLabel=Label(button,cost,"TftStars",new Vector2(.5f,1),new Vector2(0,-3),new Vector2(96,12),TextAlignmentOptions.Center,12);
        tag.StarLabel.rectTransform.pivot=new Vector2(.5f,1f);
        tag.CountLabel=Label(button,cost,"TftCount",new Vector2(.5f,0),new Vector2(0,6),new Vector2(96,10),TextAlignmentOptions.Center,12);
        tag.CountLabel.rectTransform.pivot=new Vector2(.5f,.5f);
      }
      if(tag.StarLabel!=null) {
        tag.StarLabel.gameObject.SetActive(true);
        // Five stars uses a white base with a four-corner prismatic vertex gradient; lower tiers
        // use the flat tier colour with the gradient disabled.
        tag.StarLabel.text=stars; tag.StarLabel.color=tag.Stars>=5 ? Color.white : starColor; tag.StarLabel.enableVertexGradient=tag.Stars>=5;
        if(tag.Stars>=5) tag.StarLabel.colorGradient=new VertexGradient(UiPalette.PrismaticColor(0),UiPalette.PrismaticColor(.25f),UiPalette.PrismaticColor(.5f),UiPalette.PrismaticColor(.75f));
      }
      if(tag.CountLabel!=null) {
        tag.CountLabel.gameObject.SetActive(true);
        // Shows for example ×2, turning grey at zero.
        tag.CountLabel.text="×"+count;
        tag.CountLabel.color=count>0?Color.white:Color.gray;
      }
    }
    /// <summary>
    /// FindObjectsOfTypeAll also returns tags on inactive objects, so hidden cards are cleaned too.
    /// </summary>
    internal static void ClearAll() {
      foreach(StarRosterTag tag in Resources.FindObjectsOfTypeAll<StarRosterTag>()) Remove(tag);
    }
    /// <summary>
    /// Restores the name layout, then destroys the labels, the border and the tag itself; Unity
    /// defers the destruction until the end of the frame.
    /// </summary>
    internal static void Remove(StarRosterTag tag) {
      if(tag==null) return;
      tag.RestoreNativeRects();
      if(tag.StarLabel!=null) UnityEngine.Object.Destroy(tag.StarLabel.gameObject);
      if(tag.CountLabel!=null) UnityEngine.Object.Destroy(tag.CountLabel.gameObject);
      if(tag.TierBorder!=null) UnityEngine.Object.Destroy(tag.TierBorder);
      UnityEngine.Object.Destroy(tag);
    }
    // A full-card border keeps every higher tier visibly distinct at roster scale; prismatic adds a
    // rainbow accent. The edges do not take raycasts, so native hover keeps working.
    static GameObject TierFrame(UnitButton button,int stars) {
      GameObject root=new GameObject(stars>=5?"TftPrismaticBorder":"TftTierBorder",typeof(RectTransform));
      root.transform.SetParent(button.transform,false);
      RectTransform rootRect=root.GetComponent<RectTransform>();
      rootRect.anchorMin=Vector2.zero; rootRect.anchorMax=Vector2.one; rootRect.offsetMin=rootRect.offsetMax=Vector2.zero;
      // Sides 0 to 3 are top, right, bottom and left, each a 2-unit strip stretched along its
      // edge.
      for(int side=0;side<4;side++) {
        GameObject edge=new GameObject("Prismatic edge",typeof(RectTransform),typeof(Image));
        edge.transform.SetParent(root.transform,false);
        RectTransform rect=edge.GetComponent<RectTransform>();
        if(side==0 || side==2) {
          float y=side==0 ? 1 : 0;
          rect.anchorMin=new Vector2(0,y); rect.anchorMax=new Vector2(1,y); rect.pivot=new Vector2(.5f,y);
          rect.sizeDelta=new Vector2(0,2); rect.anchoredPosition=Vector2.zero;
        } else {
          float x=side==1 ? 1:0;
          rect.anchorMin=new Vector2(x,0); rect.anchorMax=new Vector2(x,1); rect.pivot=new Vector2(x,.5f);
          rect.sizeDelta=new Vector2(2,0); rect.anchoredPosition=Vector2.zero;
        }
        Image image=edge.GetComponent<Image>(); image.raycastTarget=false;
        TacticsHud.HorizontalGradient gradient=edge.AddComponent<TacticsHud.HorizontalGradient>();
        gradient.Vertical=side==1 || side==3;
        // At prismatic tier each side spans a quarter of the colour cycle, so side 2 runs from 0.5
        // to 0.75; lower tiers map top 0→0.25, right 0.5→0.25, bottom 0.25→0.5 and left 0.25→0.
        float from=stars>=5?side*.25f:(side==0?0:side==1?.5f:side==2?.25f:.25f);
        float to=stars>=5?(side+1)*.25f:(side==0 || side==1?.25f:side==2?.5f:0);
        gradient.Left=UiPalette.StarFrameColor(stars,from);
        gradient.Right=UiPalette.StarFrameColor(stars,to);
      }
      return root;
    }
    /// <summary>
    /// Builds a single-line, truncating label that ignores raycasts, anchored and pivoted at
    /// anchor, auto-sizing between 8 and fontSize.
    /// </summary>
    static TMP_Text Label(UnitButton button,TMP_Text source,string name,Vector2 anchor,Vector2 offset,Vector2 size,TextAlignmentOptions alignment,float fontSize) {
      GameObject o=new GameObject(name,typeof(RectTransform),typeof(TextMeshProUGUI)); o.transform.SetParent(button.transform,false);
      RectTransform r=o.GetComponent<RectTransform>(); r.anchorMin=r.anchorMax=r.pivot=anchor; r.anchoredPosition=offset; r.sizeDelta=size;
      TextMeshProUGUI t=o.GetComponent<TextMeshProUGUI>(); t.font=source.font; t.fontSize=fontSize; t.alignment=alignment;
      t.raycastTarget=false; t.enableAutoSizing=true; t.fontSizeMin=8; t.fontSizeMax=fontSize; t.enableWordWrapping=false; t.overflowMode=TextOverflowModes.Truncate; return t;
    }
    /// <summary>
    /// Among active tags in index order, picks the tier the bridge has selected, else the first
    /// tier with remaining units, else null.
    /// </summary>
    internal static UnitButton PreferredButton(PlacementUI ui) {
      StarRosterTag[] tags=ui.GetComponentsInChildren<StarRosterTag>(false).OrderBy(t=>t.Index).ToArray();
      StarRosterTag selected=tags.FirstOrDefault(t=>Scope.C.Bridge.IsSelectedTier(t.UnitId,t.Stars))
        ?? tags.FirstOrDefault(t=>Scope.C.Bridge.Remaining(t.UnitId,t.Stars)>0);
      return selected==null ? null : selected.GetComponent<UnitButton>();
    }
  }

  [HarmonyPatch(typeof(UnitButton),"ShowCost")]
  internal static class FixedRosterDisplayPatch {
    /// <summary>
    /// Tagged cards show only the icon; their labels come from NativeStarRoster.Update instead of
    /// the cost texts.
    /// </summary>
    static bool Prefix(UnitButton __instance, Image ___m_icon, TMP_Text ___m_cost, TMP_Text ___m_customUnitCost) {
      if(!Scope.Active || __instance.GetComponent<StarRosterTag>()==null) return true;
      if(___m_cost!=null) ___m_cost.enabled=false;
      if(___m_customUnitCost!=null) ___m_customUnitCost.enabled=false;
      if(___m_icon!=null) ___m_icon.enabled=true;
      return false;
    }
  }

  [HarmonyPatch(typeof(UnitButton),"SetupUnit",new[]{typeof(UnitButton.UnitButtonData)})]
  internal static class NativeStarSetupPatch {
    internal sealed class State { internal DatabaseID Last; }
    // Inactive mode or plain UnitButtonData strips any tag left on a reused button; StarRosterData
    // creates or updates the tag.
    static void Prefix(UnitButton __instance, UnitButton.UnitButtonData unitButtonData, out State __state) {
      __state=null;
      StarRosterData data=unitButtonData as StarRosterData;
      StarRosterTag tag=__instance.GetComponent<StarRosterTag>();
      if(!Scope.Active || data==null) { if(tag!=null) NativeStarRoster.Remove(tag); return; }
      StarRosterTag made=tag ?? __instance.gameObject.AddComponent<StarRosterTag>();
      made.Stars=data.Stars; made.Index=data.Index; made.UnitId=GameDatabase.Id(data.unit.Entity.GUID);
      // UnitButton dedupes equal database IDs as a human hover cache. Suppress it only while creating
      // our named tier instances, then immediately restore the static field.
      FieldInfo last=AccessTools.Field(typeof(UnitButton),"_lastSelectedUnit");
      // The old value is kept in __state and written back by Finalizer, which runs whether
      // SetupUnit returns or throws.
      __state=new State{Last=(DatabaseID)last.GetValue(null)};
      last.SetValue(null,default(DatabaseID));
    }
    static void Postfix(UnitButton __instance) {
      if(!Scope.Active) return;
      NativeStarRoster.Update(__instance);
      StarRosterTag tag=__instance.GetComponent<StarRosterTag>();
      // Re-selection of the bridge's selected tier is deferred one frame through a coroutine on
      // the button.
      if(tag!=null && Scope.C.Bridge.IsSelectedTier(tag.UnitId,tag.Stars)) __instance.StartCoroutine(RestoreSelection(__instance,tag));
    }
    static IEnumerator RestoreSelection(UnitButton button,StarRosterTag tag) {
      yield return null;
      // The conditions are checked again because the mode, button or selection may change during
      // the frame wait.
      if(Scope.Active && button!=null && tag!=null && Scope.C.Bridge.IsSelectedTier(tag.UnitId,tag.Stars)) button.SelectUnit(false);
    }
    static Exception Finalizer(Exception __exception, State __state) {
      if(__state!=null) AccessTools.Field(typeof(UnitButton),"_lastSelectedUnit").SetValue(null,__state.Last);
      return __exception;
    }
  }

  [HarmonyPatch(typeof(PlacementUI),"SelectUnit")]
  internal static class NativeStarSelectPatch {
    /// <summary>
    /// The tier is recorded in the bridge before the native selection runs.
    /// </summary>
    static void Prefix(UnitButton button) {
      if(!Scope.Active || button==null) return;
      StarRosterTag tag=button.GetComponent<StarRosterTag>();
      if(tag!=null) Scope.C.Bridge.SelectTier(tag.UnitId,tag.Stars);
    }
    static void Postfix(UnitButton button, ref int ___m_lastSelectedUnitIndex) {
      if(!Scope.Active || button==null) return;
      StarRosterTag tag=button.GetComponent<StarRosterTag>();
      // Overwrites the native index with the tier index, so the lookup patch can find this exact
      // card.
      if(tag!=null) ___m_lastSelectedUnitIndex=tag.Index;
    }
  }

  [HarmonyPatch(typeof(PlacementUI),"SelectFirstUnitButton")]
  internal static class NativeStarFirstPatch {
    /// <summary>
    /// Replaces the native first-button choice; if no tier qualifies, nothing is selected and the
    /// native method is still skipped.
    /// </summary>
    static bool Prefix(PlacementUI __instance) {
      if(!Scope.Active) return true;
      UnitButton first=NativeStarRoster.PreferredButton(__instance);
      if(first!=null) { first.SelectUnit(false); first.OnExit(); }
      return false;
    }
  }

  [HarmonyPatch(typeof(UILayoutGroup),"GetUnitButton")]
  internal static class NativeStarIndexedLookupPatch {
    /// <summary>
    /// Only for the placement unit layout group: matches both unit ID and the last selected tier
    /// index, and returns null without falling back to the native lookup when none matches.
    /// </summary>
    static bool Prefix(UILayoutGroup __instance, DatabaseID ID, ref UnitButton __result) {
      if(!Scope.Active || PlacementUI.Instance==null) return true;
      PlacementUI ui=PlacementUI.Instance;
      if(AccessTools.Field(typeof(PlacementUI),"unitLayoutGroup").GetValue(ui)!=__instance) return true;
      int index=(int)AccessTools.Field(typeof(PlacementUI),"m_lastSelectedUnitIndex").GetValue(ui);
      StarRosterTag tag=__instance.GetComponentsInChildren<StarRosterTag>(false).FirstOrDefault(t=>t.Index==index && t.UnitId==GameDatabase.Id(ID));
      __result=tag==null?null:tag.GetComponent<UnitButton>(); return false;
    }
  }
}
