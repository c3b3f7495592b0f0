using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JJKCards.Patches
{
    /// <summary>Shrinks each stat row's two strings into its own box: the label
    /// (e.g. "Ammo Regen") can be far longer than the value ("+0.05 / sec") beside it.
    /// Every group of stat-row texts sizes and formats itself from its own measure.</summary>
    [HarmonyPatch(typeof(CardInfoDisplayer), "DrawCard")]
    internal static class CardTextFitPatch
    {
        /// <summary>
        /// No size is ever set below 55% of its base.
        /// </summary>
        private const float MinScale = 0.55f;

        // Reference lengths, in characters, used when a box cannot be measured.
        private const int TitleChars = 14;
        private const int LabelChars = 14;
        private const int AmountChars = 6;
        private const int DescriptionChars = 70;

        /// <summary>
        /// Sizes are recorded the first time each text is seen, keyed by instance id, so a card
        /// drawn again is fitted from its original size rather than shrinking further each time.
        /// </summary>
        private static readonly Dictionary<int, float> BaseSizes = new Dictionary<int, float>();
        private static bool warned;
        private static bool logged;

        private static void Postfix(CardInfoDisplayer __instance, CardInfoStat[] stats)
        {
            try
            {
                if (__instance == null || !IsOwnCard(__instance.transform)) return;
                FitCard(__instance, stats == null ? 0 : stats.Length);
            }
            catch (Exception e) { Warn(e); }
        }

        private static void Warn(Exception e)
        {
            if (warned) return;
            warned = true;
            Plugin.Log?.LogWarning("Card text fit skipped: " + e);
        }

        /// <summary>DrawCard fires for every card the displayer draws. Only touch displayers
        /// that hold one of our cards.</summary>
        private static bool IsOwnCard(Transform t)
        {
            Assembly own = typeof(CardTextFitPatch).Assembly;
            // The walk checks the displayer's own object and at most seven ancestors.
            for (int i = 0; t != null && i < 8; i++, t = t.parent)
            {
                var cc = t.GetComponent<UnboundLib.Cards.CustomCard>();
                // The first custom card found decides, so a card from another assembly stops the
                // search.
                if (cc != null) return cc.GetType().Assembly == own;
                var ci = t.GetComponent<CardInfo>();
                if (ci != null && ci.sourceCard != null)
                {
                    var src = ci.sourceCard.GetComponent<UnboundLib.Cards.CustomCard>();
                    if (src != null) return src.GetType().Assembly == own;
                }
            }
            return false;
        }

        private static void FitCard(CardInfoDisplayer d, int statCount)
        {
            // Only the first fitted card builds a log, which keeps later draws from allocating
            // one.
            var log = logged ? null : new StringBuilder();
            try
            {
                if (d.nameText != null && !string.IsNullOrEmpty(d.nameText.text))
                {
                    float w = MeasureLine(d.nameText, TitleChars, -1f, log, "title");
                    ApplyLine(d.nameText, w, true);
                }
            }
            catch (Exception e) { Warn(e); }
            // Each part has its own try, so a failure in one still lets the others run.
            try
            {
                TextMeshProUGUI desc = d.effectText;
                if (desc != null && desc.gameObject.activeSelf && !string.IsNullOrEmpty(desc.text))
                    FitDescription(desc, statCount >= 4 ? 2 : 3, log);
            }
            catch (Exception e) { Warn(e); }
            try
            {
                if (d.grid != null) FitStats(d, log);
            }
            catch (Exception e) { Warn(e); }
            if (log != null)
            {
                logged = true;
                string layout = "none";
                try
                {
                    if (d.grid != null)
                    {
                        LayoutGroup lg = d.grid.GetComponent<LayoutGroup>();
                        if (lg != null) layout = lg.GetType().Name;
                    }
                }
                catch { }
                Plugin.Log?.LogInfo("Card text fit active (DrawCard postfix). First card: grid layout " + layout + "; " + log);
            }
        }

        /// <summary>Each stat row puts its label and its value side by side, so the size comes
        /// from the widest text of each kind across the whole card: every label shares one
        /// size and every value another, and rows of different wording line up.</summary>
        private static void FitStats(CardInfoDisplayer d, StringBuilder log)
        {
            var labels = new List<TMP_Text>();
            var amounts = new List<TMP_Text>();
            Transform grid = d.grid.transform;
            for (int i = 0; i < grid.childCount; i++)
            {
                Transform child = grid.GetChild(i);
                if (child == null || !child.gameObject.activeSelf || child.childCount < 2) continue;
                // The displayer's own objects in the grid are not stat rows.
                if (d.statObject != null && child.gameObject == d.statObject) continue;
                if (d.chargeObj != null && child.gameObject == d.chargeObj) continue;
                if (d.effectText != null && child == d.effectText.transform) continue;
                TMP_Text l = child.GetChild(0).GetComponent<TMP_Text>();
                TMP_Text a = child.GetChild(1).GetComponent<TMP_Text>();
                if (l == null || a == null) continue;
                labels.Add(l);
                amounts.Add(a);
            }
            if (labels.Count == 0) return;

            // Labels take 60% of a content-driven row and amounts take 40%.
            FitUniform(labels, LabelChars, 0.60f, log, "stat label");
            FitUniform(amounts, AmountChars, 0.40f, log, "stat amount");
        }

        /// <summary>One size for the whole column, set by its most squeezed text. Rows whose
        /// width follows their content take the given share of the parent's width.</summary>
        private static void FitUniform(List<TMP_Text> texts, int refChars, float rowShare,
                                       StringBuilder log, string what)
        {
            float scale = 1f;
            var kept = new List<KeyValuePair<TMP_Text, float>>();
            for (int i = 0; i < texts.Count; i++)
            {
                TMP_Text t = texts[i];
                if (t == null || string.IsNullOrEmpty(t.text)) continue;
                float baseSize = BaseSize(t);
                if (baseSize <= 0f) continue;
                float w = -1f;
                if (WidthIsContentDriven(t.rectTransform))
                {
                    var parent = t.rectTransform.parent as RectTransform;
                    if (parent != null)
                    {
                        HorizontalOrVerticalLayoutGroup h = parent.GetComponent<HorizontalOrVerticalLayoutGroup>();
                        // The row's share of the parent's inner width. For example, a width of 200
                        // with padding 10 and spacing 10 gives (200 − 20) × 0.6 = 108 for labels.
                        w = (parent.rect.width - (h != null ? h.padding.horizontal + h.spacing : 0f)) * rowShare;
                    }
                }
                // Only the first text of a column is logged.
                float size = MeasureLine(t, refChars, w, i == 0 ? log : null, what);
                // The column takes its smallest ratio: if the base is 20 and one label needs 15,
                // the scale is 0.75 and every label gets 15.
                scale = Mathf.Min(scale, size / baseSize);
                kept.Add(new KeyValuePair<TMP_Text, float>(t, baseSize));
            }
            // Applied only after every text is measured, so each one gets the same final scale.
            foreach (var kv in kept) ApplyLine(kv.Key, kv.Value * scale, false);
        }

        /// <summary>The size one single-line text needs to fit its width, clamped to
        /// [MinScale, 1] of the base size. Falls back to the text's length when the
        /// width is too small to measure against.</summary>
        private static float MeasureLine(TMP_Text t, int refChars, float widthOverride,
                                         StringBuilder log, string what)
        {
            float baseSize = BaseSize(t);
            string text = t.text;
            float width = widthOverride > 0f ? widthOverride : UsableWidth(t.rectTransform, t);

            float size;
            bool measured = false;
            t.enableAutoSizing = false;
            t.fontSize = baseSize;
            // A box narrower than 1.5 base sizes is treated as unmeasured, and the size falls back
            // to text length.
            if (width > baseSize * 1.5f)
            {
                // Preview at the base size.
                float preferred = t.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x;
                if (preferred > 0.01f)
                {
                    // The 0.97 keeps a 3% margin. For example, a width of 100, a preferred width
                    // of 150 and a base of 20 give 20 × 0.647 ≈ 12.9.
                    size = baseSize * Mathf.Clamp(width * 0.97f / preferred, MinScale, 1f);
                    measured = true;
                    // Up to six further 5% steps while the preview is still too wide, never going
                    // below MinScale.
                    for (int i = 0; i < 6 && size > baseSize * MinScale + 0.01f; i++)
                    {
                        t.fontSize = size;
                        if (t.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x <= width) break;
                        size = Mathf.Max(baseSize * MinScale, size * 0.95f);
                    }
                }
                else size = baseSize * HeuristicScale(text, refChars);
            }
            else size = baseSize * HeuristicScale(text, refChars);
            // The base size is restored because this only measures; ApplyLine sets the final size.
            t.fontSize = baseSize;
            log?.Append($" {what} '{Trim(text)}' w {width:0.#} base {baseSize:0.#} -> {size:0.#}{(measured ? "" : " (by length)")};");
            return size;
        }

        /// <summary>Sets the size of one line. A title that does not fit and whose height
        /// is not bound wraps instead; a line bound by its own height autosizes down
        /// from the given size.</summary>
        private static void ApplyLine(TMP_Text t, float size, bool isTitle)
        {
            float baseSize = BaseSize(t);
            size = Mathf.Clamp(size, baseSize * MinScale, baseSize);
            string text = t.text;
            t.enableAutoSizing = false;
            t.fontSize = size;
            float width = UsableWidth(t.rectTransform, t);
            // Wrapping and autosizing are left alone when the box cannot be measured or its width
            // follows its content. The clamped size above still applies.
            if (!(width > baseSize * 1.5f && !WidthIsContentDriven(t.rectTransform))) return;

            // A half-unit tolerance keeps an exact fit from counting as overflow.
            bool fitsWidth = t.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x <= width + 0.5f;
            bool bindByHeight = HeightIsBound(t, baseSize);
            // A title that is too wide wraps at the clamped size, but only when its box can grow
            // in height.
            if (isTitle && !fitsWidth && !bindByHeight) { t.enableWordWrapping = true; return; }

            t.enableWordWrapping = false;
            if (bindByHeight)
            {
                t.fontSizeMax = size;
                // The minimum never exceeds the maximum, even when the size is already at the
                // floor.
                t.fontSizeMin = Mathf.Min(size, baseSize * MinScale);
                t.enableAutoSizing = true;
                t.overflowMode = TextOverflowModes.Ellipsis;
            }
        }

        /// <summary>The description takes the biggest size that still fits the width within
        /// the card's line budget, or within its own box when its height is bound. When the
        /// box cannot be measured, the length sets the size instead.</summary>
        private static void FitDescription(TMP_Text t, int maxLines, StringBuilder log)
        {
            float baseSize = BaseSize(t);
            if (baseSize <= 0f) return;
            string text = t.text;
            RectTransform rt = t.rectTransform;
            float width = UsableWidth(rt, t);

            t.enableAutoSizing = false;
            t.enableWordWrapping = true;
            t.fontSize = baseSize;
            float size; bool bindByHeight = false; string how;
            // A description needs a width of more than three base sizes to be measured against.
            if (width > baseSize * 3f)
            {
                // The height of the unwrapped text at the base size serves as one line's height.
                // The 1.2 × base is used when that comes back empty.
                float oneLine = t.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).y;
                if (oneLine <= 0.01f) oneLine = baseSize * 1.2f;
                float height = oneLine * maxLines;
                if (HeightIsBound(t, baseSize))
                {
                    bindByHeight = true;
                    height = rt.rect.height - t.margin.y - t.margin.w;
                }
                size = baseSize;
                // Steps are 2.5% of the base, so at most 18 steps from full size down to MinScale.
                float step = baseSize * 0.025f;
                while (size > baseSize * MinScale + 0.001f)
                {
                    t.fontSize = size;
                    // The 0.5 tolerance absorbs rounding in the preferred height.
                    if (t.GetPreferredValues(text, width, float.PositiveInfinity).y <= height + 0.5f) break;
                    size = Mathf.Max(baseSize * MinScale, size - step);
                }
                how = bindByHeight ? $"rect {width:0.#}x{height:0.#}" : $"w {width:0.#}, {maxLines} lines";
            }
            else
            {
                int len = VisibleLength(text);
                // The square root softens the shrink. For example, 140 visible characters give
                // sqrt(70/140) ≈ 0.71. Max(1, len) keeps an empty text from dividing by zero.
                size = baseSize * Mathf.Clamp(Mathf.Sqrt((float)DescriptionChars / Mathf.Max(1, len)), MinScale, 1f);
                how = "by length";
            }
            t.fontSize = size;
            if (bindByHeight)
            {
                t.fontSizeMax = size;
                t.fontSizeMin = Mathf.Min(size, baseSize * MinScale);
                t.enableAutoSizing = true;
                t.overflowMode = TextOverflowModes.Ellipsis;
            }
            log?.Append($" description ({VisibleLength(text)} chars, {how}) base {baseSize:0.#} -> {size:0.#}{(bindByHeight ? " autosize" : "")};");
        }

        private static float BaseSize(TMP_Text t)
        {
            int id = t.GetInstanceID();
            if (BaseSizes.TryGetValue(id, out float s)) return s;
            // When autosizing was on, its maximum is the base, since the current size may already
            // be shrunk.
            s = t.enableAutoSizing && t.fontSizeMax > 0f ? t.fontSizeMax : t.fontSize;
            // Clearing drops every recorded size, so a text seen again afterwards records whatever
            // size it has at that moment.
            if (BaseSizes.Count > 4096) BaseSizes.Clear();
            return BaseSizes[id] = s;
        }

        /// <summary>The width the text actually gets: its own box, or the grid cell or the
        /// vertical layout's inner width when the parent sets it, minus the text's side margins.</summary>
        private static float UsableWidth(RectTransform rt, TMP_Text t)
        {
            float width = rt.rect.width;
            var parent = rt.parent as RectTransform;
            if (parent != null)
            {
                GridLayoutGroup grid = parent.GetComponent<GridLayoutGroup>();
                if (grid != null && grid.enabled) width = grid.cellSize.x;
                else
                {
                    VerticalLayoutGroup vl = parent.GetComponent<VerticalLayoutGroup>();
                    if (vl != null && vl.enabled && vl.childControlWidth)
                        width = parent.rect.width - vl.padding.horizontal;
                }
            }
            return width - t.margin.x - t.margin.z;
        }

        /// <summary>Whether the box's width follows its content: a horizontal fitter, or a
        /// horizontal layout parent that controls its children's width.</summary>
        private static bool WidthIsContentDriven(RectTransform rt)
        {
            var fitter = rt.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled && fitter.horizontalFit != ContentSizeFitter.FitMode.Unconstrained)
                return true;
            Transform p = rt.parent;
            if (p == null) return false;
            var hl = p.GetComponent<HorizontalLayoutGroup>();
            return hl != null && hl.enabled && hl.childControlWidth;
        }

        /// <summary>Whether the text is bound by its own box's height: no vertical fitter and
        /// no vertical layout parent controlling its height, and the box holds at least one
        /// line at the base size.</summary>
        private static bool HeightIsBound(TMP_Text t, float baseSize)
        {
            RectTransform rt = t.rectTransform;
            var fitter = rt.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled && fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
                return false;
            Transform p = rt.parent;
            if (p != null)
            {
                var vl = p.GetComponent<VerticalLayoutGroup>();
                if (vl != null && vl.enabled && vl.childControlHeight) return false;
            }
            float height = rt.rect.height - t.margin.y - t.margin.w;
            float cur = t.fontSize;
            t.fontSize = baseSize;
            float oneLine = t.GetPreferredValues(t.text, float.PositiveInfinity, float.PositiveInfinity).y;
            t.fontSize = cur;
            // A box at least 95% of one line high still counts as holding a line.
            return oneLine > 0.01f && height >= oneLine * 0.95f;
        }

        /// <summary>Size by length alone: the fallback when the box cannot be measured.</summary>
        private static float HeuristicScale(string text, int refChars)
        {
            int len = VisibleLength(text);
            // For example, 20 visible characters against a reference of 14 give 0.7.
            return len > refChars ? Mathf.Clamp((float)refChars / len, MinScale, 1f) : 1f;
        }

        private static int VisibleLength(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int n = 0;
            bool tag = false;
            foreach (char c in s)
            {
                // Characters inside <...> tags are not counted. A '>' outside a tag counts as
                // visible.
                if (c == '<') tag = true;
                else if (c == '>' && tag) tag = false;
                else if (!tag) n++;
            }
            return n;
        }

        private static string Trim(string s) => s == null ? "" : (s.Length > 24 ? s.Substring(0, 24) + "..." : s);
    }
}
