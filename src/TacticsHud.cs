/*
 * Builds and drives a screen-space overlay HUD for the tactics mode: a mode menu, a free-mode
 * settings screen, the run screen (shop strip, equipment bench, traits list), a reward-choice
 * overlay, a unit sale screen, a browsable guide, toasts and hover tooltips. Initialize creates
 * one persistent canvas and its fixed panels, and Render is then called with a HudModel to pick
 * the active panel. Render rebuilds a panel's children only when a string signature of the model
 * changes, but rewrites the cheap text fields on every call. User input leaves through the
 * ITacticsActions given to Initialize. Update expires toasts, scrolls and delay-hides the tooltip,
 * and keeps everything hidden while GameBridge reports the native UI hidden. Nested components
 * handle hover, drag and drop and mesh effects by reaching into the owning HUD's private state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace TabsTeamfightTactics.Next {
    /// <summary>
    /// MonoBehaviour that owns the HUD canvas; it must receive Initialize (directly or through the
    /// first Render or Notify) before anything is shown.
    /// </summary>
    public class TacticsHud : MonoBehaviour {
        /// <summary>
        /// Sink for every user command (buy, refresh, choose, sell, drop gear and so on); replaced
        /// on each Initialize call even after the canvas already exists.
        /// </summary>
        ITacticsActions actions;
        /// <summary>
        /// Scale from canvas units to screen pixels; once the canvas exists it uses the canvas
        /// scale factor.
        /// </summary>
        public float ReferenceScale {
            get {
                Canvas c = canvasObject == null ? null : canvasObject.GetComponent<Canvas>();
                // The fallback is the geometric mean of the width and height ratios to 1920x1080,
                // which is what a 0.5 width/height match gives; for example 3840x2160 gives sqrt(2
                // * 2) = 2, and 1280x1024 gives sqrt(0.667 * 0.948) ≈ 0.80.
                return c != null && c.scaleFactor > 0 ? c.scaleFactor : Mathf.Sqrt(Screen.width / 1920f * Screen.height / 1080f);
            }
        }
        /// <summary>
        /// menu, guide, freeSetup, play, choices and sales are full-canvas roots made once in
        /// Initialize; shop, gear and traits are children of play that BuildRun and its helpers
        /// recreate on every rebuild.
        /// </summary>
        GameObject canvasObject, menu, freeSetup, play, choices, sales, shop, gear, traits, toast;
        RectTransform canvasRect;
        /// <summary>
        /// Text references that Render rewrites every call when non-null; rebuilds replace them,
        /// and a build that has no such element sets the reference to null so Render skips it.
        /// </summary>
        TextMeshProUGUI header, economy, levelInfo, populationInfo, odds, status, vaultClock, toastText;
        /// <summary>
        /// Faction id chosen on the sale screen; kept across sale rebuilds and reset to the first
        /// faction when it no longer appears in the model.
        /// </summary>
        string saleSelected;
        TextMeshProUGUI saleGold;
        Button refresh, xp, lockButton, claim;
        TMP_FontAsset font;
        /// <summary>
        /// Last value of Signature(model); Render rebuilds only when this differs, so code that
        /// needs a forced rebuild sets it to null.
        /// </summary>
        string signature;
        /// <summary>
        /// Model from the latest Render, reused by button callbacks, drag checks and paths that
        /// re-render without a new model.
        /// </summary>
        HudModel current;
        /// <summary>
        /// Unscaled time at which the toast hides; pushed later by the time spent hidden behind the
        /// native UI.
        /// </summary>
        float toastUntil;
        readonly Color ink = new Color(0.2f, 0.22f, 0.23f, 0.97f);
        readonly Color panel = new Color(0.27f, 0.3f, 0.31f, 0.97f);
        readonly Color gold = new Color(0.94f, 0.76f, 0.32f);
        /// <summary>
        /// True while an equipment icon is being dragged; rebuilds and sidebar geometry updates
        /// wait while it is set so the drag source object stays alive.
        /// </summary>
        bool dragging;
        /// <summary>
        /// The drag in progress, cancelled by Render or HideForNativeUi when dragging is no longer
        /// allowed.
        /// </summary>
        GearDrag activeDrag;
        /// <summary>
        /// Settings edited in place by the free-mode screen; starting the mode sends a new object
        /// built from these values.
        /// </summary>
        readonly FreeModeOptions freeOptions = new FreeModeOptions();
        /// <summary>
        /// Unscaled time before which ResolveFont does no new lookup; reset to 0 when the language
        /// key changes.
        /// </summary>
        float nextFontProbe;
        string fontLanguage;
        string toastMessage;
        TextMeshProUGUI healthText, experienceInfo;
        RectTransform healthFill;
        /// <summary>
        /// Set while the HUD is hidden because GameBridge.NativeUiHidden is true; nativeUiSince
        /// holds when that period began.
        /// </summary>
        bool nativeUiHidden;
        float nativeUiSince;
        /// <summary>
        /// Zero-based page of the equipment bench, clamped into range by BuildGear.
        /// </summary>
        int gearPage;
        /// <summary>
        /// Canvas-unit distance from the canvas top to the top of the sidebar panels; 125 matches
        /// the SidebarTopMargin fallback.
        /// </summary>
        float sidebarTop = 125f;
        /// <summary>
        /// Starts at -1 so the first Render always sees a change of more than 1 unit and adopts the
        /// measured height.
        /// </summary>
        float gearPanelHeight = -1f;
        GameObject tooltip, tooltipRecipe, tooltipMembers, tooltipScrollTrack;
        TextMeshProUGUI tooltipText;
        RectTransform tooltipBody, tooltipScrollThumb;
        /// <summary>
        /// tooltipContentHeight is the full laid-out body height, tooltipScroll how far the body is
        /// scrolled up (0 to content minus visible height), and tooltipWidth the width picked by
        /// LayoutTooltip.
        /// </summary>
        float tooltipContentHeight, tooltipScroll, tooltipWidth;
        TooltipHover tooltipOwner;
        /// <summary>
        /// Summary of the model's screen state from the last Render; when it changes the tooltip is
        /// hidden, because the element it describes may have been rebuilt.
        /// </summary>
        string tooltipPhase;
        GameObject guide, secondaryTooltip;
        bool guideOpen;
        int guideTab;
        /// <summary>
        /// Faction key that filters the guide's unit catalog; the empty string means every faction.
        /// </summary>
        string guideFaction = "";
        string guideTier = "silver";
        Vector2 guideSize;
        /// <summary>
        /// 0 while the pointer is over the tooltip owner; after a pointer exit, the unscaled time
        /// after which Update may hide the tooltip.
        /// </summary>
        float tooltipExitAt;
        /// <summary>
        /// Screen point where the tooltip was opened; Update keeps placing the tooltip relative to
        /// this point, not to the live pointer.
        /// </summary>
        Vector2 tooltipPointer;
        /// <summary>
        /// Trait views built for the guide, keyed by trait key; cleared at the start of every
        /// BuildGuide so each build computes member lists once per trait.
        /// </summary>
        readonly Dictionary<string, FactionBadgeView> guideTraitCache = new Dictionary<string, FactionBadgeView>();

        /// <summary>
        /// Later calls only replace the action sink and return early, because the canvas object is
        /// built once. Panels are added in a set order and later siblings draw above earlier ones,
        /// so the toast and tooltip, added last, draw over the panels.
        /// </summary>
        public void Initialize(ITacticsActions value) {
            actions = value;
            if (canvasObject != null) return;
            ResolveFont();
            // The GraphicRaycaster is what lets buttons and hover components on this canvas
            // receive pointer events.
            canvasObject = new GameObject("Teamfight Tactics HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // The canvas is a separate root object kept across scene loads, which is why OnDestroy
            // has to destroy it explicitly.
            DontDestroyOnLoad(canvasObject);
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 100 draws this overlay above overlay canvases with lower orders.
            canvas.sortingOrder = 100;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            // Scales with the screen around a 1920x1080 reference, weighting width and height
            // equally; all layout numbers in this class are in these reference units.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = .5f;
            canvasRect = canvasObject.GetComponent<RectTransform>();
            menu = Fill("Mode menu", canvasRect, Color.black);
            guide = Fill("Guide", canvasRect, Color.black);
            guide.SetActive(false);
            freeSetup = Fill("Free mode settings", canvasRect, Color.black);
            freeSetup.SetActive(false);
            // The run root gets no Image (null colour), so its empty area does not block pointer
            // events to anything behind it.
            play = Fill("Run", canvasRect, null);
            // The choice overlay dims everything behind it with a nearly opaque black fill.
            choices = Fill("Choices", canvasRect, new Color(0, 0, 0, .94f));
            sales = Fill("Sell units", canvasRect, Color.black);
            sales.SetActive(false);
            // Toast strip hangs from the top centre, 106 units below the top edge.
            toast = Box("Notification", canvasRect, new Vector2(.5f, 1), new Vector2(0, -106), new Vector2(800, 48), ink);
            toast.SetActive(false);
            toastText = Label(toast.transform, "", 22, TextAlignmentOptions.Center);
            tooltip = Box("Item details", canvasRect, new Vector2(.5f, .5f), Vector2.zero, new Vector2(320, 120), ink);
            tooltip.SetActive(false);
            // The tooltip takes raycasts, so elements under it do not receive pointer events while
            // it covers them.
            tooltip.GetComponent<Image>().raycastTarget = true;
            // Clips the body to the tooltip's visible height; scrolling moves the body inside this
            // mask.
            tooltip.AddComponent<RectMask2D>();
            // Body anchored and pivoted at the top-left, so PositionTooltip can scroll it by
            // setting only its y position.
            tooltipBody = Box("Details content", tooltip.transform, new Vector2(0, 1), Vector2.zero, Vector2.zero, Color.clear).GetComponent<RectTransform>();
            tooltipBody.pivot = new Vector2(0, 1);
            tooltipText = Label(tooltipBody, "", 18, TextAlignmentOptions.TopLeft);
            tooltipText.margin = new Vector4(13, 9, 13, 9);
            tooltipText.enableWordWrapping = true;
            tooltipText.enableAutoSizing = false;
            tooltipText.fontSizeMin = 14;
            tooltipText.fontSizeMax = 23;
            tooltipText.overflowMode = TextOverflowModes.Overflow;
            // Row for the two-ingredients-plus-result recipe; ShowTooltip refills it and turns it
            // on only for equipment with all three sprites.
            tooltipRecipe = Box("Equipment recipe", tooltipBody, new Vector2(0, 1), new Vector2(98, -29), new Vector2(170, 40), Color.clear);
            tooltipRecipe.SetActive(false);
            tooltipMembers = Box("Trait members", tooltipBody, new Vector2(0, 1), Vector2.zero, Vector2.zero, Color.clear);
            tooltipMembers.GetComponent<RectTransform>().pivot = new Vector2(0, 1);
            // Thin scroll track on the tooltip's right edge; neither it nor its thumb takes
            // raycasts, so they never steal hover from the tooltip.
            tooltipScrollTrack = Box("Details scroll track", tooltip.transform, new Vector2(1, 1), new Vector2(-5, -8), new Vector2(3, 20), new Color(.4f, .42f, .43f));
            tooltipScrollTrack.GetComponent<RectTransform>().pivot = new Vector2(.5f, 1);
            tooltipScrollTrack.GetComponent<Image>().raycastTarget = false;
            tooltipScrollThumb = Box("Details scroll position", tooltipScrollTrack.transform, new Vector2(.5f, 1), Vector2.zero, new Vector2(3, 20), Color.white).GetComponent<RectTransform>();
            tooltipScrollThumb.pivot = new Vector2(.5f, 1);
            tooltipScrollThumb.GetComponent<Image>().raycastTarget = false;
            tooltipScrollTrack.SetActive(false);
            // All screens start hidden; the first Render decides what to show.
            menu.SetActive(false); play.SetActive(false); choices.SetActive(false);
        }

        /// <summary>
        /// Applies a model to the HUD. In order it handles the open guide, the native-UI hide, the
        /// tooltip reset on screen changes, the font, sidebar geometry, drag validity and panel
        /// visibility, then rebuilds on a signature change, and finally rewrites the per-frame
        /// text. A null model hides the whole canvas.
        /// </summary>
        public void Render(HudModel model) {
            if (canvasObject == null) Initialize(actions);
            current = model;
            // While the guide is open it is the only visible panel, whatever the model says, and
            // nothing else is updated.
            if (guideOpen) { canvasObject.SetActive(true); guide.SetActive(true); menu.SetActive(false); freeSetup.SetActive(false); play.SetActive(false); choices.SetActive(false); sales.SetActive(false); return; }
            // While the native UI is hidden the HUD stays off and the model is only stored in
            // current.
            if (GameBridge.NativeUiHidden && !guideOpen) { HideForNativeUi(); return; }
            // On return, the toast deadline moves later by the hidden time, so it keeps its
            // remaining time; for example, due at 10 s, hidden at 8 s and shown again at 15 s
            // gives a new deadline of 17 s, so 2 s still remain.
            if (nativeUiHidden) { nativeUiHidden = false; toastUntil += Time.unscaledTime - nativeUiSince; }
            // The phase string covers the flags that change which panel or choice set is on
            // screen; a change hides the tooltip.
            string phase = model == null ? "hidden" : model.Menu + "|" + model.FreeSetup + "|" + model.Visible + "|" + model.Fighting + "|" + model.InBattle + "|" + model.Vault + "|" + model.Selling + "|" + model.Choices.Count + "|" + model.ChoiceTitle;
            if (phase != tooltipPhase) { HideTooltip(); tooltipPhase = phase; }
            ResolveFont();
            // Sidebar geometry only matters on the run screen, so it is measured only there.
            if (model != null && model.Visible && !model.Menu && !model.FreeSetup && !model.Selling) {
                float topMargin = SidebarTopMargin();
                // A tolerance of 1 unit stops sub-pixel jitter from causing a full rebuild;
                // clearing signature forces one when the top margin really moved.
                if (Mathf.Abs(topMargin - sidebarTop) > 1 && !dragging) { sidebarTop = topMargin; signature = null; }
                float panelHeight = EquipmentPanelHeight(model);
                if (Mathf.Abs(panelHeight - gearPanelHeight) > 1 && !dragging) { gearPanelHeight = panelHeight; signature = null; }
            }
            // A drag is cancelled as soon as the model no longer allows dragging that token, for
            // example when a battle starts or a choice appears.
            if (activeDrag != null && !DragAllowed(activeDrag.Token)) activeDrag.CancelDrag();
            // The canvas is shown only for the run screen, the menu or the free-mode setup.
            canvasObject.SetActive(model != null && (model.Visible || model.Menu || model.FreeSetup));
            if (model == null || !canvasObject.activeSelf) return;
            menu.SetActive(model.Menu && !model.FreeSetup); freeSetup.SetActive(model.FreeSetup);
            play.SetActive(model.Visible && !model.Menu && !model.FreeSetup && !model.Fighting && !model.Selling); choices.SetActive(!model.Menu && !model.FreeSetup && model.Visible && !model.Fighting && !model.Selling && model.Choices.Count > 0); sales.SetActive(model.Visible && !model.Menu && !model.FreeSetup && !model.Fighting && model.Selling);
            // During a fight (outside menu and setup) the run, choice and sale panels are all off,
            // and the return also skips the text updates below.
            if (model.Fighting && !model.Menu && !model.FreeSetup) { HideTooltip(); toast.SetActive(false); return; }
            string next = Signature(model);
            // Rebuilds are skipped during a drag but signature is not updated, so the change is
            // picked up by the first Render after the drag ends; OnEndDrag also clears signature.
            if (next != signature && !dragging) {
                signature = next;
                // Free setup is checked before the menu, matching the panel activation above,
                // where the menu hides itself when FreeSetup is set.
                if (model.FreeSetup) BuildFreeSetup();
                else if (model.Menu) BuildMenu(model);
                else if (model.Selling) BuildSales(model);
                else { BuildRun(model); BuildChoices(model); }
            }
            // These fields are rewritten every call, outside the signature, so values such as
            // gold, health and vault time update without a rebuild.
            if (header != null) header.text = UiText.Text(model.RoundText ?? "");
            PositionRoundLabel();
            if (economy != null) economy.text = UiText.Text(model.GoldText ?? "");
            if (saleGold != null) saleGold.text = UiText.Text(model.GoldText ?? "");
            string level = model.LevelInfo ?? "";
            // LevelInfo is split at its first double space: the part before goes to the level
            // label and the trimmed rest to the experience label; for example "Lv 5  12/20"
            // becomes "Lv 5" and "12/20". With no double space the experience label is empty.
            int separator = level.IndexOf("  ", StringComparison.Ordinal);
            if (levelInfo != null) levelInfo.text = UiText.Text(separator >= 0 ? level.Substring(0, separator) : level);
            if (experienceInfo != null) experienceInfo.text = UiText.Text(separator >= 0 ? level.Substring(separator).Trim() : "");
            if (healthText != null) healthText.text = UiText.Text("血量：" + model.Health);
            // The red fill spans 204 units times the clamped health ratio; for example 30 of 100
            // gives 61.2 units. A MaxHealth of 0 or less gives an empty bar.
            if (healthFill != null) healthFill.sizeDelta = new Vector2(204 * Mathf.Clamp01(model.MaxHealth > 0 ? (float)model.Health / model.MaxHealth : 0f), 14);
            if (populationInfo != null) populationInfo.text = UiText.Text(model.PopulationInfo ?? "");
            // The XP button state is recomputed every frame, so it follows gold and battle changes
            // without a rebuild.
            if (xp != null) xp.interactable = model.CanBuyXp && !model.InBattle && !model.Vault && model.Choices.Count == 0;
            if (odds != null) odds.text = UiText.Text(model.Odds ?? "");
            if (status != null) status.text = UiText.Text(model.Status ?? "");
            // The countdown rounds up and never goes below 0; for example 2.1 s shows as 3 and
            // -0.5 as 0.
            if (vaultClock != null) vaultClock.text = UiText.Text("宝库 · <color=#FFD34D>" + Mathf.CeilToInt(Mathf.Max(0, model.VaultSeconds)) + "</color> 秒");
            // Rewriting the toast each frame passes it through UiText.Text again, so an open toast
            // follows the current text settings.
            if (toastText != null && toast.activeSelf) toastText.text = UiText.Text(toastMessage ?? "");
        }

        /// <summary>
        /// Shows a toast for 4 seconds of unscaled time, so it also counts down while the game is
        /// paused.
        /// </summary>
        public void Notify(string message) {
            if (canvasObject == null) Initialize(actions);
            toastMessage = message ?? "";
            toastText.text = UiText.Text(toastMessage);
            // The deadline uses unscaled time, matching the expiry check in Update.
            toastUntil = Time.unscaledTime + 4;
            toast.SetActive(true); toast.transform.SetAsLastSibling();
            // If the native UI is hidden the canvas is hidden again at once, and the hidden-time
            // tracking keeps the toast's remaining time for when the HUD returns.
            if (GameBridge.NativeUiHidden) HideForNativeUi();
        }

        /// <summary>
        /// Per-frame work that does not need a new model: guide resizing, the native-UI hide and
        /// restore, round label placement, toast expiry, and tooltip scroll, delayed hide and
        /// placement.
        /// </summary>
        void Update() {
            if (canvasObject == null) return;
            // The guide is rebuilt whenever the canvas size differs from the size it was built
            // for, for example after a resolution change.
            if (guideOpen) { if (guideSize != canvasRect.rect.size) BuildGuide(); }
            if (GameBridge.NativeUiHidden && !guideOpen) { HideForNativeUi(); return; }
            // nativeUiHidden is still set the first frame after the native UI comes back; Render
            // with the stored model restores the HUD and clears the flag.
            if (nativeUiHidden) Render(current);
            PositionRoundLabel();
            if (toast != null && toast.activeSelf && Time.unscaledTime > toastUntil) toast.SetActive(false);
            if (tooltip != null && tooltip.activeSelf) {
                // The tooltip closes when a drag starts or when the element that opened it is
                // destroyed or disabled.
                if (dragging || tooltipOwner == null || !tooltipOwner.isActiveAndEnabled) { HideTooltip(); return; }
                float wheel = Input.mouseScrollDelta.y;
                // Each wheel notch scrolls 42 units and upward wheel movement scrolls toward the
                // top; the range is 0 to content height minus visible height, so 600 of content in
                // a 400-unit tooltip allows up to 200.
                if (wheel != 0) tooltipScroll = Mathf.Clamp(tooltipScroll - wheel * 42, 0, Mathf.Max(0, tooltipContentHeight - tooltip.GetComponent<RectTransform>().sizeDelta.y));
                // The hide happens only after the 0.25 s grace period, and only if the pointer is
                // over neither the tooltip nor its owner, so the pointer can move from the owner
                // onto the tooltip to scroll it.
                if (tooltipExitAt > 0 && Time.unscaledTime > tooltipExitAt && !RectTransformUtility.RectangleContainsScreenPoint(tooltip.GetComponent<RectTransform>(), Input.mousePosition, null) && !RectTransformUtility.RectangleContainsScreenPoint(tooltipOwner.GetComponent<RectTransform>(), Input.mousePosition, null)) { HideTooltip(); return; }
                // Repositioned every frame so a change in canvas size also re-clamps the tooltip
                // inside the screen.
                PositionTooltip(tooltipPointer);
            }
        }

        /// <summary>
        /// Hides the HUD while the native UI is hidden, first ending any drag and closing the
        /// tooltip.
        /// </summary>
        void HideForNativeUi() {
            // Only the first call of a hidden period records its start, so repeated calls from
            // Update do not shorten the time later added to the toast deadline.
            if (!nativeUiHidden) { nativeUiHidden = true; nativeUiSince = Time.unscaledTime; }
            if (activeDrag != null) activeDrag.CancelDrag();
            HideTooltip();
            if (canvasObject != null) canvasObject.SetActive(false);
        }

        /// <summary>
        /// Places the round label just to the right of the native start button when GameBridge
        /// reports its screen position, otherwise at a fixed spot near the top-left.
        /// </summary>
        void PositionRoundLabel() {
            if (header == null || canvasRect == null) return;
            RectTransform label = header.transform.parent.GetComponent<RectTransform>();
            Vector2 local;
            // The camera argument is null because the canvas is a screen-space overlay.
            if (GameBridge.StartButtonRightScreen != null) RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, GameBridge.StartButtonRightScreen.Value, null, out local);
            else local = new Vector2(140, canvasRect.rect.yMax - 65);
            // The label's parent box has a left pivot (set in BuildRun), so x is its left edge; it
            // is clamped so the right edge stays 8 units inside the canvas.
            label.anchoredPosition = new Vector2(Mathf.Min(local.x + 14, canvasRect.rect.xMax - label.sizeDelta.x - 8), local.y);
        }

        /// <summary>
        /// Attaches a hover tooltip to a HUD element from a slot view; equipment cards also get
        /// recipe sprites and a gear id for the recipe rows.
        /// </summary>
        void AddTooltip(GameObject target, SlotView item) {
            TooltipHover tip = target.AddComponent<TooltipHover>();
            tip.Owner = this;
            tip.Members = item.Members;
            // Mod factions get only their name; otherwise the description is used, or the subtitle
            // when the description is empty.
            string description = GameDatabase.IsModFaction(item.Id) ? "" : string.IsNullOrEmpty(item.Description) ? item.Subtitle : item.Description;
            tip.Details = item.Name + (string.IsNullOrEmpty(description) ? "" : "\n" + description);
            if (item.ItemCard) {
                // The gear definition is looked up by GearDefId first and by the slot id as a
                // fallback.
                GearDef gear = GearCatalog.Find(item.GearDefId) ?? GearCatalog.Find(item.Id);
                tip.Equipment = true;
                tip.GearId = gear == null ? item.Id : gear.Id;
                // Sprites given on the slot take priority, and the catalog recipe of the found
                // gear fills any gaps.
                tip.RecipeA = item.RecipeA ?? GameDatabase.GearIcon(gear == null ? null : gear.RecipeA);
                tip.RecipeB = item.RecipeB ?? GameDatabase.GearIcon(gear == null ? null : gear.RecipeB);
                tip.ResultIcon = item.ResultIcon ?? item.Icon;
            }
        }

        /// <summary>
        /// Opens the main tooltip for a hover source at the given screen point. It rebuilds the
        /// recipe row, sets the text, lays out the body, appends component recipes and places the
        /// tooltip, in that order.
        /// </summary>
        void ShowTooltip(TooltipHover source, Vector2 pointer) {
            // Nothing opens while dragging, while the native UI hides the HUD (unless the guide is
            // open), or when the source has no text.
            if (tooltip == null || dragging || (GameBridge.NativeUiHidden && !guideOpen) || string.IsNullOrEmpty(source.Details)) return;
            tooltipOwner = source; tooltipExitAt = 0; tooltipPointer = pointer;
            if (secondaryTooltip != null) secondaryTooltip.SetActive(false);
            tooltipScroll = 0;
            Clear(tooltipRecipe.transform);
            // The recipe row appears only for equipment whose two ingredient sprites and result
            // sprite are all present.
            bool recipe = source.Equipment && source.RecipeA != null && source.RecipeB != null && source.ResultIcon != null;
            tooltipRecipe.SetActive(recipe);
            if (recipe) {
                // The three icons sit at x -66, -2 and 62 around the row centre, with the plus and
                // equals signs between them.
                RecipeIcon(tooltipRecipe.transform, source.RecipeA, -66);
                TextBox(tooltipRecipe.transform, "+", new Vector2(.5f, .5f), new Vector2(-34, 0), new Vector2(18, 30), 19);
                RecipeIcon(tooltipRecipe.transform, source.RecipeB, -2);
                TextBox(tooltipRecipe.transform, "=", new Vector2(.5f, .5f), new Vector2(30, 0), new Vector2(18, 30), 19);
                RecipeIcon(tooltipRecipe.transform, source.ResultIcon, 62);
            }
            // The text margin set in Initialize is dropped here, because LayoutTooltip insets the
            // text rectangle by 13 units on each side instead.
            tooltipText.margin = Vector4.zero;
            tooltipText.text = UiText.Text(source.Details);
            tooltip.SetActive(true); tooltip.transform.SetAsLastSibling();
            // LayoutTooltip sets tooltipContentHeight, BuildComponentRecipes may add to it, and
            // PositionTooltip must come last so it sizes and clamps using the final height.
            LayoutTooltip(source, recipe);
            BuildComponentRecipes(source);
            PositionTooltip(pointer);
        }

        /// <summary>
        /// Sizes the tooltip body for its source: chooses the width, measures the wrapped text,
        /// lays out any trait member grid below the text and stores the total height in
        /// tooltipContentHeight.
        /// </summary>
        void LayoutTooltip(TooltipHover source, bool recipe) {
            Rect area = canvasRect.rect;
            int memberCount = source.Members == null ? 0 : source.Members.Count;
            // Width steps with content: 500 for more than 20 members, 420 for any members, 380 for
            // equipment and 320 otherwise, never wider than the canvas minus 16 and never below 1.
            tooltipWidth = Mathf.Max(1, Mathf.Min(memberCount > 20 ? 500 : memberCount > 0 ? 420 : source.Equipment ? 380 : 320, area.width - 16));
            // Equipment with a recipe row starts the text 62 units down to clear the row, other
            // equipment 20 and everything else 9.
            float top = source.Equipment ? recipe ? 62 : 20 : 9;
            // Text height is measured for the width minus 26 units of side padding, rounded up,
            // plus 2.
            float textHeight = Mathf.Ceil(tooltipText.GetPreferredValues(tooltipText.text, Mathf.Max(1, tooltipWidth - 26), float.PositiveInfinity).y) + 2;
            RectTransform textRect = tooltipText.rectTransform;
            textRect.anchorMin = new Vector2(0, 1); textRect.anchorMax = new Vector2(1, 1); textRect.pivot = new Vector2(.5f, 1);
            textRect.sizeDelta = new Vector2(-26, textHeight);
            textRect.anchoredPosition = new Vector2(0, -top);
            Clear(tooltipMembers.transform);
            tooltipMembers.SetActive(memberCount > 0);
            // Members start below the text; the grid itself is placed 10 units lower still.
            float membersTop = top + textHeight;
            if (memberCount > 0) {
                // TraitMembers.Layout returns the cell size, the per-index centres and the total
                // height of the grid for this width.
                TraitMemberGrid grid = TraitMembers.Layout(memberCount, tooltipWidth - 26);
                RectTransform membersRect = tooltipMembers.GetComponent<RectTransform>();
                membersRect.anchoredPosition = new Vector2(13, -membersTop - 10);
                membersRect.sizeDelta = new Vector2(tooltipWidth - 26, grid.Height);
                for (int i = 0; i < memberCount; i++) {
                    TraitMemberView member = source.Members[i];
                    // Each member is a square in its own colour when active and grey otherwise,
                    // drawn behind its icon.
                    GameObject cell = Box(member.Name ?? member.Id ?? "Trait unit", membersRect, new Vector2(0, 1), new Vector2(grid.CenterX(i), -grid.CenterY(i)), new Vector2(grid.Cell, grid.Cell), member.Active ? member.Color : new Color(.34f, .36f, .37f));
                    cell.GetComponent<Image>().raycastTarget = false;
                    if (member.Icon != null) Icon(cell.transform, member.Icon, new Vector2(.5f, .5f), Vector2.zero, new Vector2(Mathf.Max(1, grid.Cell - 6), Mathf.Max(1, grid.Cell - 6)));
                }
                membersTop += 10 + grid.Height;
            }
            // Total height is at least 54 with 12 units of bottom padding; for example 40 units of
            // text and no members give 9 + 42 + 12 = 63.
            tooltipContentHeight = Mathf.Max(54, membersTop + 12);
            tooltipBody.sizeDelta = new Vector2(tooltipWidth, tooltipContentHeight);
        }

        /// <summary>
        /// Sizes and places the tooltip around a screen point: caps its height to the canvas,
        /// applies the scroll, sizes the scrollbar and keeps the whole box 8 units inside the
        /// canvas.
        /// </summary>
        void PositionTooltip(Vector2 pointer) {
            Vector2 local; RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, pointer, null, out local);
            Rect area = canvasRect.rect;
            RectTransform rect = tooltip.GetComponent<RectTransform>();
            // If the canvas became narrower than the laid-out width, the body is laid out again
            // for the new width.
            if (tooltipWidth > area.width - 16 && tooltipOwner != null) LayoutTooltip(tooltipOwner, tooltipRecipe.activeSelf);
            // The visible height is the content height capped at the canvas height minus 16;
            // content beyond that is reached by scrolling.
            float height = Mathf.Max(1, Mathf.Min(tooltipContentHeight, area.height - 16));
            rect.sizeDelta = new Vector2(tooltipWidth, height);
            float maximumScroll = Mathf.Max(0, tooltipContentHeight - height);
            tooltipScroll = Mathf.Clamp(tooltipScroll, 0, maximumScroll);
            // Moving the body up by tooltipScroll brings lower content into the masked window.
            tooltipBody.anchoredPosition = new Vector2(0, tooltipScroll);
            tooltipScrollTrack.SetActive(maximumScroll > 0);
            if (maximumScroll > 0) {
                float trackHeight = Mathf.Max(1, height - 16);
                // The thumb is proportional to the visible fraction, at least 14 units tall. For
                // example, 800 units of content in a 400-unit tooltip give a 384-unit track and a
                // 192-unit thumb.
                float thumbHeight = Mathf.Min(trackHeight, Mathf.Max(14, trackHeight * height / tooltipContentHeight));
                tooltipScrollTrack.GetComponent<RectTransform>().sizeDelta = new Vector2(3, trackHeight);
                tooltipScrollThumb.sizeDelta = new Vector2(3, thumbHeight);
                // The thumb moves down the free part of the track in step with scrolling; halfway
                // through a 400-unit scroll range with a 192-unit thumb on a 384-unit track it
                // sits 96 units down.
                tooltipScrollThumb.anchoredPosition = new Vector2(0, -(trackHeight - thumbHeight) * tooltipScroll / maximumScroll);
            }
            // The tooltip centre is offset so its top-left corner sits 20 units right of and below
            // the pointer, then clamped to the canvas.
            local += new Vector2(tooltipWidth / 2 + 20, -height / 2 - 20);
            rect.anchoredPosition = new Vector2(Mathf.Clamp(local.x, area.xMin + tooltipWidth / 2 + 8, area.xMax - tooltipWidth / 2 - 8), Mathf.Clamp(local.y, area.yMin + height / 2 + 8, area.yMax - height / 2 - 8));
        }

        /// <summary>
        /// Clears the owner first, so later pointer-exit or disable events from the old owner no
        /// longer match and do nothing.
        /// </summary>
        void HideTooltip() {
            tooltipOwner = null;
            if (secondaryTooltip != null) secondaryTooltip.SetActive(false);
            if (tooltip != null) tooltip.SetActive(false);
        }

        /// <summary>
        /// Draws one black-backed recipe icon at horizontal offset x from the recipe row's centre.
        /// </summary>
        void RecipeIcon(Transform parent, Sprite icon, float x) {
            GameObject holder = Box("Recipe ingredient", parent, new Vector2(.5f, .5f), new Vector2(x, 0), new Vector2(34, 34), Color.black);
            holder.GetComponent<Image>().raycastTarget = false;
            Icon(holder.transform, icon, new Vector2(.5f, .5f), Vector2.zero, new Vector2(30, 30));
        }

        /// <summary>
        /// The canvas is a separate root kept across scene loads, so it has to be destroyed
        /// together with this component.
        /// </summary>
        void OnDestroy() { if (canvasObject != null) Destroy(canvasObject); }

        /// <summary>
        /// Chooses the TextMeshPro font, at most once per second unless the language changes, by
        /// falling back through the localizer's font, the font already in use, the TMP default and
        /// the first loaded font asset. Each step sits in its own try/catch, so a failing source
        /// passes on to the next.
        /// </summary>
        void ResolveFont() {
            string language = UiText.LanguageKey;
            // A language change resets the throttle, so the next call checks the font at once.
            if (language != fontLanguage) { fontLanguage = language; nextFontProbe = 0; }
            if (Time.unscaledTime < nextFontProbe) return;
            nextFontProbe = Time.unscaledTime + 1;
            TMP_FontAsset candidate = null;
            try { candidate = Localizer.GetCurrentFont(0); } catch (Exception) { }
            // Keeping the current font when the localizer returns nothing prevents a switch to the
            // generic default.
            if (candidate == null) candidate = font;
            if (candidate == null) { try { candidate = TMP_Settings.defaultFontAsset; } catch (Exception) { } }
            if (candidate == null) { try { TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>(); if (fonts.Length > 0) candidate = fonts[0]; } catch (Exception) { } }
            // Texts are updated only when a different font was found.
            if (candidate == null || candidate == font) return;
            font = candidate;
            if (canvasObject == null) return;
            // Inactive children are included, so hidden panels already use the new font when
            // shown.
            foreach (TextMeshProUGUI text in canvasObject.GetComponentsInChildren<TextMeshProUGUI>(true)) text.font = font;
        }

        /// <summary>
        /// A gear token may be dragged only on the visible run screen outside battle and menus with
        /// no choice pending, and only if an enabled gear slot with that id exists.
        /// </summary>
        bool DragAllowed(string token) {
            if (current == null || current.Menu || current.FreeSetup || current.Selling || !current.Visible || current.InBattle || current.Choices.Count > 0) return false;
            // Matching is by slot id; a disabled slot with that id does not allow a drag.
            foreach (SlotView item in current.Gear) if (item.Id == token && item.Enabled) return true;
            return false;
        }

        /// <summary>
        /// Rebuilds the mode menu: a title (changed once the run is completed) and five buttons
        /// spaced 88 units apart.
        /// </summary>
        void BuildMenu(HudModel m) {
            Clear(menu.transform);
            GameObject box = Box("Title", menu.transform, new Vector2(.5f, .5f), new Vector2(0, 145), new Vector2(1100, 120), Color.clear);
            Label(box.transform, m.Completed ? "通关成功" : "自走棋模式", 64, TextAlignmentOptions.Center);
            MenuButton("新游戏", 0, () => actions.NewGame(), true);
            // Continue stays disabled unless the model reports an existing run.
            MenuButton(m.ContinueLabel ?? "继续游戏", -88, () => actions.ContinueGame(), m.HasRun);
            MenuButton("图鉴", -176, OpenGuide, true);
            MenuButton("自由模式", -264, () => actions.OpenFreeMode(), true);
            MenuButton("返回", -352, () => actions.CloseMode(), true);
        }

        /// <summary>
        /// Rebuilds the free-mode settings screen from freeOptions. Every toggle and arrow changes
        /// freeOptions and then rebuilds the whole screen, which redraws the check marks and the
        /// arrow enabled states.
        /// </summary>
        void BuildFreeSetup() {
            Clear(freeSetup.transform);
            TextBox(freeSetup.transform, "自由模式", new Vector2(.5f, .5f), new Vector2(0, 280), new Vector2(900, 80), 44);
            MakeButton(freeSetup.transform, "返回", new Vector2(1, 1), new Vector2(-100, -50), new Vector2(150, 46), () => actions.CloseFreeMode());
            FreeCheckbox("无限金币", new Vector2(0, 180), new Vector2(720, 60), freeOptions.InfiniteGold, () => { freeOptions.InfiniteGold = !freeOptions.InfiniteGold; BuildFreeSetup(); });
            FreeCheckbox("全单位", new Vector2(0, 100), new Vector2(720, 60), freeOptions.AllUnits, () => { freeOptions.AllUnits = !freeOptions.AllUnits; BuildFreeSetup(); });
            // Five star toggles map stars 1 to 5 onto bits 0 to 4 of StarMask, and XOR flips one
            // bit; for example the 3-star box toggles bit value 4.
            for (int star = 0; star < 5; star++) {
                int number = star + 1;
                int bit = 1 << star;
                FreeCheckbox(number + "星", new Vector2(-288 + star * 144, 30), new Vector2(138, 50), (freeOptions.StarMask & bit) != 0, () => { freeOptions.StarMask ^= bit; BuildFreeSetup(); });
            }
            FreeCheckbox("无限部署", new Vector2(0, -60), new Vector2(720, 60), freeOptions.UnlimitedPlacement, () => { freeOptions.UnlimitedPlacement = !freeOptions.UnlimitedPlacement; BuildFreeSetup(); });
            FreeCheckbox("全装备", new Vector2(0, -140), new Vector2(720, 60), freeOptions.AllEquipment, () => { freeOptions.AllEquipment = !freeOptions.AllEquipment; BuildFreeSetup(); });
            // Stage and round are clamped before they are displayed, so the screen never shows an
            // out-of-range start.
            freeOptions.ClampStartEncounter();
            TextBox(freeSetup.transform, "关卡：", new Vector2(.5f, .5f), new Vector2(-100, -224), new Vector2(120, 48), 26);
            TextBox(freeSetup.transform, freeOptions.StartStage.ToString(), new Vector2(.5f, .5f), new Vector2(0, -224), new Vector2(64, 48), 26);
            TextBox(freeSetup.transform, "-", new Vector2(.5f, .5f), new Vector2(50, -224), new Vector2(36, 48), 26);
            TextBox(freeSetup.transform, freeOptions.StartRound.ToString(), new Vector2(.5f, .5f), new Vector2(100, -224), new Vector2(64, 48), 26);
            FreeEncounterArrow(new Vector2(0, -187), true, true);
            FreeEncounterArrow(new Vector2(0, -261), true, false);
            FreeEncounterArrow(new Vector2(100, -187), false, true);
            FreeEncounterArrow(new Vector2(100, -261), false, false);
            // A new options object is built from the current values, so the started mode gets its
            // own instance rather than the one this screen keeps editing.
            MakeButton(freeSetup.transform, "开始", new Vector2(.5f, .5f), new Vector2(0, -340), new Vector2(340, 66), () => actions.StartFreeMode(new FreeModeOptions { InfiniteGold = freeOptions.InfiniteGold, AllUnits = freeOptions.AllUnits, UnlimitedPlacement = freeOptions.UnlimitedPlacement, AllEquipment = freeOptions.AllEquipment, StarMask = freeOptions.StarMask, StartStage = freeOptions.StartStage, StartRound = freeOptions.StartRound }));
        }

        /// <summary>
        /// Adds one up or down arrow for the start stage or the start round.
        /// </summary>
        void FreeEncounterArrow(Vector2 position, bool stage, bool increase) {
            Button button = MakeButton(freeSetup.transform, increase ? "▲" : "▼", new Vector2(.5f, .5f), position, new Vector2(56, 27), () => {
                if (stage) freeOptions.AdjustStartStage(increase ? 1 : -1);
                else freeOptions.AdjustStartRound(increase ? 1 : -1);
                BuildFreeSetup();
            });
            int value = stage ? freeOptions.StartStage : freeOptions.StartRound;
            int maximum = stage ? FreeModeOptions.MaximumStartStage : freeOptions.MaximumStartRound;
            // Up is enabled while the value is below its maximum and down while it is above 1.
            button.interactable = increase ? value < maximum : value > 1;
        }

        /// <summary>
        /// Draws a toggle as a full-size button with a white box on its left and a left-aligned
        /// label.
        /// </summary>
        void FreeCheckbox(string text, Vector2 position, Vector2 size, bool selected, Action toggle) {
            Button button = MakeButton(freeSetup.transform, "", new Vector2(.5f, .5f), position, size, toggle);
            float left = -size.x / 2;
            GameObject box = Box("Checkbox", button.transform, new Vector2(.5f, .5f), new Vector2(left + 28, 0), new Vector2(32, 32), Color.white);
            box.GetComponent<Image>().raycastTarget = false;
            // The check mark is two green bars rotated in opposite directions inside the box.
            if (selected) {
                GameObject check1 = Box("Check", box.transform, new Vector2(.5f, .5f), new Vector2(-6, -2), new Vector2(5, 14), new Color(.12f, .72f, .25f));
                check1.transform.localRotation = Quaternion.Euler(0, 0, 45);
                check1.GetComponent<Image>().raycastTarget = false;
                GameObject check2 = Box("Check", box.transform, new Vector2(.5f, .5f), new Vector2(3, 2), new Vector2(5, 24), new Color(.12f, .72f, .25f));
                check2.transform.localRotation = Quaternion.Euler(0, 0, -40);
                check2.GetComponent<Image>().raycastTarget = false;
            }
            // Narrow boxes, such as the 138-unit star toggles, use 20-point text and wider ones
            // 25.
            TextMeshProUGUI label = TextBox(button.transform, text, new Vector2(.5f, .5f), new Vector2(26, 0), new Vector2(size.x - 64, size.y - 4), size.x < 200 ? 20 : 25);
            label.alignment = TextAlignmentOptions.Left;
        }

        /// <summary>
        /// Adds a 500x70 menu button at height y, styled with translucent tints.
        /// </summary>
        void MenuButton(string text, float y, Action action, bool enabled) {
            Button b = MakeButton(menu.transform, text, new Vector2(.5f, .5f), new Vector2(0, y), new Vector2(500, 70), action);
            Image image = b.GetComponent<Image>();
            // The native campaign button is looked up by scene path; if it is found, its sprite
            // and slicing are copied, otherwise the plain box is kept.
            GameObject campaignButton = GameObject.Find("Canvas/TitleSafe/SafeSpace/Main/Group/CampaignButton");
            Button native = campaignButton == null ? null : campaignButton.GetComponent<Button>();
            Image template = native == null ? null : native.targetGraphic as Image;
            if (template != null && template.sprite != null) { image.sprite = template.sprite; image.type = template.type; image.pixelsPerUnitMultiplier = template.pixelsPerUnitMultiplier; }
            // The base colour is white, so the ColorBlock tints below alone decide how the button
            // looks.
            image.color = Color.white;
            ColorBlock colors = b.colors;
            colors.normalColor = new Color(.28f, .32f, .34f, .35f);
            colors.highlightedColor = new Color(.36f, .4f, .42f, .55f);
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = new Color(.42f, .46f, .48f, .65f);
            colors.disabledColor = new Color(.2f, .22f, .23f, .2f);
            colors.fadeDuration = .12f;
            b.colors = colors;
            b.interactable = enabled;
        }

        /// <summary>
        /// Rebuilds the run screen: the bottom background and shop strip, round header, gold,
        /// health bar, level box, shop action buttons, offer cards, vault extras, then the
        /// equipment bench and traits column. The element references that Render rewrites each
        /// frame are reassigned here.
        /// </summary>
        void BuildRun(HudModel m) {
            Clear(play.transform);
            // The bottom strip is 310 tall in the vault and 270 otherwise. EquipmentBottom and
            // BuildTraits read the same two UiPalette heights.
            float bottomSafe = m.Vault ? UiPalette.VaultShopHeight : UiPalette.NormalShopHeight;
            // The background is 8 units taller than the strip and centred at half its height above
            // the bottom anchor, so it starts at the canvas bottom; the anchors set below stretch
            // it across the full width.
            GameObject bottomBackground = Box("Native gray bottom background", play.transform, new Vector2(.5f, 0), new Vector2(0, (bottomSafe + 8) / 2), new Vector2(0, bottomSafe + 8), new Color(.29f, .32f, .33f));
            RectTransform bottomRect = bottomBackground.GetComponent<RectTransform>();
            bottomRect.anchorMin = new Vector2(0, 0); bottomRect.anchorMax = new Vector2(1, 0);
            bottomBackground.GetComponent<Image>().raycastTarget = false;
            // Takes on the look of the game's own unit panel when available; see
            // ApplyNativeBackground.
            ApplyNativeBackground(bottomBackground.GetComponent<Image>());
            shop = Box("Shop", play.transform, new Vector2(.5f, 0), new Vector2(0, bottomSafe / 2), new Vector2(1520, bottomSafe), Color.clear);
            GameObject economyRow = Box("Economy row", shop.transform, new Vector2(.5f, 1), new Vector2(0, -30), new Vector2(1500, 36), Color.clear);
            // The round header sits directly under the run root; PositionRoundLabel moves it every
            // frame.
            header = TextBox(play.transform, "", new Vector2(.5f, .5f), Vector2.zero, new Vector2(230, 36), 21);
            header.transform.parent.GetComponent<RectTransform>().pivot = new Vector2(0, .5f);
            header.alignment = TextAlignmentOptions.Left;
            economy = TextBox(economyRow.transform, "", new Vector2(.5f, .5f), new Vector2(330, 0), new Vector2(120, 34), 25);
            economy.color = gold; economy.alignment = TextAlignmentOptions.Left;
            // This layout has no status or population labels; nulling them makes Render skip both.
            status = null;
            populationInfo = null;
            healthText = TextBox(shop.transform, "", new Vector2(0, 0), new Vector2(112, 235), new Vector2(208, 24), 19);
            healthText.alignment = TextAlignmentOptions.Left;
            GameObject health = Box("Health bar", shop.transform, new Vector2(0, 0), new Vector2(112, 211), new Vector2(208, 18), Color.black);
            GameObject healthForeground = Box("Health fill", health.transform, new Vector2(0, .5f), new Vector2(2, 0), new Vector2(204, 14), new Color(.85f, .1f, .1f));
            healthFill = healthForeground.GetComponent<RectTransform>(); healthFill.pivot = new Vector2(0, .5f);
            for (int tick = 1; tick < 10; tick++) Box("Health segment", health.transform, new Vector2(0, .5f), new Vector2(2 + 204 * tick / 10f, 0), new Vector2(2, 16), Color.black).GetComponent<Image>().raycastTarget = false;
            GameObject level = Box("Level", shop.transform, new Vector2(0, 0), new Vector2(112, 162), new Vector2(208, 56), panel);
            CardOutline(level, Color.white);
            levelInfo = TextBox(level.transform, "", new Vector2(0, .5f), new Vector2(55, 0), new Vector2(94, 46), 23);
            levelInfo.alignment = TextAlignmentOptions.Left;
            experienceInfo = TextBox(level.transform, "", new Vector2(1, .5f), new Vector2(-55, 0), new Vector2(94, 46), 21);
            experienceInfo.alignment = TextAlignmentOptions.Right;
            bool interactive = !m.InBattle && m.Choices.Count == 0;
            xp = ShopActionButton(shop.transform, "购买经验值", m.XpCost, m.CoinIcon, 100, new Color(.3f, .85f, 1), true, () => actions.BuyExperience(), m.XpUsesHealth);
            // The refresh cost shown is 1 in the vault, 0 while free rolls remain and 2 otherwise,
            // and outside the vault the label also shows the free roll count.
            refresh = ShopActionButton(shop.transform, "刷新" + (!m.Vault && m.FreeRolls > 0 ? " (" + m.FreeRolls + ")" : ""), m.Vault ? 1 : (m.FreeRolls > 0 ? 0 : 2), m.CoinIcon, 38, gold, false, () => actions.Refresh());
            lockButton = MakeButton(shop.transform, m.Locked ? "已锁定" : "锁定商店", new Vector2(1, .5f), new Vector2(-90, -9), new Vector2(160, 40), () => actions.ToggleLock());
            Button sell = MakeButton(shop.transform, "出售", new Vector2(1, .5f), new Vector2(-90, -56), new Vector2(160, 40), () => actions.OpenSales());
            sell.interactable = interactive && !m.Vault;
            sell.gameObject.SetActive(!m.Vault);
            // The XP state set here is overwritten by Render on every frame with a similar rule.
            xp.interactable = interactive && !m.Vault && m.CanBuyXp;
            refresh.interactable = interactive;
            lockButton.interactable = interactive && !m.Vault;
            lockButton.gameObject.SetActive(!m.Vault);
            int count = m.Offers.Count;
            // Offer cards are at most 160 wide and share 1010 units with 10-unit gaps; for example
            // 5 offers get min(160, 970 / 5) = 160 and 8 offers get 940 / 8 = 117.5.
            float width = Mathf.Min(160, (1010 - 10 * Mathf.Max(0, count - 1)) / Mathf.Max(1, count));
            // The row is centred, then shifted 14 units right; 5 cards of 160 start at -(4 * 170)
            // / 2 + 14 = -326.
            float start = -((count - 1) * (width + 10)) / 2 + 14;
            odds = TextBox(shop.transform, "", new Vector2(.5f, 1), new Vector2(-121, -30), new Vector2(570, 26), 17);
            odds.alignment = TextAlignmentOptions.Left;
            odds.enableAutoSizing = false;
            float economyX = 192;
            if (m.CoinIcon != null) Icon(economyRow.transform, m.CoinIcon, new Vector2(.5f, .5f), new Vector2(m.Vault ? 600 : economyX, 0), new Vector2(27, 27));
            economy.transform.parent.GetComponent<RectTransform>().anchoredPosition = new Vector2(economyX + 88, 0);
            // In the vault the gold readout moves right, next to its coin icon at x 600.
            if (m.Vault) economy.transform.parent.GetComponent<RectTransform>().anchoredPosition = new Vector2(660, 0);
            // Each click sends the offer index. Offers are never buyable in the vault, and vault
            // unit cards keep their normal colour when disabled, so they do not look greyed out.
            for (int i = 0; i < count; i++) { int index = i; SlotView view = m.Offers[i]; Button b = Slot(shop.transform, view, new Vector2(.5f, 0), new Vector2(start + i * (width + 10), m.Vault ? 125 : 115), new Vector2(width, m.Vault ? 220 : 210), () => actions.Buy(index)); b.gameObject.AddComponent<CardHoverMotion>(); b.interactable = interactive && view.Enabled && !m.Vault; if (m.Vault && view.UnitCard) { ColorBlock colors = b.colors; colors.disabledColor = colors.normalColor; b.colors = colors; } }

            // Outside the vault there is no clock, so Render skips it.
            vaultClock = null;
            if (m.Vault) {
                vaultClock = TextBox(shop.transform, "", new Vector2(.5f, 1), new Vector2(304, -30), new Vector2(220, 28), 20);
                vaultClock.alignment = TextAlignmentOptions.Left;
                vaultClock.enableAutoSizing = false;
                TextBox(shop.transform, "全部领取或者刷新你的战利品，可刷新，倒计时结束自动领取。", new Vector2(.5f, 1), new Vector2(69, -61), new Vector2(950, 28), 18).alignment = TextAlignmentOptions.Left;
                claim = MakeButton(shop.transform, "全部领取", new Vector2(1, .5f), new Vector2(-90, -76), new Vector2(160, 52), () => actions.ClaimVault());
                claim.interactable = interactive;
            }
            // These use sidebarTop, which Render may have just updated.
            BuildGear(m, interactive);
            BuildTraits(m);
        }

        /// <summary>
        /// Builds the equipment bench: a paged vertical column of gear cards sized to fit the space
        /// between sidebarTop and the shop area. Filled slots can be dragged, and empty
        /// placeholders pad the last page.
        /// </summary>
        void BuildGear(HudModel m, bool enabled) {
            float panelHeight = EquipmentPanelHeight(m);
            gearPanelHeight = panelHeight;
            float cell = EquipmentLayout.CardHeight(panelHeight);
            float stride = cell + EquipmentLayout.Gap;
            int slots = EquipmentLayout.Capacity(panelHeight);
            // Pages round up and there is always at least one; for example 12 items with 5 slots
            // give 3 pages, and the stored page is clamped into range.
            int pages = Mathf.Max(1, Mathf.CeilToInt((float)m.Gear.Count / slots));
            gearPage = Mathf.Clamp(gearPage, 0, pages - 1);
            // The bench hangs from the top-left, 54 units in and sidebarTop down.
            gear = Box("Equipment bench", play.transform, new Vector2(0, 1), new Vector2(54, -sidebarTop), new Vector2(96, panelHeight), panel); CardOutline(gear, Color.black);
            gear.GetComponent<RectTransform>().pivot = new Vector2(.5f, 1);
            TextBox(gear.transform, "装备", new Vector2(.5f, 1), new Vector2(0, -17), new Vector2(90, 30), 18);
            int start = gearPage * slots;
            int end = start + slots;
            for (int index = start; index < end; index++) {
                if (index >= m.Gear.Count) {
                    // Slot k of the page is centred cell / 2 below the header plus k strides;
                    // empty slots take no raycasts.
                    GameObject empty = Box("Empty equipment slot", gear.transform, new Vector2(.5f, 1), new Vector2(0, -EquipmentLayout.Header - cell / 2 - (index - start) * stride), new Vector2(80, cell), new Color(.16f, .18f, .19f, .45f));
                    empty.GetComponent<Image>().raycastTarget = false;
                    CardOutline(empty, new Color(.1f, .12f, .13f, .6f));
                } else {
                    SlotView item = m.Gear[index];
                    Button b = Slot(gear.transform, item, new Vector2(.5f, 1), new Vector2(0, -EquipmentLayout.Header - cell / 2 - (index - start) * stride), new Vector2(80, cell), null);
                    b.interactable = enabled && item.Enabled;
                    // GearTag marks each card as a drop target and GearDrag makes it a drag
                    // source; both carry the slot id.
                    b.gameObject.AddComponent<GearTag>().Token = item.Id;
                    GearDrag drag = b.gameObject.AddComponent<GearDrag>();
                    drag.Owner = this; drag.Token = item.Id; drag.Icon = item.Icon; drag.CanDrag = enabled && item.Enabled;
                }
            }
            Button previous = MakeButton(gear.transform, "‹", new Vector2(.5f, 0), new Vector2(-23, 15), new Vector2(40, 26), () => ChangeGearPage(-1));
            Button next = MakeButton(gear.transform, "›", new Vector2(.5f, 0), new Vector2(23, 15), new Vector2(40, 26), () => ChangeGearPage(1));
            // Page buttons are off at the first and last page and during a drag.
            previous.interactable = gearPage > 0 && !dragging;
            next.interactable = gearPage + 1 < pages && !dragging;
        }

        /// <summary>
        /// The bench runs from sidebarTop below the canvas top down to 8 units above
        /// EquipmentBottom, and is never negative.
        /// </summary>
        float EquipmentPanelHeight(HudModel m) {
            return Mathf.Max(0, canvasRect.rect.yMax - sidebarTop - EquipmentBottom(m) - 8);
        }

        /// <summary>
        /// Returns the canvas-local y the bench must stay above: the shop strip height plus 8,
        /// measured from the canvas bottom.
        /// </summary>
        float EquipmentBottom(HudModel m) {
            float result = canvasRect.rect.yMin + (m.Vault ? UiPalette.VaultShopHeight : UiPalette.NormalShopHeight) + 8;
            // When GameBridge reports the top of the native unit row, the bottom moves up to 8
            // units above it if that is higher.
            if (GameBridge.UnitRowTopScreenY != null) {
                Vector2 local;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, new Vector2(0, GameBridge.UnitRowTopScreenY.Value), null, out local);
                result = Mathf.Max(result, local.y + 8);
            }
            return result;
        }

        /// <summary>
        /// Moves the bench by delta pages and re-renders at once; BuildGear clamps any out-of-range
        /// page. Ignored during a drag or before any model has arrived.
        /// </summary>
        void ChangeGearPage(int delta) {
            if (dragging || current == null) return;
            gearPage += delta;
            signature = null;
            HideTooltip();
            Render(current);
        }

        /// <summary>
        /// Measures the sidebar top as 8 units below the bottom of the objective display reported
        /// by GameBridge, at least 12, or 125 when that position is not known.
        /// </summary>
        float SidebarTopMargin() {
            if (GameBridge.ObjectiveBottomScreenY == null || canvasRect == null) return 125;
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, new Vector2(0, GameBridge.ObjectiveBottomScreenY.Value), null, out local);
            return Mathf.Max(12, canvasRect.rect.yMax - local.y + 8);
        }

        /// <summary>
        /// Builds a 208x56 shop action button anchored bottom-left at height y, with a title, a
        /// cost line and a corner icon.
        /// </summary>
        Button ShopActionButton(Transform parent, string title, int cost, Sprite coin, float y, Color border, bool experience, Action action, bool health = false) {
            Button button = MakeButton(parent, "", new Vector2(0, 0), new Vector2(112, y), new Vector2(208, 56), action);
            CardOutline(button.gameObject, border);
            // Only the XP button keeps the default panel fill; the other action button gets a dark
            // brown fill.
            if (!experience) button.GetComponent<Image>().color = new Color(.2f, .13f, .065f, 1);
            TextBox(button.transform, title, new Vector2(0, 1), new Vector2(80, -16), new Vector2(140, 25), 20).alignment = TextAlignmentOptions.Left;
            if (health) {
                TextBox(button.transform, "生命", new Vector2(0, 0), new Vector2(25, 14), new Vector2(38, 22), 15).color = new Color(1f, .35f, .3f);
            } else if (coin != null) Icon(button.transform, coin, new Vector2(0, 0), new Vector2(23, 14), new Vector2(18, 18));
            TMP_Text value = TextBox(button.transform, cost.ToString(), new Vector2(0, 0), new Vector2(57, 14), new Vector2(36, 22), 19); value.alignment = TextAlignmentOptions.Left;
            // The corner icon is skipped when UiAssets has no sprite for that name.
            Sprite cornerIcon = UiAssets.Get(experience ? "icon_buy_xp" : "ui_augment_reroll_circle");
            if (cornerIcon != null) Icon(button.transform, cornerIcon, new Vector2(1, .5f), new Vector2(-29, 0), new Vector2(44, 44));
            return button;
        }

        /// <summary>
        /// Builds the traits column as a clipped, vertically scrolling list of 48-unit rows, with a
        /// roster box above it that counts augments and lists them in its tooltip.
        /// </summary>
        void BuildTraits(HudModel m) {
            float availableHeight = canvasRect.rect.height - sidebarTop - 36 - 32 - (m.Vault ? UiPalette.VaultShopHeight : UiPalette.NormalShopHeight) - 54;
            // Free space is the canvas height minus sidebarTop, the 36-unit roster offset, the
            // 32-unit header, the shop height and a 54-unit margin. The viewport is clamped to
            // 48..384 and never taller than the rows need; for example 5 traits with room to spare
            // get min(384, 240) = 240.
            float viewportHeight = Mathf.Min(Mathf.Max(48, Mathf.Min(384, availableHeight)), Mathf.Max(48, m.Traits.Count * 48));
            float panelHeight = viewportHeight + 32;
            // The panel sits 205 units in from the left edge, 36 units below sidebarTop, which
            // leaves the augment box above it.
            traits = Box("Traits", play.transform, new Vector2(0, 1), new Vector2(205, -sidebarTop - 36), new Vector2(200, panelHeight), panel); CardOutline(traits, Color.black);
            traits.GetComponent<RectTransform>().pivot = new Vector2(.5f, 1);
            TextBox(traits.transform, "羁绊", new Vector2(.5f, 1), new Vector2(0, -16), new Vector2(190, 28), 18);
            GameObject viewport = Box("Traits viewport", traits.transform, new Vector2(.5f, 1), new Vector2(0, -32 - viewportHeight / 2), new Vector2(196, viewportHeight), Color.clear);
            viewport.AddComponent<RectMask2D>();
            // Content is at least the viewport height so a short list stays pinned to the top.
            GameObject content = Box("Trait rows", viewport.transform, new Vector2(.5f, 1), Vector2.zero, new Vector2(196, Mathf.Max(viewportHeight, m.Traits.Count * 48)), Color.clear);
            RectTransform contentRect = content.GetComponent<RectTransform>();
            contentRect.pivot = new Vector2(.5f, 1);
            contentRect.anchoredPosition = Vector2.zero;
            ScrollRect scroll = viewport.AddComponent<ScrollRect>();
            scroll.viewport = viewport.GetComponent<RectTransform>();
            scroll.content = contentRect;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            for (int i = 0; i < m.Traits.Count; i++) {
                SlotView view = m.Traits[i];
                GameObject row = Box("Trait", content.transform, new Vector2(.5f, 1), new Vector2(0, -24 - 48 * i), new Vector2(192, 46), ink);
                // Maxed traits that are not mod factions get a multi-colour gradient background.
                if (view.Maxed && !GameDatabase.IsModFaction(view.Id)) { row.GetComponent<Image>().color = Color.white; row.AddComponent<PrismaticGradient>(); }
                CardOutline(row, Color.black);
                bool mod = GameDatabase.IsModFaction(view.Id);
                // A count badge and full colours need a non-mod trait whose condition is met and
                // whose count passes EconomyRules.TraitActive.
                bool active = !mod && view.TraitConditionMet && EconomyRules.TraitActive(view.Id, view.Count);
                // Badges are grey unless the trait is active or is a mod faction.
                if (view.Icon != null) FactionBadge(row.transform, view.Icon, (active | mod ? view.FactionColor : new Color(.4f, .4f, .4f)), new Vector2(0, .5f), new Vector2(22, 0), 34, 4);
                if (active) {
                    GameObject count = Box("Trait count", row.transform, new Vector2(0, .5f), new Vector2(63, 0), new Vector2(24, 32), panel);
                    Label(count.transform, view.Count.ToString(), 18, TextAlignmentOptions.Center).color = view.Color;
                }
                // Active rows shift name and subtitle right to make room for the count box.
                TextMeshProUGUI name = TextBox(row.transform, view.Name, new Vector2(.5f, .5f), new Vector2(active ? 39 : 22, 10), new Vector2(active ? 108 : 144, 24), 16);
                name.color = view.Color; name.enableWordWrapping = false;
                // Mod factions show count over member count, the trait with id "secret" shows a
                // fixed breakpoint hint, and others show their subtitle.
                TextMeshProUGUI subtitle = TextBox(row.transform, mod ? view.Count + "/" + GameDatabase.MemberCount(view.Id) : view.Id == "secret" ? "3/5/…" : view.Subtitle, new Vector2(.5f, .5f), new Vector2(active ? 39 : 22, -12), new Vector2(active ? 108 : 144, 21), 13);
                subtitle.color = view.Color; subtitle.enableWordWrapping = false;
                AddTooltip(row, view);
            }
            // The augment box sits above the traits list, 15 units below sidebarTop.
            GameObject roster = Box("Owned augments", play.transform, new Vector2(0, 1), new Vector2(205, -sidebarTop - 15), new Vector2(200, 30), panel); CardOutline(roster, Color.black);
            Label(roster.transform, "强化符文 · " + m.Augments.Count, 16, TextAlignmentOptions.Center);
            TooltipHover rosterTip = roster.AddComponent<TooltipHover>();
            rosterTip.Owner = this;
            StringBuilder augmentDetails = new StringBuilder();
            foreach (SlotView augment in m.Augments) {
                if (augmentDetails.Length > 0) augmentDetails.Append("\n\n");
                // Each augment name is wrapped in a rich-text colour tag built from its colour.
                augmentDetails.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(augment.Color)).Append(">").Append(augment.Name).Append("</color>");
                string description = string.IsNullOrEmpty(augment.Description) ? augment.Subtitle : augment.Description;
                if (!string.IsNullOrEmpty(description)) augmentDetails.Append("\n").Append(description);
            }
            // With no augments the tooltip shows a fixed placeholder line, so it is never empty
            // and can still open.
            rosterTip.Details = augmentDetails.Length > 0 ? augmentDetails.ToString() : "暂无强化符文";
        }

        /// <summary>
        /// Rebuilds the sale screen: a faction list on the left, a grid of sellable cards for the
        /// selected faction on the right, and gold and back controls at the top.
        /// </summary>
        void BuildSales(HudModel m) {
            // The selection survives a rebuild only if the faction is still listed; otherwise it
            // falls back to the first faction, or null when there are none.
            Clear(sales.transform); HideTooltip(); bool exists = false; foreach (SlotView value in m.SaleFactions) if (value.Id == saleSelected) exists = true; if (!exists) saleSelected = m.SaleFactions.Count > 0 ? m.SaleFactions[0].Id : null;
            TextBox(sales.transform, "阵营", new Vector2(0, 1), new Vector2(105, -50), new Vector2(130, 54), 30);
            if (m.CoinIcon != null) Icon(sales.transform, m.CoinIcon, new Vector2(0, 1), new Vector2(194, -50), new Vector2(27, 27));
            saleGold = TextBox(sales.transform, m.GoldText, new Vector2(0, 1), new Vector2(267, -50), new Vector2(120, 42), 25); saleGold.color = gold; saleGold.alignment = TextAlignmentOptions.Left;
            TextBox(sales.transform, "出售单位", new Vector2(.5f, 1), new Vector2(0, -50), new Vector2(600, 54), 30);
            MakeButton(sales.transform, "返回", new Vector2(1, 1), new Vector2(-100, -50), new Vector2(150, 46), () => actions.CloseSales());
            // Both columns are the canvas height minus 150 units, at least 180.
            float height = Mathf.Max(180, canvasRect.rect.height - 150);
            GameObject factionViewport = Box("Sale faction viewport", sales.transform, new Vector2(0, 1), new Vector2(155, -110 - height / 2), new Vector2(250, height), panel);
            factionViewport.AddComponent<RectMask2D>();
            // Faction rows are 68 units apart.
            GameObject factionContent = ScrollContent(factionViewport, "Sale factions", 250, Mathf.Max(height, m.SaleFactions.Count * 68));
            for (int i = 0; i < m.SaleFactions.Count; i++) {
                SlotView faction = m.SaleFactions[i];
                Button button = MakeButton(factionContent.transform, "", new Vector2(.5f, 1), new Vector2(0, -34 - i * 68), new Vector2(238, 60), () => SelectSaleFaction(faction.Id));
                if (faction.Id == saleSelected) button.GetComponent<Image>().color = new Color(.28f, .29f, .31f);
                if (faction.Icon != null) { GameObject icon = FactionBadge(button.transform, faction.Icon, faction.FactionColor, new Vector2(0, .5f), new Vector2(33, 0), 42, 4); icon.GetComponent<Image>().raycastTarget = true; AddTooltip(icon, faction); }
                TextBox(button.transform, faction.Name, new Vector2(.5f, .5f), new Vector2(25, 0), new Vector2(160, 46), 21);
            }
            List<SlotView> filtered = new List<SlotView>();
            foreach (SlotView card in m.SaleCards) if (MatchesSaleFaction(card, saleSelected)) filtered.Add(card);
            // The card grid starts right of the faction column: 155 + 125 + 30 = 310 units from
            // the left.
            float cardViewportX = 155 + 250 / 2f + 30;
            float cardViewportWidth = Mathf.Max(240, canvasRect.rect.width - cardViewportX - 40);
            GameObject viewport = Box("Sale cards viewport", sales.transform, new Vector2(0, 1), new Vector2(cardViewportX + cardViewportWidth / 2, -110 - height / 2), new Vector2(cardViewportWidth, height), Color.clear);
            viewport.AddComponent<RectMask2D>();
            // Columns are 220 units wide; for example a 1570-unit viewport holds 7.
            int columns = Mathf.Max(1, Mathf.FloorToInt(cardViewportWidth / 220));
            // Rows are 346 units apart plus a 12-unit margin, and content is never shorter than
            // the viewport.
            float contentHeight = Mathf.Max(height, Mathf.CeilToInt((float)filtered.Count / columns) * 346 + 12);
            GameObject content = ScrollContent(viewport, "Sale cards", cardViewportWidth, contentHeight);
            if (filtered.Count == 0) TextBox(content.transform, "暂无可出售单位", new Vector2(.5f, 1), new Vector2(0, -70), new Vector2(cardViewportWidth - 20, 70), 24).color = Color.gray;
            // Cards are placed left to right, then down, and a click sends the card id. Selling is
            // disabled in battle and in the vault. The price box is built hidden and shown only
            // while SalePriceHover sees the pointer over the card.
            for (int i = 0; i < filtered.Count; i++) { SlotView card = filtered[i]; float x = -cardViewportWidth / 2 + 110 + i % columns * 220; Button b = MakeButton(content.transform, "", new Vector2(.5f, 1), new Vector2(x, -152 - i / columns * 346), new Vector2(196, 286), () => actions.Sell(card.Id)); if (!card.UnitCard) CardOutline(b.gameObject, card.Color); b.interactable = card.Enabled && !m.InBattle && !m.Vault; if (card.UnitCard) { UnitCardFrame(b.transform, new Vector2(196, 286), card.Color, edges: true, stars: card.Stars, shop: true); UnitCardBadges(b.transform, card, new Vector2(196, 286), false); UnitFactionRows(b.transform, UnitFactions(card), 196, 88, 20); } if (card.Icon != null) Icon(b.transform, card.Icon, new Vector2(.5f, 1), new Vector2(0, card.UnitCard ? -63 : -43), new Vector2(62, 62)); if (card.UnitCard) UnitCardFooter(b.transform, new Vector2(196, 286), card, true); else TextBox(b.transform, card.Name, new Vector2(.5f, 0), new Vector2(0, 57), new Vector2(184, 30), 20); TextBox(b.transform, card.Subtitle, new Vector2(.5f, 0), new Vector2(0, card.UnitCard ? 58 : 24), new Vector2(184, 28), 17).color = gold; GameObject price = Box("Sale price", b.transform, new Vector2(.5f, 0), new Vector2(0, -23), new Vector2(150, 36), panel); price.GetComponent<Image>().raycastTarget = false; if (m.CoinIcon != null) Icon(price.transform, m.CoinIcon, new Vector2(.5f, .5f), new Vector2(-40, 0), new Vector2(25, 25)); TextMeshProUGUI priceText = TextBox(price.transform, card.Price.ToString(), new Vector2(.5f, .5f), new Vector2(15, 0), new Vector2(90, 32), 22); priceText.color = gold; price.SetActive(false); SalePriceHover hover = b.gameObject.AddComponent<SalePriceHover>(); hover.Price = price; }
        }

        /// <summary>
        /// Creates top-anchored content inside a viewport and makes the viewport a vertical-only,
        /// clamped ScrollRect.
        /// </summary>
        GameObject ScrollContent(GameObject viewport, string name, float width, float height) {
            GameObject content = Box(name, viewport.transform, new Vector2(.5f, 1), Vector2.zero, new Vector2(width, height), Color.clear);
            RectTransform rect = content.GetComponent<RectTransform>();
            rect.pivot = new Vector2(.5f, 1);
            rect.anchoredPosition = Vector2.zero;
            ScrollRect scroll = viewport.AddComponent<ScrollRect>();
            scroll.viewport = viewport.GetComponent<RectTransform>();
            scroll.content = rect;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            return content;
        }

        /// <summary>
        /// The selected faction is not part of Signature, so Render would not rebuild; the screen
        /// is rebuilt here directly.
        /// </summary>
        void SelectSaleFaction(string id) { saleSelected = id; if (current != null && current.Selling) BuildSales(current); }

        /// <summary>
        /// Rebuilds the reward choice overlay: a title, one card per choice centred in a row, and a
        /// reroll button under each choice that has a tier.
        /// </summary>
        void BuildChoices(HudModel m) {
            Clear(choices.transform);
            if (m.Choices.Count == 0) return;
            TextBox(choices.transform, m.ChoiceTitle ?? "选择奖励", new Vector2(.5f, .5f), new Vector2(0, 285), new Vector2(1500, 90), 45);
            // Cards are at most 260 wide, with 1660 units shared by the cards and 20-unit gaps;
            // for example 3 choices get 260 and 8 get 1660 / 8 - 20 = 187.5.
            float width = Mathf.Min(260, 1660f / m.Choices.Count - 20);
            // Card i is centred at (i - (count - 1) / 2) * (width + 20), which keeps the row
            // symmetric about the screen centre.
            for (int i = 0; i < m.Choices.Count; i++) { int choiceIndex = i; ChoiceView choice = m.Choices[i]; Button b = MakeButton(choices.transform, "", new Vector2(.5f, .5f), new Vector2((i - (m.Choices.Count - 1) / 2f) * (width + 20), -10), new Vector2(width, 440), () => actions.Choose(choice.Id));
                GameObject rarity = null;
                // Unit choices use the card artwork, with edge colouring only at 5 stars; other
                // choices use an augment frame by tier and a thin coloured rarity bar on top.
                if (choice.UnitCard) UnitCardFrame(b.transform, new Vector2(width, 440), choice.Color, edges: choice.Stars >= 5, stars: choice.Stars);
                else { CardOutline(b.gameObject, choice.Color); UiAssets.Background(b.GetComponent<Image>(), "ui_augment_frame_" + choice.Tier); rarity = Box("Rarity", b.transform, new Vector2(.5f, 1), new Vector2(0, -1), new Vector2(width, 2), choice.Color); }
                if (choice.UnitCard) {
                    // A temporary slot view lets unit choices reuse the star and faction helpers
                    // written for slots.
                    SlotView unit = new SlotView { UnitCard = true, Stars = choice.Stars, FactionIcon = choice.FactionIcon, FactionColor = choice.FactionColor, FactionName = choice.FactionName, FactionBadges = choice.FactionBadges };
                    UnitCardBadges(b.transform, unit, new Vector2(width, 440), false);
                    ChoiceFactionRows(b.transform, UnitFactions(unit), width);
                }
                if (choice.UnitCard && choice.BonusGearIcon != null) {
                    GameObject bonus = Box("Bonus equipment", b.transform, new Vector2(.5f, 0), new Vector2(0, -40), new Vector2(56, 56), Color.black);
                    Icon(bonus.transform, choice.BonusGearIcon, new Vector2(.5f, .5f), Vector2.zero, new Vector2(48, 48));
                    Icon(bonus.transform, UiAssets.Get("ui_equipment_slot_frame"), new Vector2(.5f, .5f), Vector2.zero, new Vector2(56, 56));
                }
                if (choice.Icon != null) Icon(b.transform, choice.Icon, new Vector2(.5f, 1), new Vector2(0, choice.UnitCard ? -86 : -76), new Vector2(90, 90));
                TextMeshProUGUI title = TextBox(b.transform, choice.Name, new Vector2(.5f, 1), new Vector2(0, -151), new Vector2(width - 24, 65), 27);
                title.color = choice.Color;
                // The prismatic tier gets a four-corner gradient title and a rarity bar split into
                // cyan and pink halves.
                if (choice.Tier == "prismatic") {
                    title.color = Color.white; title.enableVertexGradient = true;
                    title.colorGradient = new VertexGradient(new Color(.45f, 1, 1), new Color(1, .62f, .94f), new Color(.72f, .53f, 1), new Color(1, .9f, .52f));
                    Box("Prismatic cyan", rarity.transform, new Vector2(0, .5f), new Vector2(width / 4, 0), new Vector2(width / 2, 2), new Color(.45f, 1, 1));
                    Box("Prismatic pink", rarity.transform, new Vector2(1, .5f), new Vector2(-width / 4, 0), new Vector2(width / 2, 2), new Color(1, .62f, .94f));
                }
                title.enableWordWrapping = true;
                TextMeshProUGUI desc = TextBox(b.transform, choice.Description, new Vector2(.5f, .5f), new Vector2(0, choice.UnitCard ? -25 : -66), new Vector2(width - 36, choice.UnitCard ? 100 : 190), 22);
                desc.alignment = TextAlignmentOptions.Center;
                desc.enableWordWrapping = true;
                // Reroll buttons sit below the cards and send the choice index. They are enabled
                // only when the choice can be rerolled and has rerolls left, and the count turns
                // grey at zero.
                if (!string.IsNullOrEmpty(choice.Tier)) {
                    Button reroll = MakeButton(choices.transform, "", new Vector2(.5f, .5f), new Vector2((i - (m.Choices.Count - 1) / 2f) * (width + 20), -278), new Vector2(140, 68), () => actions.RerollChoice(choiceIndex));
                    UiAssets.Background(reroll.GetComponent<Image>(), "ui_augment_reroll_Rectangle");
                    reroll.interactable = choice.CanReroll && choice.RerollsRemaining > 0;
                    TextBox(reroll.transform, choice.RerollsRemaining.ToString(), new Vector2(.5f, .5f), new Vector2(40, 0), new Vector2(46, 46), 30).color = choice.RerollsRemaining > 0 ? Color.white : Color.gray;
                } }
        }

        /// <summary>
        /// Shared card renderer for shop offers, bench gear and guide units, with three layouts:
        /// equipment, unit card, and a generic card. Purchased slots show only a label; equipment
        /// and generic cards get a tooltip here.
        /// </summary>
        Button Slot(Transform parent, SlotView view, Vector2 anchor, Vector2 pos, Vector2 size, Action action) {
            Button button = MakeButton(parent, "", anchor, pos, size, action); if (!view.UnitCard) CardOutline(button.gameObject, view.Color); button.GetComponent<Image>().color = view.Enabled ? panel : new Color(.22f, .24f, .25f, .95f);
            // A purchased slot shows only the grey label, with no icon, text or tooltip.
            if (view.Purchased) { Label(button.transform, "已购买", 19, TextAlignmentOptions.Center).color = Color.gray; return button; }
            if (view.ItemCard) {
                // Width below 100 selects the compact bench layout; compact cards shorter than 112
                // are also tiny.
                bool compactEquipment = size.x < 100;
                bool tinyEquipment = compactEquipment && size.y < 112;
                // In the compact layout, cards shorter than 96 get an icon of the height minus 56
                // clamped to 20..36, and others get 40 (tiny) or 44; full cards get 58. For
                // example an 80x90 bench cell gets a 34-unit icon.
                float iconSize = compactEquipment ? size.y < 96 ? Mathf.Clamp(size.y - 56, 20, 36) : tinyEquipment ? 40 : 44 : 58;
                float iconTop = compactEquipment ? -(4 + (iconSize + 8) / 2) : -39;
                GameObject iconHolder = Box("Equipment icon background", button.transform, new Vector2(.5f, 1), new Vector2(0, iconTop), new Vector2(iconSize + 8, iconSize + 8), Color.black);
                iconHolder.GetComponent<Image>().raycastTarget = false;
                if (view.Icon != null) Icon(iconHolder.transform, view.Icon, new Vector2(.5f, .5f), Vector2.zero, new Vector2(iconSize, iconSize));
                Icon(iconHolder.transform, UiAssets.Get(UiAssets.EquipmentFrame(view.Radiant, view.GearComponent)), new Vector2(.5f, .5f), Vector2.zero, new Vector2(iconSize + 8, iconSize + 8));
                float nameHeight = compactEquipment ? size.y < 96 ? 22 : 24 : 30;
                // Compact names sit just below the icon frame; for the 80x90 example, nameY = 90 -
                // (4 + 34 + 8 + 2 + 11) = 31.
                float nameY = compactEquipment ? size.y - (4 + iconSize + 8 + 2 + nameHeight / 2) : size.y - 85;
                TextMeshProUGUI label = TextBox(button.transform, view.Name, new Vector2(.5f, 0), new Vector2(0, nameY), new Vector2(size.x - 6, nameHeight), compactEquipment ? size.y < 96 ? 9 : tinyEquipment ? 10 : 11 : 18);
                label.enableWordWrapping = true;
                if (compactEquipment) { label.fontSizeMin = 8; label.maxVisibleLines = 2; }
                // Compact cards prefer the subtitle and full cards the description, each falling
                // back to the other when empty.
                string details = compactEquipment ? string.IsNullOrEmpty(view.Subtitle) ? view.Description : view.Subtitle : string.IsNullOrEmpty(view.Description) ? view.Subtitle : view.Description;
                float detailTop = nameY - nameHeight / 2 - 2;
                float bottomMargin = compactEquipment ? 4 : 16;
                float detailHeight = Mathf.Max(8, detailTop - bottomMargin);
                TextMeshProUGUI desc = TextBox(button.transform, details, new Vector2(.5f, 0), new Vector2(0, bottomMargin + detailHeight / 2), new Vector2(size.x - (compactEquipment ? 8 : 20), detailHeight), compactEquipment ? tinyEquipment ? 9 : 10 : 18);
                desc.alignment = TextAlignmentOptions.Center;
                desc.enableWordWrapping = true;
                desc.color = view.Enabled ? compactEquipment ? gold : Color.white : Color.gray;
                desc.fontSizeMin = compactEquipment ? 8 : 10;
                if (compactEquipment) {
                    // Compact details allow one line per 10 units of height, at least 1, and end
                    // with an ellipsis.
                    desc.maxVisibleLines = Mathf.Max(1, Mathf.FloorToInt(detailHeight / 10));
                    desc.overflowMode = TextOverflowModes.Ellipsis;
                }
                AddTooltip(button.gameObject, view);
                return button;
            }
            // Unit card branch. The portrait shrinks to leave room for the faction rows at the
            // bottom.
            if (view.UnitCard) {
                UnitCardBadges(button.transform, view, size, false);
                IList<FactionBadgeView> badges = UnitFactions(view);
                float badgeSize = badges.Count > 2 ? 18 : 24;
                // Badge rows reserve 50 units plus a row per extra faction. For example a 160x210
                // offer with 2 factions reserves 50 + 24 + 12 = 86, which leaves a portrait of
                // max(28, min(120, 82)) = 82.
                float reserved = 50 + Mathf.Max(0, badges.Count - 1) * badgeSize + badgeSize / 2;
                float portraitSize = Mathf.Max(28, Mathf.Min(size.x - 40, size.y - 32 - reserved - 10));
                GameObject portraitHolder = Box("Unit portrait black background", button.transform, new Vector2(.5f, 1), new Vector2(0, -32 - portraitSize / 2), new Vector2(portraitSize + 4, portraitSize + 4), Color.black);
                portraitHolder.GetComponent<Image>().raycastTarget = false;
                if (view.Icon != null) Icon(portraitHolder.transform, view.Icon, new Vector2(.5f, .5f), Vector2.zero, new Vector2(portraitSize, portraitSize));
                UnitCardFooter(button.transform, size, view, true);
                UnitFactionRows(button.transform, badges, size.x, 50, 20, 6);
                // The frame is created last but moved to the first sibling in UnitCardFrame, so it
                // draws behind the portrait and text.
                UnitCardFrame(button.transform, size, view.Color, true, view.Stars, true);
                return button;
            }
            // Generic card branch; widths below 100 use the short layout with smaller icon and
            // text.
            bool shortcard = size.x < 100; float nameBoxHeight = shortcard ? 20 : 38; float detailBoxHeight = shortcard ? 16 : Mathf.Max(32, size.y - 126); float labelY = shortcard ? 28 : size.y - 85;
            if (view.Icon != null) Icon(button.transform, view.Icon, new Vector2(.5f, 1), new Vector2(0, shortcard ? -17 : -29), new Vector2(shortcard ? 29 : 38, shortcard ? 29 : 38));
            TextMeshProUGUI nameLabel = TextBox(button.transform, view.Name, new Vector2(.5f, 0), new Vector2(0, labelY), new Vector2(size.x - 6, nameBoxHeight), shortcard ? 12 : 18);
            nameLabel.color = view.Enabled ? Color.white : Color.gray;
            nameLabel.enableWordWrapping = !shortcard;
            nameLabel.enableAutoSizing = true;
            nameLabel.fontSizeMin = shortcard ? 9 : 12;
            nameLabel.fontSizeMax = shortcard ? 12 : 18;
            nameLabel.overflowMode = TextOverflowModes.Overflow;
            TextMeshProUGUI detail = TextBox(button.transform, shortcard || string.IsNullOrEmpty(view.Description) ? view.Subtitle : view.Description, new Vector2(.5f, 0), new Vector2(0, shortcard ? 12 : 16 + detailBoxHeight / 2), new Vector2(size.x - (shortcard ? 6 : 20), detailBoxHeight), shortcard ? 10 : 18);
            detail.color = view.Enabled ? shortcard ? gold : Color.white : Color.gray;
            detail.enableWordWrapping = !shortcard;
            AddTooltip(button.gameObject, view);
            return button;
        }

        /// <summary>
        /// Copies the sprite, material and colour of the native unit panel background through a
        /// reflected field read with HarmonyLib AccessTools, or uses plain grey when that panel is
        /// not found. A nested canvas with overridden sorting then places the background.
        /// </summary>
        static void ApplyNativeBackground(Image target) {
            PlacementUI placement = PlacementUI.Instance;
            // Any missing link in the chain (no PlacementUI instance, no field, or a
            // non-GameObject value) leaves nativeUnits null.
            GameObject nativeUnits = placement == null ? null : AccessTools.Field(typeof(PlacementUI), "m_LegacyUnitSelect")?.GetValue(placement) as GameObject;
            Image native = nativeUnits == null ? null : nativeUnits.transform.Find("ExpandedFactionMover/Units/Background")?.GetComponent<Image>();
            if (native != null) { target.sprite = native.sprite; target.type = native.type; target.material = native.material; target.color = native.color; target.pixelsPerUnitMultiplier = native.pixelsPerUnitMultiplier; }
            else target.color = new Color(174 / 255f, 174 / 255f, 174 / 255f, 1);
            // The override order is one below the native root canvas, so the background draws just
            // beneath the native UI; without a native panel it is -1.
            Canvas c = target.gameObject.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = native != null && native.canvas != null ? native.canvas.rootCanvas.sortingOrder - 1 : -1;
        }

        /// <summary>
        /// Draws the star row at the top of a unit card, clamping stars to 1..5; 5 stars are drawn
        /// white with a prismatic gradient, and the top faction badge is optional.
        /// </summary>
        void UnitCardBadges(Transform parent, SlotView view, Vector2 size, bool topFaction = true) {
            if (topFaction && view.FactionIcon != null) FactionBadge(parent, view.FactionIcon, view.FactionColor, new Vector2(0, 1), new Vector2(17, -16), 24);
            // A value of 0 still shows one star and 7 shows five.
            int stars = Mathf.Clamp(view.Stars, 1, 5);
            TextMeshProUGUI text = TextBox(parent, new string('★', stars), new Vector2(.5f, 1), new Vector2(0, -12), new Vector2(Mathf.Max(60, size.x - 66), 22), 14);
            text.color = stars >= 5 ? Color.white : UiPalette.StarColor(stars);
            if (stars >= 5) { text.enableVertexGradient = true; text.colorGradient = new VertexGradient(UiPalette.PrismaticColor(0), UiPalette.PrismaticColor(.25f), UiPalette.PrismaticColor(.5f), UiPalette.PrismaticColor(.75f)); }
        }

        /// <summary>
        /// Returns the card's badge list when it has one, otherwise a single badge built from the
        /// category and the faction name and icon, or an empty array when neither name nor icon is
        /// set.
        /// </summary>
        static IList<FactionBadgeView> UnitFactions(SlotView view) {
            if (view.FactionBadges != null && view.FactionBadges.Count > 0) return view.FactionBadges;
            if (string.IsNullOrEmpty(view.FactionName) && view.FactionIcon == null) return new FactionBadgeView[0];
            return new[] { new FactionBadgeView { Id = view.Category, Name = view.FactionName, Icon = view.FactionIcon, Color = view.FactionColor } };
        }

        /// <summary>
        /// Cards without badges match on Category alone; cards with badges match if any badge id
        /// equals the selection.
        /// </summary>
        static bool MatchesSaleFaction(SlotView card, string selected) {
            if (card.FactionBadges == null || card.FactionBadges.Count == 0) return card.Category == selected;
            foreach (FactionBadgeView faction in card.FactionBadges) if (faction.Id == selected) return true;
            return false;
        }

        /// <summary>
        /// Draws the faction rows near the bottom of a choice card, the first faction at the top,
        /// fitting any number of rows into an 88-unit span.
        /// </summary>
        void ChoiceFactionRows(Transform parent, IList<FactionBadgeView> factions, float width) {
            // The spacing is 29, or less when needed; for example 5 factions get 88 / 4 = 22 per
            // row and 21-unit badges.
            float stride = factions.Count <= 1 ? 29 : Mathf.Min(29, 88f / (factions.Count - 1));
            float badgeSize = Mathf.Min(28, stride - 1);
            for (int i = 0; i < factions.Count; i++) {
                FactionBadgeView faction = factions[i];
                float y = 44 + (factions.Count - 1 - i) * stride;
                if (faction.Icon != null) AddFactionTooltip(FactionBadge(parent, faction.Icon, faction.Color, new Vector2(0, 0), new Vector2(60, y), badgeSize, 0), faction);
                TextBox(parent, faction.Name, new Vector2(0, 0), new Vector2(82 + (width - 98) / 2, y), new Vector2(width - 98, Mathf.Min(29, stride)), factions.Count > 4 ? 15 : 18).alignment = TextAlignmentOptions.Left;
            }
        }

        /// <summary>
        /// Draws the faction rows on shop and sale cards upward from bottom, the first faction at
        /// the top. More than two factions switch to 18-unit spacing and smaller icons and text.
        /// </summary>
        void UnitFactionRows(Transform parent, IList<FactionBadgeView> factions, float width, float bottom, float iconSize, float inset = 0) {
            bool compact = factions.Count > 2;
            for (int i = 0; i < factions.Count; i++) {
                FactionBadgeView faction = factions[i];
                // Row i sits (count - 1 - i) steps above bottom; with 3 factions and bottom 50 the
                // rows land at 86, 68 and 50.
                float y = bottom + (factions.Count - 1 - i) * (compact ? 18 : 24);
                if (faction.Icon != null) AddFactionTooltip(FactionBadge(parent, faction.Icon, faction.Color, new Vector2(0, 0), new Vector2(26 + inset, y), compact ? 16 : Mathf.Min(20, iconSize), compact ? 0 : 2), faction);
                TextBox(parent, faction.Name, new Vector2(0, 0), new Vector2(42 + inset + (width - 58 - inset) / 2, y), new Vector2(width - 58 - inset, compact ? 18 : 24), compact ? 12 : 14).alignment = TextAlignmentOptions.Left;
            }
        }

        /// <summary>
        /// Makes a faction badge hoverable and gives it the faction's name, its description (except
        /// for mod factions) and its member list.
        /// </summary>
        void AddFactionTooltip(GameObject badge, FactionBadgeView faction) {
            badge.GetComponent<Image>().raycastTarget = true;
            TooltipHover tip = badge.AddComponent<TooltipHover>();
            tip.Owner = this;
            tip.Details = faction.Name + (GameDatabase.IsModFaction(faction.Id) || string.IsNullOrEmpty(faction.Description) ? "" : "\n" + faction.Description);
            tip.Members = faction.Members;
        }

        /// <summary>
        /// Draws a coloured square that extends padding units beyond the icon, with the icon
        /// centred on it; the square takes no raycasts.
        /// </summary>
        GameObject FactionBadge(Transform parent, Sprite sprite, Color color, Vector2 anchor, Vector2 position, float size, float padding = 4) {
            GameObject badge = Box("Faction color", parent, anchor, position, new Vector2(size + padding, size + padding), color);
            if (badge.GetComponent<Image>() != null) badge.GetComponent<Image>().raycastTarget = false;
            Icon(badge.transform, sprite, new Vector2(.5f, .5f), Vector2.zero, new Vector2(size, size));
            return badge;
        }

        /// <summary>
        /// Adds a one-unit outline offset right and down, in a colour that ignores the graphic's
        /// alpha.
        /// </summary>
        void CardOutline(GameObject card, Color color) { UnityEngine.UI.Outline outline = card.AddComponent<UnityEngine.UI.Outline>(); outline.effectColor = color; outline.effectDistance = new Vector2(1, -1); outline.useGraphicAlpha = false; }
        /// <summary>
        /// Replaces a card button's own look with full-size artwork. The artwork becomes the
        /// button's target graphic, so hover and press tints act on the artwork, and a
        /// UnitFrameGradient recolours it.
        /// </summary>
        void UnitCardFrame(Transform parent, Vector2 size, Color color, bool edges = true, int stars = 1, bool shop = false) {
            parent.GetComponent<Image>().color = Color.clear;
            GameObject frame = Box("Unit card artwork", parent, new Vector2(.5f, .5f), Vector2.zero, size, Color.white);
            Image frameImage = frame.GetComponent<Image>();
            frameImage.raycastTarget = false;
            Button parentButton = parent.GetComponent<Button>();
            // Without this switch the tints would act on the now-transparent button image and do
            // nothing visible.
            if (parentButton != null) parentButton.targetGraphic = frameImage;
            if (!UiAssets.Background(frameImage, shop ? "ui_card_shop" : "ui_card_frame")) frameImage.color = Color.clear;
            // The artwork becomes the first child, so everything drawn earlier on the card stays
            // on top of it.
            frame.transform.SetAsFirstSibling();
            UnitFrameGradient overlay = frame.AddComponent<UnitFrameGradient>();
            overlay.Quality = color;
            overlay.Prismatic = stars >= 5;
            overlay.Footer = shop;
        }

        /// <summary>
        /// Writes the unit name in the card footer, and optionally the coin icon and price to its
        /// right, all as fractions of the card size.
        /// </summary>
        void UnitCardFooter(Transform parent, Vector2 size, SlotView view, bool showPrice = true) {
            // For a 196x286 card the footer centre is 30.0 units up and 21.5 units tall.
            float y = size.y * .105f;
            float height = size.y * .075f;
            TextMeshProUGUI name = TextBox(parent, view.Name, new Vector2(.5f, 0), new Vector2(size.x * (showPrice ? -.12f : 0), y), new Vector2(size.x * (showPrice ? .51f : .72f), height), size.x < 220 ? 15 : 20);
            name.alignment = showPrice ? TextAlignmentOptions.Left : TextAlignmentOptions.Center;
            name.color = Color.white;
            name.enableWordWrapping = true;
            name.fontSizeMin = 10;
            name.maxVisibleLines = 2;
            if (!showPrice) return;
            if (current != null && current.CoinIcon != null) Icon(parent, current.CoinIcon, new Vector2(.5f, 0), new Vector2(size.x * .235f, y), new Vector2(size.x * .07f, size.x * .07f));
            TextMeshProUGUI price = TextBox(parent, view.Price.ToString(), new Vector2(.5f, 0), new Vector2(size.x * .325f, y), new Vector2(size.x * .11f, height), size.x < 220 ? 16 : 20);
            price.alignment = TextAlignmentOptions.Right;
            price.color = Color.black;
        }
        /// <summary>
        /// Creates a child that stretches to fill its parent; an Image is added only when a colour
        /// is given.
        /// </summary>
        GameObject Fill(string name, Transform parent, Color? color) { GameObject o = new GameObject(name, typeof(RectTransform)); o.transform.SetParent(parent, false); RectTransform r = o.GetComponent<RectTransform>(); r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; if (color.HasValue) o.AddComponent<Image>().color = color.Value; return o; }
        /// <summary>
        /// Creates a fixed-size child at an anchor point. An Image is added only for a colour with
        /// alpha above 0, so clear boxes have no Image and catch no raycasts.
        /// </summary>
        GameObject Box(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, Color color) { GameObject o = new GameObject(name, typeof(RectTransform)); o.transform.SetParent(parent, false); RectTransform r = o.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = anchor; r.anchoredPosition = pos; r.sizeDelta = size; if (color.a > 0) o.AddComponent<Image>().color = color; return o; }
        /// <summary>
        /// Creates a text that fills its parent with 2 units of side inset, auto-sizes between half
        /// the requested size (at least 8) and the full size, and never takes raycasts.
        /// </summary>
        TextMeshProUGUI Label(Transform parent, string text, int size, TextAlignmentOptions alignment) {
            ResolveFont();
            GameObject o = Fill("Label", parent, null);
            RectTransform r = o.GetComponent<RectTransform>(); r.offsetMin = new Vector2(2,0); r.offsetMax = new Vector2(-2,0);
            // The font is set only when one was resolved; ResolveFont later gives every text the
            // font it finds.
            TextMeshProUGUI t = o.AddComponent<TextMeshProUGUI>(); if (font != null) t.font = font; t.text = UiText.Text(text ?? ""); t.fontSize = size; t.alignment = alignment; t.color = Color.white; t.raycastTarget = false; t.enableWordWrapping = false; t.enableAutoSizing = true; t.fontSizeMin = Mathf.Max(8, size * .5f); t.fontSizeMax = size; t.overflowMode = TextOverflowModes.Overflow; return t;
        }
        /// <summary>
        /// Wraps Label in a positioned box and returns the text; that box is the text's parent,
        /// which is why other code moves header and gold through transform.parent.
        /// </summary>
        TextMeshProUGUI TextBox(Transform parent, string text, Vector2 anchor, Vector2 pos, Vector2 size, int fontSize) { return Label(Box("Text", parent, anchor, pos, size, Color.clear).transform, text, fontSize, TextAlignmentOptions.Center); }
        /// <summary>
        /// Creates a panel-coloured button with a centred label. Keyboard navigation is off and the
        /// highlight tint is above 1 to brighten. Passing a null action leaves the button without a
        /// click listener.
        /// </summary>
        Button MakeButton(Transform parent, string text, Vector2 anchor, Vector2 pos, Vector2 size, Action action) {
            GameObject o = Box("Button", parent, anchor, pos, size, panel); Button b = o.AddComponent<Button>(); b.targetGraphic = o.GetComponent<Image>(); ColorBlock colors = b.colors; colors.highlightedColor = new Color(1.32f,1.32f,1.32f); colors.pressedColor = gold; colors.disabledColor = new Color(.42f,.42f,.42f); b.colors = colors; b.navigation = new Navigation { mode = Navigation.Mode.None }; if (action != null) b.onClick.AddListener(() => action()); Label(o.transform, text, 21, TextAlignmentOptions.Center); return b;
        }
        /// <summary>
        /// Same as MakeButton, but the button is a 64-unit circle with a refresh glyph whose click
        /// area is also circular.
        /// </summary>
        Button MakeCircleButton(Transform parent, Vector2 position, Action action) {
            GameObject o = Box("Circular refresh", parent, new Vector2(.5f, .5f), position, new Vector2(64, 64), Color.clear); CircleGraphic graphic = o.AddComponent<CircleGraphic>(); graphic.color = panel;
            Button b = o.AddComponent<Button>(); b.targetGraphic = graphic; ColorBlock colors = b.colors; colors.highlightedColor = new Color(1.32f,1.32f,1.32f); colors.pressedColor = gold; colors.disabledColor = new Color(.42f,.42f,.42f); b.colors = colors; b.navigation = new Navigation { mode = Navigation.Mode.None }; if (action != null) b.onClick.AddListener(() => action()); Label(o.transform, "↻", 36, TextAlignmentOptions.Center); return b;
        }
        /// <summary>
        /// Adds a non-raycast image that keeps the sprite's aspect ratio within the given box.
        /// </summary>
        void Icon(Transform parent, Sprite sprite, Vector2 anchor, Vector2 pos, Vector2 size) { Image image = Box("Native icon", parent, anchor, pos, size, Color.clear).AddComponent<Image>(); image.sprite = sprite; image.preserveAspect = true; image.raycastTarget = false; }
        /// <summary>
        /// Removes all children. Each child is deactivated first because Destroy takes effect
        /// later, and deactivating right away hides it, stops its raycasts and fires OnDisable
        /// handlers that close tooltips and cancel drags.
        /// </summary>
        static void Clear(Transform parent) { GameObject[] children = new GameObject[parent.childCount]; for (int i = 0; i < children.Length; i++) children[i] = parent.GetChild(i).gameObject; for (int i = children.Length - 1; i >= 0; i--) { children[i].SetActive(false); Destroy(children[i]); } }
        /// <summary>
        /// Builds a string of every model value that affects a built layout, so Render rebuilds
        /// only when it changes. Sprites are compared by instance id. Values that Render rewrites
        /// each frame (gold, level text, health, odds, status, vault time) are left out.
        /// </summary>
        static string Signature(HudModel m) {
            StringBuilder text = new StringBuilder();
            text.Append(UiText.LanguageKey).Append('|').Append(UiText.Revision).Append('|').Append(m.Menu).Append('|').Append(m.FreeSetup).Append('|').Append(m.HasRun).Append('|').Append(m.ContinueLabel).Append('|').Append(m.InBattle).Append('|').Append(m.Vault).Append('|').Append(m.Locked).Append('|').Append(m.ChoiceTitle).Append('|').Append(m.Selling).Append('|').Append(m.CoinIcon == null ? 0 : m.CoinIcon.GetInstanceID()).Append('|').Append(m.RoundText).Append('|').Append(m.FreeRolls).Append('|').Append(m.XpCost).Append('|').Append(m.XpUsesHealth);
            // A '#' marks the start of each of the six slot lists, so items cannot shift from one
            // list into the next without changing the string.
            foreach (List<SlotView> group in new[] { m.Offers, m.Gear, m.Traits, m.Augments, m.SaleFactions, m.SaleCards }) { text.Append("#"); foreach (SlotView slot in group) { text.Append(slot.Id).Append('|').Append(slot.Category).Append('|').Append(slot.Price).Append('|').Append(slot.Count).Append('|').Append(slot.Maxed).Append('|').Append(slot.TraitConditionMet).Append('|').Append(slot.Stars).Append('|').Append(slot.UnitCard).Append('|').Append(slot.Purchased).Append('|').Append(slot.ItemCard).Append('|').Append(slot.Radiant).Append('|').Append(slot.GearComponent).Append('|').Append(slot.RecipeA == null ? 0 : slot.RecipeA.GetInstanceID()).Append('|').Append(slot.RecipeB == null ? 0 : slot.RecipeB.GetInstanceID()).Append('|').Append(slot.ResultIcon == null ? 0 : slot.ResultIcon.GetInstanceID()).Append('|').Append(slot.FactionIcon == null ? 0 : slot.FactionIcon.GetInstanceID()).Append('|').Append(slot.FactionColor).Append('|').Append(slot.FactionName).Append('|').Append(slot.Name).Append('|').Append(slot.Subtitle).Append('|').Append(slot.Description).Append('|').Append(slot.Enabled).Append('|').Append(slot.Color).Append('|').Append(slot.Icon == null ? 0 : slot.Icon.GetInstanceID()).Append(';'); AppendFactionSignature(text, slot.FactionBadges); AppendMemberSignature(text, slot.Members); } }
            // Choices are appended after all slot lists, each with its faction badges.
            foreach (ChoiceView c in m.Choices) { text.Append(c.Id).Append('|').Append(c.Name).Append('|').Append(c.Description).Append('|').Append(c.Tier).Append('|').Append(c.CanReroll).Append('|').Append(c.RerollsRemaining).Append('|').Append(c.UnitCard).Append('|').Append(c.Stars).Append('|').Append(c.FactionColor).Append('|').Append(c.FactionName).Append('|').Append(c.FactionIcon == null ? 0 : c.FactionIcon.GetInstanceID()).Append('|').Append(c.Color).Append('|').Append(c.Icon == null ? 0 : c.Icon.GetInstanceID()); AppendFactionSignature(text, c.FactionBadges); }
            return text.ToString();
        }

        /// <summary>
        /// Appends a bracketed member list; a null list gives the same empty brackets as an empty
        /// one.
        /// </summary>
        static void AppendMemberSignature(StringBuilder signature, List<TraitMemberView> members) {
            signature.Append("[members");
            if (members != null) foreach (TraitMemberView member in members) signature.Append('|').Append(member.Id).Append('|').Append(member.Name).Append('|').Append(member.Active).Append('|').Append(member.Color).Append('|').Append(member.Icon == null ? 0 : member.Icon.GetInstanceID());
            signature.Append(']');
        }

        /// <summary>
        /// Appends a bracketed faction list, each faction followed by its own members.
        /// </summary>
        static void AppendFactionSignature(StringBuilder signature, List<FactionBadgeView> factions) {
            signature.Append("[factions");
            if (factions != null) foreach (FactionBadgeView faction in factions) { signature.Append('|').Append(faction.Id).Append('|').Append(faction.Name).Append('|').Append(faction.Description).Append('|').Append(faction.Color).Append('|').Append(faction.Icon == null ? 0 : faction.Icon.GetInstanceID()); AppendMemberSignature(signature, faction.Members); }
            signature.Append(']');
        }

        /// <summary>
        /// Builds the guide and re-renders; Render then shows the guide alone while guideOpen is
        /// set.
        /// </summary>
        void OpenGuide() { guideOpen = true; HideTooltip(); BuildGuide(); Render(current); }

        /// <summary>
        /// Clears signature so the screen behind the guide is rebuilt from the stored model when
        /// the guide closes.
        /// </summary>
        void CloseGuide() { guideOpen = false; guide.SetActive(false); HideTooltip(); signature = null; Render(current); }

        /// <summary>
        /// Rebuilds the whole guide for the current tab and filters. Every tab, faction or tier
        /// click and every canvas size change calls it again, and each build logs its duration and
        /// counts.
        /// </summary>
        void BuildGuide() {
            // Times the build for the log line at the end.
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            guideTraitCache.Clear();
            guideSize = canvasRect.rect.size;
            Clear(guide.transform);
            HideTooltip();
            guide.SetActive(true);
            string[] tabs = { "卡组", "装备", "海克斯" };
            // The selected tab is drawn gold.
            for (int i = 0; i < 3; i++) {
                int tab = i;
                Button button = MakeButton(guide.transform, tabs[i], new Vector2(0, 1), new Vector2(90 + 150 * i, -44), new Vector2(140, 50), () => { guideTab = tab; BuildGuide(); });
                if (i == guideTab) button.GetComponent<Image>().color = gold;
            }
            MakeButton(guide.transform, "返回", new Vector2(1, 1), new Vector2(-90, -44), new Vector2(140, 50), CloseGuide);
            if (guideTab == 0) GuideUnits();
            else if (guideTab == 1) GuideEquipment();
            else GuideAugments();
            MainPlugin.Log.LogInfo("Guide build tab=" + guideTab + " ms=" + watch.ElapsedMilliseconds + " units=" + GameDatabase.Units.Count + " traits=" + guideTraitCache.Count);
        }

        /// <summary>
        /// Creates a scroll viewport inside the guide at a top-left position, with a gray 8-unit
        /// scrollbar on the right wired to its ScrollRect, and returns the content object.
        /// </summary>
        GameObject GuideViewport(string name, float left, float top, float width, float height, float contentHeight) {
            GameObject viewport = Box(name, guide.transform, new Vector2(0, 1), new Vector2(left + width / 2, -top - height / 2), new Vector2(width, height), panel);
            viewport.AddComponent<RectMask2D>();
            GameObject content = ScrollContent(viewport, name + " content", width, Mathf.Max(height, contentHeight));
            // The bar is centred half a height below the viewport top, so it spans the full
            // viewport height.
            GameObject bar = Box("Scrollbar", viewport.transform, new Vector2(1, 1), new Vector2(-5, -height / 2), new Vector2(8, height), new Color(.1f, .1f, .1f));
            GameObject handle = Box("Handle", bar.transform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(8, 24), Color.gray);
            Scrollbar scrollbar = bar.AddComponent<Scrollbar>();
            scrollbar.targetGraphic = handle.GetComponent<Image>();
            scrollbar.handleRect = handle.GetComponent<RectTransform>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            viewport.GetComponent<ScrollRect>().verticalScrollbar = scrollbar;
            return content;
        }

        /// <summary>
        /// Guide unit tab: a faction filter list on the left, starting with an "all" entry, and a
        /// grid of display-only unit cards sorted by cost then name.
        /// </summary>
        void GuideUnits() {
            float height = Mathf.Max(100, canvasRect.rect.height - 118);
            float catalogWidth = Mathf.Max(180, canvasRect.rect.width - 294);
            // Faction keys come from every unit's traits, without empty keys or repeats; the empty
            // string inserted first stands for all factions.
            List<string> keys = GameDatabase.Units.SelectMany(u => u.TraitKeys).Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
            keys.Insert(0, "");
            GameObject factions = GuideViewport("Guide factions", 20, 100, 240, height, keys.Count * 58);
            for (int i = 0; i < keys.Count; i++) {
                string key = keys[i];
                Button button = MakeButton(factions.transform, "", new Vector2(.5f, 1), new Vector2(-5, -29 - i * 58), new Vector2(220, 50), () => { guideFaction = key; BuildGuide(); });
                if (key == guideFaction) button.GetComponent<Image>().color = new Color(.28f, .29f, .31f);
                TextBox(button.transform, key == "" ? "全部羁绊" : GameDatabase.FactionName(key), new Vector2(.5f, .5f), new Vector2(22, 0), new Vector2(156, 46), 20);
                if (key != "") {
                    FactionBadgeView trait = GuideTrait(key);
                    AddFactionTooltip(button.gameObject, trait);
                    if (trait.Icon != null) AddFactionTooltip(FactionBadge(button.transform, trait.Icon, trait.Color, new Vector2(0, .5f), new Vector2(27, 0), 34, 4), trait);
                }
            }
            // An empty filter keeps every unit; otherwise only units that have the selected
            // faction.
            List<NativeUnit> units = GameDatabase.Units.Where(u => guideFaction == "" || u.HasFaction(guideFaction)).OrderBy(u => u.Cost).ThenBy(u => u.Name).ToList();
            int columns = Mathf.Max(1, Mathf.FloorToInt((catalogWidth - 16) / 214));
            GameObject catalog = GuideViewport("Guide unit catalog", 278, 100, catalogWidth, height, Mathf.Ceil((float)units.Count / columns) * 302 + 12);
            for (int i = 0; i < units.Count; i++) {
                NativeUnit unit = units[i];
                SlotView view = new SlotView { Id = unit.Id, Name = unit.Name, UnitCard = true, Icon = unit.Icon, Price = unit.Cost, Color = UiPalette.Quality(unit.Cost), Stars = 1 };
                foreach (string trait in unit.TraitKeys) view.FactionBadges.Add(GuideTrait(trait));
                // Cards are 196x286 on a grid with 214 units between columns and 302 between rows.
                Button card = Slot(catalog.transform, view, new Vector2(0, 1), new Vector2(106 + i % columns * 214, -151 - i / columns * 302), new Vector2(196, 286), null);
                // Slot builds a Button. It is stripped so the card cannot be clicked, and it is
                // disabled at once because Destroy takes effect later; the tooltips attached by
                // Slot remain.
                card.onClick.RemoveAllListeners();
                card.interactable = false;
                card.enabled = false;
                Destroy(card);
            }
        }

        /// <summary>
        /// Builds a trait view for the guide with every unit holding that trait as an active
        /// member, sorted by cost then name, and caches it for the rest of the build.
        /// </summary>
        FactionBadgeView GuideTrait(string key) {
            FactionBadgeView cached;
            // Reuses a view built earlier in the same build, so each trait's member list is
            // computed once.
            if (guideTraitCache.TryGetValue(key, out cached)) return cached;
            FactionBadgeView trait = new FactionBadgeView {
                Id = key, Name = GameDatabase.FactionName(key), Icon = GameDatabase.TraitIcon(key), Color = UiPalette.Faction(key),
                Description = GameDatabase.IsModFaction(key) ? "" : TraitText.Description(key, 0),
                Members = GameDatabase.Units.Where(u => u.HasFaction(key)).OrderBy(u => u.Cost).ThenBy(u => u.Name).Select(u => new TraitMemberView { Id = u.Id, Name = u.Name, Icon = u.Icon, Color = UiPalette.Faction(key), Active = true }).ToList()
            };
            guideTraitCache[key] = trait;
            return trait;
        }

        /// <summary>
        /// Guide equipment tab: four stacked sections (components, combined, radiant, emblem gear),
        /// each a scrolling grid of icons with recipe tooltips.
        /// </summary>
        void GuideEquipment() {
            float width = canvasRect.rect.width - 40;
            float total = Mathf.Max(400, canvasRect.rect.height - 110);
            float top = 94;
            int columns = Mathf.Max(1, Mathf.FloorToInt((width - 16) / 104));
            string[] titles = { "基础装备", "合成装备", "光明装备", "转职装备" };
            // The component section is sized to fit all its rows plus 32 units.
            float componentHeight = Mathf.Ceil((float)GearCatalog.All.Count(g => g.Component) / columns) * 92 + 32;
            for (int i = 0; i < 4; i++) {
                int category = i;
                // Categories are tested in this order: 0 = components, 3 = any gear with an emblem
                // trait, 2 = radiant gear without one, 1 = everything else.
                List<GearDef> items = GearCatalog.All.Where(g => category == 0 ? g.Component : category == 3 ? !string.IsNullOrEmpty(g.EmblemTrait) : category == 2 ? g.Radiant && string.IsNullOrEmpty(g.EmblemTrait) : !g.Component && !g.Radiant && string.IsNullOrEmpty(g.EmblemTrait)).ToList();
                // The other three sections share the rest equally; for example a total of 970 with
                // one 124-unit component section leaves 282 each.
                float sectionHeight = i == 0 ? componentHeight : (total - componentHeight) / 3;
                TextBox(guide.transform, titles[i], new Vector2(0, 1), new Vector2(110, -top), new Vector2(180, 28), 22);
                GameObject content = GuideViewport(titles[i], 20, top + 18, width, sectionHeight - 30, Mathf.Ceil((float)items.Count / columns) * 92);
                for (int n = 0; n < items.Count; n++) GuideGearIcon(content.transform, items[n], new Vector2(0, 1), new Vector2(53 + n % columns * 104, -46 - n / columns * 92), 78, false);
                top += sectionHeight;
            }
        }

        /// <summary>
        /// Guide augment tab: tier buttons, then a grid of 260x440 augment cards for the selected
        /// tier, each with a tooltip.
        /// </summary>
        void GuideAugments() {
            string[] tiers = { "silver", "gold", "prismatic" };
            string[] tierNames = { "白银", "黄金", "棱彩" };
            for (int i = 0; i < 3; i++) {
                string tier = tiers[i];
                Button button = MakeButton(guide.transform, tierNames[i], new Vector2(0, 1), new Vector2(90 + i * 150, -110), new Vector2(140, 46), () => { guideTier = tier; BuildGuide(); });
                if (tier == guideTier) button.GetComponent<Image>().color = gold;
            }
            float width = canvasRect.rect.width - 40;
            float height = Mathf.Max(100, canvasRect.rect.height - 164);
            int columns = Mathf.Max(1, Mathf.FloorToInt((width - 16) / 280));
            // Tier matching is an exact string comparison with the selected tier.
            List<AugmentDef> augments = AugmentCatalog.All.Where(a => a.Tier == guideTier).ToList();
            GameObject content = GuideViewport("Guide augments", 20, 150, width, height, Mathf.Ceil((float)augments.Count / columns) * 460 + 12);
            for (int i = 0; i < augments.Count; i++) {
                AugmentDef augment = augments[i];
                GameObject card = Box(augment.Name, content.transform, new Vector2(0, 1), new Vector2(140 + i % columns * 280, -230 - i / columns * 460), new Vector2(260, 440), ink);
                // Gold and prismatic tiers get their own colours, and any other tier gets
                // silver-grey.
                Color color = augment.Tier == "gold" ? gold : augment.Tier == "prismatic" ? new Color(.72f, .53f, 1) : new Color(.75f, .78f, .82f);
                CardOutline(card, color);
                UiAssets.Background(card.GetComponent<Image>(), "ui_augment_frame_" + augment.Tier);
                Sprite emblem = string.IsNullOrEmpty(augment.EmblemTrait) ? null : GameDatabase.TraitIcon(augment.EmblemTrait);
                if (emblem != null) Icon(card.transform, emblem, new Vector2(.5f, 1), new Vector2(0, -76), new Vector2(90, 90));
                TextMeshProUGUI title = TextBox(card.transform, augment.Name, new Vector2(.5f, 1), new Vector2(0, -151), new Vector2(236, 65), 27);
                title.color = color;
                title.enableWordWrapping = true;
                TextMeshProUGUI desc = TextBox(card.transform, augment.Description, new Vector2(.5f, .5f), new Vector2(0, -66), new Vector2(224, 190), 22);
                desc.enableWordWrapping = true;
                desc.alignment = TextAlignmentOptions.Center;
                AddTooltip(card, new SlotView { Id = augment.Id, Name = augment.Name, Description = augment.Description });
            }
        }

        /// <summary>
        /// Draws one gear icon with frame and name. In secondary mode, used inside the main
        /// tooltip's recipe rows, hovering opens the small secondary panel instead of replacing the
        /// main tooltip.
        /// </summary>
        void GuideGearIcon(Transform parent, GearDef item, Vector2 anchor, Vector2 position, float size, bool secondary) {
            GameObject holder = Box(item.Name, parent, anchor, position, new Vector2(size, size), Color.black);
            Icon(holder.transform, GameDatabase.GearIcon(item.Id), new Vector2(.5f, .5f), new Vector2(0, 8), new Vector2(size - 25, size - 25));
            Icon(holder.transform, UiAssets.Get(UiAssets.EquipmentFrame(item.Radiant, item.Component)), new Vector2(.5f, .5f), new Vector2(0, 8), new Vector2(size - 18, size - 18));
            TextBox(holder.transform, item.Name, new Vector2(.5f, 0), new Vector2(0, 10), new Vector2(size - 2, 20), 12);
            // RecipeResultHover only shows or hides the secondary panel, so the main tooltip that
            // holds these rows stays open.
            if (secondary) {
                RecipeResultHover hover = holder.AddComponent<RecipeResultHover>();
                hover.Owner = this;
                hover.Details = item.Name + "\n" + item.Description;
                return;
            }
            AddTooltip(holder, new SlotView { Id = item.Id, GearDefId = item.Id, Name = item.Name, Description = item.Description, ItemCard = true, GearComponent = item.Component, Radiant = item.Radiant, Icon = GameDatabase.GearIcon(item.Id), RecipeA = GameDatabase.GearIcon(item.RecipeA), RecipeB = GameDatabase.GearIcon(item.RecipeB) });
        }

        /// <summary>
        /// For a base component, appends rows below the tooltip content, each showing the
        /// component, a partner, and the combined item. It then grows tooltipContentHeight and the
        /// body to fit.
        /// </summary>
        void BuildComponentRecipes(TooltipHover source) {
            GearDef component = GearCatalog.Find(source.GearId);
            // Only components get recipe rows; other gear and non-gear tooltips are left as they
            // are.
            if (component == null || !component.Component) return;
            float top = tooltipContentHeight;
            List<GearDef> recipes = GuideRecipes.ForComponent(GearCatalog.All, component.Id);
            tooltipMembers.SetActive(true);
            RectTransform rows = tooltipMembers.GetComponent<RectTransform>();
            rows.anchoredPosition = new Vector2(13, -top);
            // Rows are 78 units apart and start at the current content bottom.
            rows.sizeDelta = new Vector2(tooltipWidth - 26, recipes.Count * 78);
            for (int i = 0; i < recipes.Count; i++) {
                GearDef result = recipes[i];
                // The partner is whichever ingredient is not this component; a recipe that uses
                // the component twice gives the component again.
                string partner = result.RecipeA == component.Id ? result.RecipeB : result.RecipeA;
                float y = -39 - i * 78;
                GuideGearIcon(rows, component, new Vector2(0, 1), new Vector2(30, y), 60, true);
                TextBox(rows, "+", new Vector2(0, 1), new Vector2(74, y), new Vector2(20, 32), 20);
                GuideGearIcon(rows, GearCatalog.Find(partner), new Vector2(0, 1), new Vector2(119, y), 60, true);
                TextBox(rows, "=", new Vector2(0, 1), new Vector2(163, y), new Vector2(20, 32), 20);
                GuideGearIcon(rows, result, new Vector2(0, 1), new Vector2(226, y), 74, true);
            }
            // 78 units per row plus 8 of padding are added, and PositionTooltip then sizes and
            // scrolls using the new height.
            tooltipContentHeight += recipes.Count * 78 + 8;
            tooltipBody.sizeDelta = new Vector2(tooltipWidth, tooltipContentHeight);
        }

        /// <summary>
        /// Shows a small text panel beside the pointer for a recipe icon. It is created the first
        /// time, then cleared and resized on every hover.
        /// </summary>
        void ShowSecondary(string details, Vector2 pointer) {
            if (secondaryTooltip == null) secondaryTooltip = Box("Recipe result description", canvasRect, new Vector2(.5f, .5f), Vector2.zero, new Vector2(320, 160), ink);
            Clear(secondaryTooltip.transform);
            TextMeshProUGUI text = Label(secondaryTooltip.transform, details, 18, TextAlignmentOptions.TopLeft);
            text.enableWordWrapping = true;
            text.margin = new Vector4(10, 10, 10, 10);
            float width = Mathf.Min(320, canvasRect.rect.width - 16);
            // The height fits the wrapped text plus 24 units, capped at the canvas height minus
            // 16.
            float height = Mathf.Min(canvasRect.rect.height - 16, text.GetPreferredValues(UiText.Text(details), width - 20, float.PositiveInfinity).y + 24);
            RectTransform rect = secondaryTooltip.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(width, height);
            Vector2 local; RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, pointer, null, out local);
            Rect area = canvasRect.rect;
            // Placed 16 units right of and below the pointer, kept 8 units inside the canvas.
            rect.anchoredPosition = new Vector2(Mathf.Clamp(local.x + width / 2 + 16, area.xMin + width / 2 + 8, area.xMax - width / 2 - 8), Mathf.Clamp(local.y - height / 2 - 16, area.yMin + height / 2 + 8, area.yMax - height / 2 - 8));
            // The panel takes no raycasts, so it cannot trigger a pointer exit on the icon it
            // describes.
            secondaryTooltip.GetComponent<Image>().raycastTarget = false;
            secondaryTooltip.SetActive(true);
            secondaryTooltip.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Mesh effect for unit card artwork. It rebuilds the image as a 3x3 grid at fixed
        /// fractions of the rect, maps UVs from the four corners and tints from the quality colour
        /// toward white left to right, or with prismatic colours. A footer flag darkens-to-lightens
        /// the middle of the bottom band.
        /// </summary>
        public class UnitFrameGradient : BaseMeshEffect {
            public Color Quality = Color.white;
            public bool Prismatic, Footer;
            public override void ModifyMesh(VertexHelper mesh) {
                if (!IsActive() || mesh.currentVertCount == 0) return;
                // At least six stream vertices (one quad as two triangles) are needed; anything
                // less is left unchanged.
                List<UIVertex> source = new List<UIVertex>(); mesh.GetUIVertexStream(source); if (source.Count < 6) return;
                // All four corners start as the first vertex, so a quadrant with no vertex falls
                // back to it.
                Rect r = ((RectTransform)transform).rect; UIVertex lowerLeft = source[0], upperLeft = source[0], upperRight = source[0], lowerRight = source[0];
                // Each vertex is sorted into a quadrant by comparing it with the rect centre.
                // These four then act as corners for the UV interpolation below.
                foreach (UIVertex v in source) { if (v.position.x <= r.center.x) { if (v.position.y <= r.center.y) lowerLeft = v; else upperLeft = v; } else if (v.position.y <= r.center.y) lowerRight = v; else upperRight = v; }
                // Columns split at 9.5% and 90.5% of the width and rows at 5.5% and 15.7% of the
                // height from the bottom, so row 1 is the band that holds the footer.
                float[] columns = { 0, .095f, .905f, 1 }, rows = { 0, .055f, .157f, 1 }; mesh.Clear();
                for (int row = 0; row < 3; row++) for (int column = 0; column < 3; column++) {
                    UIVertex[] quad = new UIVertex[4];
                    float[] xs = { columns[column], columns[column], columns[column + 1], columns[column + 1] }, ys = { rows[row], rows[row + 1], rows[row + 1], rows[row] };
                    // Each corner takes its UV by bilinear interpolation between the source
                    // corners. The non-prismatic tint runs from Quality at the left edge to
                    // Quality 35% toward white at the right. In the footer cell the colour runs
                    // from 62% toward black to 72% toward white across the cell.
                    for (int c = 0; c < 4; c++) { float x = xs[c], y = ys[c]; UIVertex v = lowerLeft; v.position = new Vector3(Mathf.Lerp(r.xMin, r.xMax, x), Mathf.Lerp(r.yMin, r.yMax, y), lowerLeft.position.z); v.uv0 = Vector4.Lerp(Vector4.Lerp(lowerLeft.uv0, lowerRight.uv0, x), Vector4.Lerp(upperLeft.uv0, upperRight.uv0, x), y); Color color = Prismatic ? Color.Lerp(Color.Lerp(UiPalette.PrismaticColor(.75f), UiPalette.PrismaticColor(.5f), x), Color.Lerp(UiPalette.PrismaticColor(0), UiPalette.PrismaticColor(.25f), x), y) : Color.Lerp(Quality, Color.Lerp(Quality, Color.white, .35f), x); if (Footer && row == 1 && column == 1) color = Color.Lerp(Color.Lerp(color, Color.black, .62f), Color.Lerp(color, Color.white, .72f), Mathf.InverseLerp(.095f, .905f, x)); v.color = color; quad[c] = v; }
                    mesh.AddUIVertexQuad(quad);
                }
            }
        }

        /// <summary>
        /// Marks an equipment card as a drop target; GearDrag compares its Token with the dragged
        /// one.
        /// </summary>
        public class GearTag : MonoBehaviour { public string Token; }

        /// <summary>
        /// Graphic that draws a filled circle and accepts raycasts only inside it.
        /// </summary>
        public class CircleGraphic : MaskableGraphic, ICanvasRaycastFilter {
            protected override void OnPopulateMesh(VertexHelper mesh) {
                mesh.Clear(); Rect r = rectTransform.rect; Vector2 c = r.center; float radius = Mathf.Min(r.width, r.height) / 2;
                mesh.AddVert(new Vector3(c.x, c.y), color, new Vector2(.5f,.5f));
                // A fan of 64 triangles around the centre vertex; the last triangle wraps back to
                // vertex 1 through the modulo.
                for (int i = 0; i < 64; i++) { float a = i * Mathf.PI * 2 / 64; Vector2 p = new Vector2(Mathf.Cos(a), Mathf.Sin(a)); mesh.AddVert(new Vector3(c.x + p.x * radius, c.y + p.y * radius), color, (p + Vector2.one)/2); }
                for (int i = 0; i < 64; i++) mesh.AddTriangle(0, i + 1, (i + 1) % 64 + 1);
            }
            /// <summary>
            /// A point hits only when its distance from the rect centre is within the inscribed
            /// radius, so the corners of the square do not react.
            /// </summary>
            public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) { Vector2 point; if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPoint, eventCamera, out point)) return false; Rect r = rectTransform.rect; float radius = Mathf.Min(r.width, r.height) / 2; return (point - r.center).sqrMagnitude <= radius * radius; }
        }

        /// <summary>
        /// Mesh effect that recolours vertices from Left to Right along x, or bottom to top when
        /// Vertical is set, by position within the mesh bounds.
        /// </summary>
        public class HorizontalGradient : BaseMeshEffect {
            public Color Left = Color.black, Right = Color.white; public bool Vertical;
            public override void ModifyMesh(VertexHelper mesh) {
                if (!IsActive() || mesh.currentVertCount == 0) return;
                float min = float.MaxValue, max = float.MinValue; UIVertex v = new UIVertex();
                for (int i = 0; i < mesh.currentVertCount; i++) { mesh.PopulateUIVertex(ref v, i); float position = Vertical ? v.position.y : v.position.x; min = Mathf.Min(min, position); max = Mathf.Max(max, position); }
                // The span is at least 0.001, so a zero-width mesh does not divide by zero.
                float span = Mathf.Max(.001f, max - min);
                for (int i = 0; i < mesh.currentVertCount; i++) { mesh.PopulateUIVertex(ref v, i); float position = Vertical ? v.position.y : v.position.x; v.color = Color.Lerp(Left, Right, (position - min) / span); mesh.SetUIVertex(v, i); }
            }
        }

        /// <summary>
        /// Mesh effect that replaces the mesh with a strip of five colour stops spread evenly from
        /// left to right edge, full height.
        /// </summary>
        public class PrismaticGradient : BaseMeshEffect {
            public override void ModifyMesh(VertexHelper mesh) {
                if (!IsActive() || mesh.currentVertCount == 0) return;
                Rect r = ((RectTransform)transform).rect; mesh.Clear();
                Color[] colors = { new Color(.17f,.36f,.4f), new Color(.32f,.23f,.46f), new Color(.46f,.25f,.38f), new Color(.41f,.36f,.19f), new Color(.19f,.38f,.34f) };
                // Each stop adds a bottom and a top vertex; from the second stop on, two triangles
                // join it to the previous pair.
                for (int i = 0; i < colors.Length; i++) { float x = (float)i / (colors.Length - 1); float p=Mathf.Lerp(r.xMin,r.xMax,x); mesh.AddVert(new Vector3(p,r.yMin),colors[i],new Vector2(x,0)); mesh.AddVert(new Vector3(p,r.yMax),colors[i],new Vector2(x,1)); if(i>0){int j=i*2;mesh.AddTriangle(j-2,j-1,j+1);mesh.AddTriangle(j-2,j+1,j);} }
            }
        }

        /// <summary>
        /// Shows a sale card's price box only while the pointer is over the card.
        /// </summary>
        public class SalePriceHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
            public GameObject Price;
            public void OnPointerEnter(PointerEventData e) { if (Price != null) Price.SetActive(true); }
            public void OnPointerExit(PointerEventData e) { if (Price != null) Price.SetActive(false); }
            /// <summary>
            /// Hiding on disable keeps the price from reappearing already shown when the card is
            /// shown again.
            /// </summary>
            void OnDisable() { if (Price != null) Price.SetActive(false); }
        }

        /// <summary>
        /// Hover component behind most tooltips. Pointer enter opens the owner's tooltip with these
        /// details, and pointer exit only arms a 0.25 s delayed hide that Update carries out.
        /// </summary>
        public class TooltipHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
            public TacticsHud Owner;
            public string Details;
            public List<TraitMemberView> Members;
            public bool Equipment;
            public string GearId;
            public Sprite RecipeA, RecipeB, ResultIcon;
            public void OnPointerEnter(PointerEventData e) { if (Owner != null) Owner.ShowTooltip(this, e.position); }
            /// <summary>
            /// Only the current owner's exit counts, so leaving an element whose tooltip was
            /// already replaced does nothing.
            /// </summary>
            public void OnPointerExit(PointerEventData e) { if (Owner != null && Owner.tooltipOwner == this) Owner.tooltipExitAt = Time.unscaledTime + .25f; }
            /// <summary>
            /// When the element is disabled or cleared away, its open tooltip closes with it.
            /// </summary>
            void OnDisable() { if (Owner != null && Owner.tooltipOwner == this) Owner.HideTooltip(); }
        }

        /// <summary>
        /// Sends a sale for Key on a right-click when Enabled is set.
        /// </summary>
        public class SellClick : MonoBehaviour, IPointerClickHandler {
            public TacticsHud Owner; public string Key; public bool Enabled;
            public void OnPointerClick(PointerEventData e) { if (Enabled && e.button == PointerEventData.InputButton.Right) Owner.actions.Sell(Key); }
        }

        /// <summary>
        /// Drag source on a bench gear card. It shows a floating copy of the icon under the
        /// pointer, and on release finds another gear card under the pointer and reports the drop
        /// through DropGear.
        /// </summary>
        public class GearDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler {
            public TacticsHud Owner; public string Token; public Sprite Icon;
            public bool CanDrag;
            GameObject phantom;
            public void OnBeginDrag(PointerEventData e) {
                // Only left-button drags of an allowed token start; otherwise no floating icon is
                // made, so OnDrag and OnEndDrag do nothing.
                if (!CanDrag || !Owner.DragAllowed(Token) || e.button != PointerEventData.InputButton.Left) return;
                Owner.dragging = true; Owner.HideTooltip(); Owner.activeDrag = this;
                phantom = Owner.Box("Dragged equipment", Owner.canvasRect, new Vector2(.5f,.5f), Vector2.zero, new Vector2(70,70), Owner.ink);
                phantom.GetComponent<Image>().raycastTarget = false;
                if (Icon != null) Owner.Icon(phantom.transform, Icon, new Vector2(.5f,.5f), Vector2.zero, new Vector2(66,66));
                OnDrag(e);
            }
            public void OnDrag(PointerEventData e) {
                if (phantom == null) return;
                Vector2 point;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(Owner.canvasRect, e.position, null, out point);
                phantom.GetComponent<RectTransform>().anchoredPosition = point;
            }
            public void OnEndDrag(PointerEventData e) {
                if (phantom == null) return;
                // The rule is checked again on release, because the model may have changed during
                // the drag.
                if (!Owner.DragAllowed(Token)) { CancelDrag(); return; }
                Destroy(phantom); phantom = null;
                string target = null;
                // Every raycast hit is searched for a GearTag in its parents other than the
                // dragged card's own; target stays null when the release is over anything else.
                if (EventSystem.current != null) { List<RaycastResult> results = new List<RaycastResult>(); EventSystem.current.RaycastAll(e, results); foreach (RaycastResult r in results) { GearTag tag = r.gameObject.GetComponentInParent<GearTag>(); if (tag != null && tag.Token != Token) { target = tag.Token; break; } } }
                Owner.dragging = false; Owner.activeDrag = null;
                // The screen position is passed along, so the receiver can resolve drops that land
                // outside the HUD.
                Owner.actions.DropGear(Token, target, e.position);
                Owner.signature = null;
            }
            /// <summary>
            /// Removes the floating icon, and resets the owner's drag state only if this is the
            /// active drag, forcing a rebuild.
            /// </summary>
            public void CancelDrag() {
                if (phantom != null) { Destroy(phantom); phantom = null; }
                if (Owner != null && Owner.activeDrag == this) { Owner.activeDrag = null; Owner.dragging = false; Owner.signature = null; }
            }
            /// <summary>
            /// If the card is disabled during a drag (for example while Clear removes the bench),
            /// the drag ends.
            /// </summary>
            void OnDisable() { CancelDrag(); }
        }

        /// <summary>
        /// Shows or hides the owner's secondary panel for a recipe icon inside the main tooltip.
        /// </summary>
        public class RecipeResultHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
            public TacticsHud Owner;
            public string Details;
            public void OnPointerEnter(PointerEventData e) { Owner.ShowSecondary(Details, e.position); }
            public void OnPointerExit(PointerEventData e) { if (Owner.secondaryTooltip != null) Owner.secondaryTooltip.SetActive(false); }
        }
    }
}
