// The start's pointer and keyboard verbs over the UI on screen (click, hover, type, scroll, slide, screen). A
// target is a path of object names ("StructureCard_0/EnableButton", matched at the end of the object's path),
// or a label that an object shows ("Enable", or "StructureCard_0/Enable" for one under that path), or
// "path:part" for a part of an object's text (the click lands on that part, e.g. "StructureCard_0/SpawnTag:3"). Canvases are searched topmost first. The mouse moves to the
// target and its button goes down for one frame, so code that polls the mouse sees it; the EventSystem then
// delivers the click to the target.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game
{
    public static class ScreenInput
    {
        /// <summary>Splits a line into words; double quotes keep spaces inside a word.</summary>
        public static List<string> Words(string line)
        {
            var words = new List<string>();
            foreach (Match m in Regex.Matches(line ?? "", "\"([^\"]*)\"|(\\S+)"))
                words.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            return words;
        }

        /// <summary>Runs one of the verbs; false when the line is not one of them.</summary>
        public static bool Execute(GameHost host, string line)
        {
            var words = Words(line);
            if (words.Count == 0) return false;
            string verb = words[0].ToLowerInvariant();
            if (verb == "screen")
            {
                Console.Write(PrintScreen());
                return true;
            }
            if (verb != "click" && verb != "hover" && verb != "type" && verb != "scroll" && verb != "slide") return false;
            if (words.Count < 2 || (verb != "click" && verb != "hover" && words.Count < 3))
            {
                Console.WriteLine("Usage: " + GameHost.Verbs.First(v => v.Verb.StartsWith(verb + " ", StringComparison.Ordinal)).Verb);
                return true;
            }
            var target = Find(words[1], out var point);
            if (target == null)
            {
                Console.WriteLine($"Nothing on the screen matches '{words[1]}'.");
                return true;
            }
            Input.StandInSetMousePosition(point);
            switch (verb)
            {
                case "click":
                    var button = words.Count > 2 && Enum.TryParse<PointerEventData.InputButton>(words[2], true, out var b) ? b : PointerEventData.InputButton.Left;
                    Input.StandInSetMouseButton((int)button, true);
                    host.Step();
                    EventSystem.StandInClick(target, button, point);
                    Input.StandInSetMouseButton((int)button, false);
                    break;
                case "hover":
                    if (!EventSystem.StandInHover(target)) EventSystem.StandInHover(null);
                    host.Step();
                    break;
                case "type":
                    Type(host, target, words[2]);
                    break;
                case "scroll":
                    if (!EventSystem.StandInScroll(target, ParseFloat(words[2]))) Console.WriteLine($"'{words[1]}' cannot be scrolled now.");
                    host.Step();
                    break;
                case "slide":
                    if (!EventSystem.StandInSlide(target, ParseFloat(words[2]))) Console.WriteLine($"'{words[1]}' cannot be slid now.");
                    host.Step();
                    break;
            }
            return true;
        }

        private static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Replaces the field's text as a player types it: cleared, then one character a frame.</summary>
        private static void Type(GameHost host, GameObject target, string text)
        {
            var tmp = target.GetComponentInParent<TMP_InputField>() ?? target.GetComponentInChildren<TMP_InputField>();
            var legacy = target.GetComponentInParent<InputField>() ?? target.GetComponentInChildren<InputField>();
            Selectable field = tmp != null ? tmp : legacy;
            if (field == null || !EventSystem.StandInCanReach(field.gameObject) || !field.IsInteractable())
            {
                Console.WriteLine($"'{target.name}' cannot be typed into now.");
                return;
            }
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == 0 && text.Length > 0 && (tmp != null ? tmp.text : legacy.text).Length == 0) continue;
                if (tmp != null) tmp.text = text.Substring(0, i);
                else legacy.text = text.Substring(0, i);
                host.Step();
            }
        }

        // ── Finding ─────────────────────────────────────────────────────────

        /// <summary>The active objects on screen-space canvases, topmost canvas first, each in hierarchy order.</summary>
        private static List<GameObject> OnScreen()
        {
            var list = new List<GameObject>();
            foreach (var canvas in Canvases()) Walk(canvas.transform, list);
            return list;
        }

        /// <summary>The active screen-space canvases, topmost first.</summary>
        private static IEnumerable<Canvas> Canvases() =>
            UnityEngine.StandIn.Engine.Roots()
                .Select(r => r.GetComponent<Canvas>()).Where(c => c != null && c.isActiveAndEnabled)
                .OrderByDescending(c => c.sortingOrder);

        private static void Walk(Transform t, List<GameObject> list)
        {
            if (!t.gameObject.activeInHierarchy) return;
            list.Add(t.gameObject);
            foreach (Transform child in t) Walk(child, list);
        }

        private static string PathOf(Transform t) => t.parent == null ? t.name.Trim() : PathOf(t.parent) + "/" + t.name.Trim();

        private static string Shown(GameObject go)
        {
            var tmp = go.GetComponent<TMP_Text>();
            if (tmp != null) return TMP_Text.StandInStripTags(tmp.text);
            var text = go.GetComponent<Text>();
            return text != null ? TMP_Text.StandInStripTags(text.text) : null;
        }

        /// <summary>Finds the target and the screen point to act on.</summary>
        public static GameObject Find(string target, out Vector2 point)
        {
            point = Vector2.zero;
            var all = OnScreen();
            string wanted = "/" + target.Trim('/');
            var found = all.FirstOrDefault(g => ("/" + PathOf(g.transform)).EndsWith(wanted, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(g => string.Equals(Shown(g)?.Trim(), target.Trim(), StringComparison.OrdinalIgnoreCase));
            // A label shown under the object at the path before the last '/'.
            int slash = target.LastIndexOf('/');
            if (found == null && slash > 0 && Find(target.Substring(0, slash), out _) is GameObject scope)
            {
                string label = target.Substring(slash + 1).Trim();
                found = all.FirstOrDefault(g => g.transform.IsChildOf(scope.transform) && string.Equals(Shown(g)?.Trim(), label, StringComparison.OrdinalIgnoreCase));
            }
            if (found != null)
            {
                point = EventSystem.StandInScreenPoint(found);
                return found;
            }

            // A part of a text: of the object at the path before ':', or of any text.
            int colon = target.LastIndexOf(':');
            var within = colon > 0 ? Find(target.Substring(0, colon), out _) : null;
            string part = colon > 0 && within != null ? target.Substring(colon + 1) : target;
            var texts = within != null ? within.GetComponentsInChildren<TMP_Text>().Select(t => t.gameObject).ToList() : all;
            foreach (var go in texts)
            {
                var text = go.GetComponent<TMP_Text>();
                int at = text != null ? TMP_Text.StandInStripTags(text.text).IndexOf(part, StringComparison.OrdinalIgnoreCase) : -1;
                if (at < 0 || part.Length == 0) continue;
                var info = text.textInfo;
                var first = info.characterInfo[at];
                var last = info.characterInfo[at + part.Length - 1];
                Canvas.StandInPlaceOnScreen(text.transform);
                point = text.transform.TransformPoint((first.bottomLeft + last.topRight) * 0.5f);
                return go;
            }
            return null;
        }

        // ── Printing ────────────────────────────────────────────────────────

        /// <summary>
        /// Each screen-space canvas, topmost first, with its active objects that show something: a text, an
        /// image's picture or texture, or a control with its value; indented by depth.
        /// </summary>
        public static string PrintScreen()
        {
            var sb = new StringBuilder();
            foreach (var canvas in Canvases()) Print(canvas.transform, 0, sb);
            return sb.ToString();
        }

        private static bool Print(Transform t, int depth, StringBuilder sb)
        {
            if (!t.gameObject.activeInHierarchy) return false;
            string line = Describe(t.gameObject);
            var children = new StringBuilder();
            foreach (Transform child in t) Print(child, depth + 1, children);
            if (line == null && children.Length == 0 && depth > 0) return false;
            sb.Append(new string(' ', depth * 2)).Append(t.name).Append(line).AppendLine();
            sb.Append(children);
            return true;
        }

        private static string Describe(GameObject go)
        {
            var parts = new List<string>();
            string shown = Shown(go);
            var graphic = go.GetComponent<Graphic>();
            if (shown != null) parts.Add("\"" + shown.Replace("\n", " / ") + "\"");
            if (go.GetComponent<Image>() is Image image && image.enabled && image.sprite != null) parts.Add("[picture " + image.sprite.name + "]");
            if (go.GetComponent<RawImage>() is RawImage raw && raw.texture != null) parts.Add($"[texture {raw.texture.width}x{raw.texture.height}]");
            if (go.GetComponent<Slider>() is Slider slider) parts.Add("[slider " + slider.value.ToString("0.##", CultureInfo.InvariantCulture) + "]");
            if (go.GetComponent<TMP_InputField>() is TMP_InputField field) parts.Add("[input \"" + field.text + "\"]");
            if (go.GetComponent<InputField>() is InputField legacy) parts.Add("[input \"" + legacy.text + "\"]");
            if (go.GetComponent<Button>() != null) parts.Add("[button]");
            if (go.GetComponent<ScrollRect>() is ScrollRect scroll) parts.Add("[scroll " + scroll.verticalNormalizedPosition.ToString("0.##", CultureInfo.InvariantCulture) + "]");
            if (parts.Count == 0) return null;
            if (go.GetComponent<Selectable>() is Selectable s && !s.IsInteractable()) parts.Add("(off)");
            if (shown != null && graphic != null && graphic.color.a < 0.01f) parts.Add("(transparent)");
            return " " + string.Join(" ", parts);
        }
    }
}
