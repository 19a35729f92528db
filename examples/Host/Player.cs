/*
 * Drives the game from text commands the way a player would. Start resets and boots the engine,
 * attaches MainPlugin to a persistent loader object, loads MainMenu and runs 30 frames. Do then
 * turns one line into a click, drag, placement, frame run or screen dump. Clicks and drags choose
 * their target by matching visible TMP text, preferring the topmost root canvas. They send pointer
 * events straight to that object through ExecuteEvents instead of going through a raycast. Screen
 * reads the overlay canvases and the units back as plain text, so a caller can tell what each
 * command changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using TabsTeamfightTactics;
using TabsTeamfightTactics.Next;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// The host's part: boots the stand-in game, adds the plug-in as the loader does, and plays
    /// frames. A player's hand on the screen: it finds what is shown by its text, clicks, drags and
    /// places as a player would, and reads the screen back.
    /// </summary>
    public sealed class Player
    {
        /// <summary>
        /// Only Start assigns this. A Player made with new Player() keeps it null.
        /// </summary>
        public MainPlugin Plugin { get; private set; }

        public static Player Start()
        {
            Engine.Reset();
            GameHost.Boot();
            var loader = new GameObject("BepInEx_Manager");
            // The object is kept across scene loads, so the plug-in survives the MainMenu load
            // below and any later scene change.
            Object.DontDestroyOnLoad(loader);
            var player = new Player { Plugin = loader.AddComponent<MainPlugin>() };
            SceneManager.LoadScene("MainMenu");
            // Unity finishes LoadScene on the next frame, so these thirty frames let the menu and
            // the plug-in's first updates run before the caller sends a command.
            player.Frames(30);
            return player;
        }

        public void Frames(int count) { Engine.Frames(count); }

        /// <summary>
        /// One line of input; returns what the player sees as a result.
        /// </summary>
        public string Do(string line)
        {
            var words = Words(line);
            // An empty or all-space line runs no frames and returns an empty string.
            if (words.Count == 0) return "";
            var rest = words.Skip(1).ToList();
            string result;
            switch (words[0])
            {
                // The rest of the words are joined back together, so both click New game and click
                // "New game" look for the text New game.
                case "click": result = Click(string.Join(" ", rest)) ? "clicked" : "nothing to click: " + string.Join(" ", rest); break;
                case "rclick": result = Click(string.Join(" ", rest), true) ? "right-clicked" : "nothing to click: " + string.Join(" ", rest); break;
                case "drag": result = DragCommand(rest); break;
                // This needs exactly two numbers: place 3 -2 places at world (3, 0, -2). With any
                // other count, the && skips parsing and gives "nothing placed". Text that is not a
                // number makes float.Parse throw.
                case "place": result = rest.Count == 2 && Place(Number(rest[0]), Number(rest[1])) ? "placed" : "nothing placed"; break;
                // Without a number this runs 60 frames. The cast truncates, so frames 2.9 runs 2.
                // It returns at once, skipping the settling frames below.
                case "frames": Frames(rest.Count > 0 ? (int)Number(rest[0]) : 60); return "";
                case "screen": return Screen();
                default: return "commands: click <text>, rclick <text>, drag <text> <text | x z>, place <x> <z>, frames <n>, screen, quit";
            }
            // The result is fixed before these 30 frames run. It therefore says whether a target
            // was found, not what the game did afterwards.
            Frames(30);
            return result;
        }

        /// <summary>
        /// The invariant culture makes the dot the decimal mark whatever the machine's locale.
        /// </summary>
        static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Words split on spaces; a quoted part is one word.
        /// </summary>
        static List<string> Words(string line)
        {
            // A quoted run becomes one word without its quotes and may be empty. For example, drag
            // "Sell units" 2 3 gives Sell units, 2 and 3. An unclosed quote is not special: "abc
            // stays one word with its quote. A null line gives no words.
            return Regex.Matches(line ?? "", "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
        }

        /// <summary>
        /// Removes anything between angle brackets, turns newlines into spaces and trims the ends:
        /// "&lt;b&gt;Gold&lt;/b&gt;\n5" becomes "Gold 5".
        /// </summary>
        static string Plain(string text) { return Regex.Replace(text ?? "", "<[^>]*>", "").Replace("\n", " ").Trim(); }

        static string Label(GameObject element)
        {
            // Joins the texts of the active, enabled TMP_Text components in the element and below
            // it, in hierarchy order, leaving out empty ones. Find compares against this string.
            return string.Join(" ", element.GetComponentsInChildren<TMP_Text>(false).Where(t => t.enabled)
                .Select(t => Plain(t.text)).Where(t => t.Length > 0));
        }

        static int Order(GameObject element)
        {
            // Elements outside any canvas sort last. A nested canvas counts with its root's
            // sortingOrder, so everything on one root canvas ties and keeps the FindObjectsOfType
            // order, because OrderByDescending is stable.
            var canvas = element.GetComponentInParent<Canvas>();
            return canvas == null ? int.MinValue : canvas.rootCanvas.sortingOrder;
        }

        /// <summary>
        /// Everything a player can click now: shown, and interactable when it is a button. The
        /// topmost canvas comes first.
        /// </summary>
        static List<GameObject> Clickables()
        {
            // Any enabled click handler counts, but a Selectable must also be interactable.
            // Distinct merges several handlers on the same object into one entry.
            return Object.FindObjectsOfType<MonoBehaviour>()
                .Where(b => b is IPointerClickHandler && b.isActiveAndEnabled && (!(b is Selectable s) || s.IsInteractable()))
                .Select(b => b.gameObject).Distinct().OrderByDescending(Order).ToList();
        }

        static GameObject Find(IEnumerable<GameObject> elements, string text)
        {
            var list = elements.ToList();
            // An exact label match anywhere in the list beats a partial one. With labels "Sell
            // units" then "Sell", the text Sell picks the second. Only when nothing matches
            // exactly does the first label containing the text win.
            return list.FirstOrDefault(e => Label(e) == text) ?? list.FirstOrDefault(e => Label(e).Contains(text));
        }

        static Vector2 Center(GameObject element)
        {
            // An object without a RectTransform gives (0, 0).
            var rect = element.transform as RectTransform;
            if (rect == null) return Vector2.zero;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // This is the midpoint of the bottom-left and top-right world corners. Passing no
            // camera is correct for overlay canvases, where world and screen coordinates are the
            // same.
            return RectTransformUtility.WorldToScreenPoint(null, (corners[0] + corners[2]) * .5f);
        }

        public bool Click(string text, bool right = false)
        {
            var target = Find(Clickables(), text);
            if (target == null) return false;
            // Enter, click and exit go straight to the found object, so an element drawn over it
            // cannot intercept them. No press or release events are sent.
            var data = new PointerEventData(EventSystem.current) { position = Center(target), button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left };
            Input.SetMousePosition(data.position);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerEnterHandler);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerClickHandler);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerExitHandler);
            return true;
        }

        string DragCommand(List<string> words)
        {
            // Three words mean a board point: drag Knight 2 -3 drops at the screen position of
            // world (2, 0, -3).
            if (words.Count == 3) return Drag(words[0], Board(Number(words[1]), Number(words[2]))) ? "dragged" : "nothing to drag: " + words[0];
            if (words.Count != 2) return "drag <text> <text> or drag <text> <x> <z>";
            // The drop target can be any active Graphic, not only something clickable, chosen from
            // the topmost root canvas first.
            var target = Find(Object.FindObjectsOfType<Graphic>().Where(g => g.isActiveAndEnabled).Select(g => g.gameObject).OrderByDescending(Order), words[1]);
            if (target == null) return "nothing to drop on: " + words[1];
            return Drag(words[0], Center(target)) ? "dragged" : "nothing to drag: " + words[0];
        }

        static Vector2 Board(float x, float z)
        {
            var camera = Camera.main;
            // Without a main camera the point is (0, 0). The cast drops the depth that
            // WorldToScreenPoint returns in z.
            return camera == null ? Vector2.zero : (Vector2)camera.WorldToScreenPoint(new Vector3(x, 0, z));
        }

        /// <summary>
        /// Presses on the element, moves the pointer to the screen point in a few steps and lets go.
        /// </summary>
        public bool Drag(string text, Vector2 to)
        {
            // Only objects with a begin-drag handler can be picked up.
            var source = Find(Object.FindObjectsOfType<MonoBehaviour>().Where(b => b is IBeginDragHandler && b.isActiveAndEnabled).Select(b => b.gameObject).Distinct().OrderByDescending(Order), text);
            if (source == null) return false;
            var from = Center(source);
            var data = new PointerEventData(EventSystem.current) { position = from, button = PointerEventData.InputButton.Left };
            ExecuteEvents.Execute(source, data, ExecuteEvents.beginDragHandler);
            for (var step = 1; step <= 5; step++)
            {
                // The pointer moves in five equal steps, e.g. from (100, 100) to (200, 300)
                // through (120, 140), (140, 180) and on to (200, 300). The frame after each step
                // lets the game see the movement.
                data.position = from + (to - from) * (step / 5f);
                Input.SetMousePosition(data.position);
                ExecuteEvents.Execute(source, data, ExecuteEvents.dragHandler);
                Frames(1);
            }
            // End drag fires at the final point. No drop event is sent to whatever lies there.
            ExecuteEvents.Execute(source, data, ExecuteEvents.endDragHandler);
            return true;
        }

        public bool Place(float x, float z)
        {
            var brush = Object.FindObjectOfType<UnitPlacementBrush>();
            // This is false when no UnitPlacementBrush exists; otherwise it is whatever the
            // brush's Place returns. The height is always 0.
            return brush != null && brush.Place(new Vector3(x, 0, z));
        }

        /// <summary>
        /// Every shown canvas, top first, one line per panel: buttons in brackets (in round brackets
        /// when they cannot be pressed), other texts as they stand; then the units on the board.
        /// </summary>
        public string Screen()
        {
            var text = new StringBuilder();
            // Only root overlay canvases are listed, highest sortingOrder first. Nested canvases
            // appear through their root's children.
            foreach (var canvas in Object.FindObjectsOfType<Canvas>().Where(c => c.isActiveAndEnabled && c.transform.parent == null && c.renderMode == RenderMode.ScreenSpaceOverlay).OrderByDescending(c => c.sortingOrder))
            {
                text.AppendLine("== " + canvas.name);
                var buttons = new List<string>();
                // The canvas's direct buttons and texts, not walked deeper.
                Items(canvas.transform, buttons, false);
                if (buttons.Count > 0) text.AppendLine("  " + string.Join(" | ", buttons));
                foreach (Transform panel in canvas.transform)
                {
                    // A child that is itself a button or a text was already listed at canvas
                    // level, so it does not also get a panel line.
                    if (!panel.gameObject.activeInHierarchy || panel.GetComponent<IPointerClickHandler>() != null || panel.GetComponent<TMP_Text>() != null) continue;
                    var own = new List<string>();
                    Items(panel, own, false);
                    if (own.Count > 0) text.AppendLine("  " + panel.name + ": " + string.Join(" | ", own));
                    foreach (Transform part in panel)
                    {
                        if (!part.gameObject.activeInHierarchy || part.GetComponent<IPointerClickHandler>() != null || part.GetComponent<TMP_Text>() != null) continue;
                        var items = new List<string>();
                        // Parts are walked deep, so every text nested inside a part goes on that
                        // part's single line.
                        Items(part, items, true);
                        if (items.Count > 0) text.AppendLine("  " + panel.name + "/" + part.name + ": " + string.Join(" | ", items));
                    }
                }
            }
            // Only units with data are listed, sorted by team and then left to right.
            var units = Object.FindObjectsOfType<Unit>().Where(u => u.data != null).OrderBy(u => u.Team).ThenBy(u => u.transform.position.x).ToList();
            if (units.Count > 0)
            {
                text.AppendLine("== Board");
                foreach (var unit in units)
                {
                    var state = unit.GetComponent<UnitState>();
                    // The name comes from the UnitState definition if there is one. Otherwise it
                    // is the localized blueprint name, or the object's name when there is no
                    // blueprint.
                    var name = state != null && state.Definition != null ? state.Definition.Name : unit.unitBlueprint == null ? unit.name : Localizer.GetSinglePhrase(unit.unitBlueprint.Entity.Name);
                    var stars = state == null ? "" : " " + new string('★', state.Stars);
                    // A DefId that GearCatalog cannot find gives null, which string.Join writes as
                    // empty, e.g. [Sword, ].
                    var gear = state == null || state.Equipped.Count == 0 ? "" : " [" + string.Join(", ", state.Equipped.Select(g => GearCatalog.Find(g.DefId)?.Name)) + "]";
                    // The position keeps at most one decimal (2.46 shows as 2.5, -3.0 as -3), and
                    // health is rounded to whole numbers (79.6 shows as 80).
                    text.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0} {1}{2} at ({3:0.#}, {4:0.#}) health {5:0}/{6:0}{7}{8}", unit.Team, name, stars,
                        unit.transform.position.x, unit.transform.position.z, unit.data.health, unit.data.maxHealth, unit.data.Dead ? " dead" : "", gear));
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Texts under an element in drawing order. Inside a part, a clickable element is one item;
        /// at panel level its own parts are listed separately.
        /// </summary>
        static void Items(Transform node, List<string> items, bool deep)
        {
            foreach (Transform child in node)
            {
                if (!child.gameObject.activeInHierarchy) continue;
                var click = child.GetComponent<IPointerClickHandler>();
                // A clickable child becomes one item made from its whole label, and its subtree is
                // not walked. Square brackets mean it is usable; round brackets mean a Selectable
                // that is not interactable.
                if (click != null)
                {
                    var label = Label(child.gameObject);
                    var usable = !(click is Selectable s) || s.IsInteractable();
                    items.Add(usable ? "[" + label + "]" : "(" + label + ")");
                    continue;
                }
                var tmp = child.GetComponent<TMP_Text>();
                if (tmp != null && tmp.enabled && Plain(tmp.text).Length > 0) items.Add(Plain(tmp.text));
                // Only deep listing goes below this level. A text child's own children are walked
                // too.
                if (deep) Items(child, items, true);
            }
        }
    }
}
