/*
 * Static helpers that build the mod's phone widgets out of plain Unity UI objects: labels,
 * buttons, input fields, rows, grids, cards, badges and bars. They share a fixed palette, a cached
 * game font and a cached rounded sprite. Callers can set Tint before building a section to change
 * the cards created while it is set. Every input field built here is recorded so IsTyping can
 * report focus. Errors in click and edit handlers are caught and logged, so they do not propagate
 * into the UI event system.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks
{
    // Widgets for the phone app, tuned to read on a small phone screen.
    internal static class Ui
    {
        // Set while a section is built, to tint its cards.
        internal static Color? Tint;

        // Set while a field hands its edited text on.
        internal static bool CommittingField;

        /// <summary>
        /// Fixed palette. Bg, Bar, CardBg, Neutral, Danger and Info all score below TextOn's 0.6
        /// threshold, so text on them is white.
        /// </summary>
        internal static readonly Color Bg = new Color(0.105f, 0.110f, 0.125f, 1f);
        internal static readonly Color Bar = new Color(0.075f, 0.080f, 0.090f, 1f);
        internal static readonly Color CardBg = new Color(0.165f, 0.175f, 0.195f, 1f);
        internal static readonly Color Accent = new Color(0.31f, 0.69f, 0.36f, 1f);
        internal static readonly Color Neutral = new Color(0.27f, 0.29f, 0.32f, 1f);
        internal static readonly Color Danger = new Color(0.78f, 0.27f, 0.27f, 1f);
        internal static readonly Color Warn = new Color(0.93f, 0.66f, 0.2f, 1f);
        internal static readonly Color Info = new Color(0.27f, 0.50f, 0.82f, 1f);
        internal static readonly Color TextMain = new Color(0.95f, 0.95f, 0.95f, 1f);
        internal static readonly Color TextDim = new Color(0.65f, 0.67f, 0.70f, 1f);
        internal static readonly Color Purple = new Color(0.58f, 0.40f, 0.78f, 1f);
        internal static readonly Color Teal = new Color(0.18f, 0.62f, 0.64f, 1f);
        internal static readonly Color Orange = new Color(0.82f, 0.48f, 0.22f, 1f);
        internal static readonly Color Pink = new Color(0.80f, 0.36f, 0.58f, 1f);

        /// <summary>
        /// Color.Lerp clamps t to 0..1, so values outside that range return a or b.
        /// </summary>
        internal static Color Mix(Color a, Color b, float t) => Color.Lerp(a, b, t);

        // Black text on light fills, white on dark.
        internal static Color TextOn(Color fill) =>
            0.299f * fill.r + 0.587f * fill.g + 0.114f * fill.b > 0.6f ? new Color(0.10f, 0.10f, 0.12f, 1f) : Color.white;

        private static Font _font;
        /// <summary>
        /// Cached only once a font has been found. Before the home screen and its time text exist
        /// this returns null, and the next access tries again. Any exception in the lookup is
        /// swallowed.
        /// </summary>
        internal static Font GameFont
        {
            get
            {
                if (_font != null) return _font;
                try
                {
                    var home = PlayerSingleton<HomeScreen>.Instance;
                    if (home != null && home.timeText != null) _font = home.timeText.font; // the phone's own font
                }
                catch { }
                return _font;
            }
        }

        /// <summary>
        /// The default flexibleWidth of 1 lets a label take spare row space. minWidth is applied
        /// only when it is positive, so the default of -1 leaves the layout's own minimum.
        /// </summary>
        internal static Text Label(Transform parent, string text, int size = 18, Color? color = null,
            TextAnchor anchor = TextAnchor.MiddleLeft, bool bold = false, float flexibleWidth = 1f, float minWidth = -1f)
        {
            var txt = UIFactory.Text("Label", text, parent, size, anchor, bold ? FontStyle.Bold : FontStyle.Normal);
            txt.color = color ?? TextMain;
            // With no game font yet, the label keeps the font UIFactory gave it.
            if (GameFont != null) txt.font = GameFont;
            var le = txt.gameObject.AddComponent<LayoutElement>();
            le.flexibleWidth = flexibleWidth;
            if (minWidth > 0) le.minWidth = minWidth;
            return txt;
        }

        internal static Button Button(Transform parent, string label, Action onClick,
            float width = 120f, float height = 40f, Color? color = null, int fontSize = 16)
        {
            Color fill = color ?? Neutral;
            // Text colour comes from TextOn. Accent scores about 0.54, so its text is white. Warn
            // scores about 0.69, so its text is near-black.
            var (_, btn, txt) = UIFactory.RoundedButtonWithLabel("Btn", label, parent, fill, width, height, fontSize, TextOn(fill));
            if (GameFont != null) txt.font = GameFont;
            // The exception is logged with the button's label and not rethrown.
            ButtonUtils.AddListener(btn, () => { try { onClick(); } catch (Exception e) { Mod.Warn($"Button '{label}' failed: {e}"); } });
            return btn;
        }

        // Every field the mod built, so it can tell when the player is typing in one.
        private static readonly List<InputField> _fields = new List<InputField>();
        /// <summary>
        /// Returns true when any recorded field has focus.
        /// </summary>
        internal static bool IsTyping()
        {
            // Unity's == null is true for destroyed objects, so this drops fields whose objects
            // are gone before checking focus.
            _fields.RemoveAll(f => f == null);
            foreach (var f in _fields) if (f.isFocused) return true;
            return false;
        }

        /// <summary>
        /// Only positive values are shown. Zero and negatives start empty, so the "0" placeholder
        /// appears.
        /// </summary>
        internal static InputField NumberField(Transform parent, int value, Action<int> onChanged,
            float width = 70f, float height = 32f, int maxChars = 6)
            => Field(parent, value > 0 ? value.ToString() : "", "0", InputField.ContentType.IntegerNumber, maxChars,
                width, height, TextAnchor.MiddleCenter, s =>
                {
                    // Empty or unparsable text, such as a lone "-", counts as 0. The six-character
                    // limit keeps typed numbers within int range.
                    int v = int.TryParse(s, out int n) ? n : 0;
                    // The comparison is with the value the field was built with, not the last
                    // edit. A field built with 0 and then cleared never calls onChanged.
                    if (v != value) onChanged(v);
                });

        /// <summary>
        /// Null and empty are treated as equal, both for the starting value and the edited text.
        /// Edits are capped at 40 characters.
        /// </summary>
        internal static InputField TextField(Transform parent, string value, string placeholder, Action<string> onChanged,
            float width = 260f, float height = 34f)
            => Field(parent, value ?? "", placeholder, InputField.ContentType.Standard, 40, width, height,
                TextAnchor.MiddleLeft, s => { if ((s ?? "") != (value ?? "")) onChanged(s ?? ""); });

        /// <summary>
        /// Builds a rounded dark background, then text and placeholder children. It registers onEnd
        /// to run when editing ends, and records the field for IsTyping.
        /// </summary>
        private static InputField Field(Transform parent, string value, string placeholderText, InputField.ContentType type,
            int maxChars, float width, float height, TextAnchor align, Action<string> onEnd)
        {
            var go = new GameObject("Field");
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            var le = go.AddComponent<LayoutElement>();
            le.preferredWidth = width; le.minWidth = width; le.preferredHeight = height;
            var bg = go.AddComponent<Image>();
            bg.sprite = RoundedSprite(); bg.type = Image.Type.Sliced;
            bg.color = new Color(0.08f, 0.085f, 0.095f, 1f);
            // Both children stretch to fill the field, inset 8 px on each side and 2 px top and
            // bottom.
            Text Child(string name, Color color)
            {
                var t = new GameObject(name);
                t.transform.SetParent(go.transform, false);
                var r = t.AddComponent<RectTransform>();
                r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
                r.offsetMin = new Vector2(8f, 2f); r.offsetMax = new Vector2(-8f, -2f);
                var text = t.AddComponent<Text>();
                // Falls back to Unity's built-in Arial when the game font isn't available yet.
                text.font = GameFont ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
                text.fontSize = 16; text.alignment = align; text.color = color;
                // Rich text is off, so typed angle brackets show literally.
                text.supportRichText = false;
                return text;
            }
            var txt = Child("Text", TextMain);
            var ph = Child("Placeholder", TextDim); ph.text = placeholderText;
            var field = go.AddComponent<InputField>();
            field.textComponent = txt; field.placeholder = ph;
            field.targetGraphic = bg; field.contentType = type; field.characterLimit = maxChars;
            // The text is set after the text and placeholder components are assigned, so the
            // starting value is displayed in them.
            field.text = value;
            field.onEndEdit.AddListener((Action<string>)(s =>
            {
                // CommittingField stays true only while onEnd runs. The finally block clears it
                // even when onEnd throws.
                CommittingField = true;
                try { onEnd(s); }
                catch (Exception e) { Mod.Warn("Field failed: " + e); }
                finally { CommittingField = false; }
            }));
            // Fields are never removed here. IsTyping prunes them once they are destroyed.
            _fields.Add(field);
            return field;
        }

        // Row with children kept a fixed width each (no flexible push).
        internal static Transform Row(Transform parent, float spacing = 10f, int padding = 0)
        {
            var go = new GameObject("Row");
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = spacing; h.childAlignment = TextAnchor.MiddleLeft;
            h.childControlWidth = true; h.childControlHeight = true;
            // With force-expand off, each child keeps its preferred width. Only children with a
            // flexible width, such as a Spacer, take the leftover space.
            h.childForceExpandWidth = false; h.childForceExpandHeight = false;
            // Padding applies to the left and right only.
            h.padding = new RectOffset(padding, padding, 0, 0);
            return go.transform;
        }

        // Buttons of one size that wrap onto a new line when the row is full.
        internal static Transform AutoGrid(Transform parent, float cellWidth, float cellHeight = 40f)
        {
            var go = new GameObject("Grid");
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            var g = go.AddComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(cellWidth, cellHeight);
            g.spacing = new Vector2(8f, 8f);
            // The vertical fit grows the grid's height as cells wrap onto new lines, so a parent
            // layout gets the full height.
            go.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return go.transform;
        }

        // Card with its own vertical layout and padding.
        internal static Transform Card(Transform parent, Color? color = null)
        {
            // An explicit colour is used as given. Otherwise the card is CardBg moved 6% toward
            // Tint when Tint is set, or plain CardBg.
            var panel = UIFactory.Panel("Card", parent, color ?? (Tint.HasValue ? Color.Lerp(CardBg, Tint.Value, 0.06f) : CardBg), null, null, false);
            var img = panel.GetComponent<Image>();
            img.sprite = RoundedSprite();
            img.type = Image.Type.Sliced;
            // The stripe is added only for tinted cards without an explicit colour.
            if (color == null && Tint.HasValue)
            {
                // Thin stripe in the tint down the card's left edge.
                var stripe = new GameObject("Stripe");
                stripe.transform.SetParent(panel.transform, false);
                var r = stripe.AddComponent<RectTransform>();
                r.anchorMin = new Vector2(0f, 0f); r.anchorMax = new Vector2(0f, 1f);
                r.pivot = new Vector2(0f, 0.5f);
                // The stripe is 5 px wide at the left edge, inset 6 px top and bottom, inside the
                // card's 16 px left padding.
                r.offsetMin = new Vector2(0f, 6f); r.offsetMax = new Vector2(5f, -6f);
                var si = stripe.AddComponent<Image>();
                si.sprite = RoundedSprite(); si.type = Image.Type.Sliced;
                si.color = Tint.Value; si.raycastTarget = false;
                // ignoreLayout keeps the card's vertical layout group from placing the stripe as a
                // row. raycastTarget off lets clicks pass through it.
                stripe.AddComponent<LayoutElement>().ignoreLayout = true;
            }
            var v = panel.AddComponent<VerticalLayoutGroup>();
            v.spacing = 8f;
            v.padding = new RectOffset(16, 16, 12, 12);
            v.childControlWidth = true; v.childControlHeight = true;
            v.childForceExpandWidth = true; v.childForceExpandHeight = false;
            return panel.transform;
        }

        // Small coloured status tag.
        internal static Text Badge(Transform parent, string text, Color color, int size = 14)
        {
            var go = new GameObject("Badge");
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            var img = go.AddComponent<Image>();
            img.sprite = RoundedSprite(); img.type = Image.Type.Sliced; img.color = color;
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.padding = new RectOffset(10, 10, 4, 4);
            h.childControlWidth = true; h.childControlHeight = true;
            h.childForceExpandWidth = false; h.childForceExpandHeight = false;
            // Flexible width 0 keeps the badge at its text's size instead of stretching across the
            // row.
            go.AddComponent<LayoutElement>().flexibleWidth = 0f;
            // Returns the inner label, so callers can change the text later.
            return Label(go.transform, text, size, TextOn(color), TextAnchor.MiddleCenter, bold: true, flexibleWidth: 0f);
        }

        // Solid progress bar, fill anchored left.
        internal static void ProgressBar(Transform parent, float frac, Color color,
            float width = -1f, float height = 12f)
        {
            var go = new GameObject("Bar");
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            var le = go.AddComponent<LayoutElement>();
            le.preferredHeight = height; le.minHeight = height;
            // A positive width fixes the bar's size. Zero or less lets it stretch with the row.
            if (width > 0) { le.preferredWidth = width; le.minWidth = width; le.flexibleWidth = 0f; }
            else le.flexibleWidth = 1f;
            go.AddComponent<Image>().color = new Color(0.08f, 0.085f, 0.095f, 1f);
            var fillGo = new GameObject("Fill");
            fillGo.transform.SetParent(go.transform, false);
            var r = fillGo.AddComponent<RectTransform>();
            // The clamped fraction sets the fill's right edge. 0.25 fills the left quarter, 1.4
            // fills it all, and a negative value leaves it empty.
            r.anchorMin = Vector2.zero; r.anchorMax = new Vector2(Mathf.Clamp01(frac), 1f);
            r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
            fillGo.AddComponent<Image>().color = color;
        }

        /// <summary>
        /// A flexible empty element. In a Row it takes the leftover width, pushing the siblings
        /// after it to the right.
        /// </summary>
        internal static void Spacer(Transform parent, float flexibleWidth = 1f)
        {
            var go = new GameObject("Spacer");
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            go.AddComponent<LayoutElement>().flexibleWidth = flexibleWidth;
        }

        // The rounded sprite the UI factory puts on its buttons, taken from a
        // throwaway button and cached after the first call.
        private static Sprite _rounded;
        /// <summary>
        /// Returns the cached sprite after the first call.
        /// </summary>
        private static Sprite RoundedSprite()
        {
            if (_rounded != null) return _rounded;
            // The sprite only exists after a button has been built. Make one,
            // take its image, and destroy the rest.
            var holder = new GameObject("tmp");
            var (go, _, _) = UIFactory.RoundedButtonWithLabel("tmp", "", holder.transform,
                Color.white, 10f, 10f, 10, Color.white);
            _rounded = go.GetComponent<Image>().sprite;
            // Destroying the holder also removes the temporary button beneath it. Only the sprite
            // reference is kept.
            UnityEngine.Object.Destroy(holder);
            return _rounded;
        }

        internal static void Toast(string msg)
        {
            // The message is always logged, even when no notification can be shown.
            Mod.Log(msg);
            try
            {
                // With no notifications manager, nothing is shown. A failure while sending is
                // logged as a warning and not rethrown.
                var nm = Singleton<NotificationsManager>.Instance;
                if (nm != null) nm.SendNotification("Empire Control", msg, TweaksApp.Icon, 5f, true);
            }
            catch (Exception e) { Mod.Warn("Notification failed: " + e.Message); }
        }
    }
}
