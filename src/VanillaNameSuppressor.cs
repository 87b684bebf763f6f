/*
 * Harmony postfixes on UIPlayerNames either hide the game's own name labels or restyle them,
 * depending on compatibility mode. With the mode off, every updated label's CanvasGroup alpha is
 * forced to zero. With it on, the label fades at a set rate and its font size and host crown are
 * rescaled by the configured offset. Each label gets a NameSizeState that remembers the baseline
 * values, so ClearFontSizeCache can put them back. Every update also passes the requested
 * visibility to VanillaNames and, when the theme bridge is installed, copies slot 0's colors to
 * the other slots. Crown alignment is hooked into Canvas.willRenderCanvases from the first cached
 * state until the cache is cleared.
 */
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterPlayerDistance
{
    [HarmonyPatch(typeof(UIPlayerNames))]
    public static class VanillaNameSuppressor
    {
        /// <summary>
        /// Largest alpha change per second applied by the postfix; at 5, a label goes from 0 to 1
        /// over about 0.2 seconds of frames.
        /// </summary>
        private const float FadeBoostPerSecond = 5f;
        /// <summary>
        /// Baseline shared by every NameSizeState and captured once from the first label seen.
        /// ClearFontSizeCache resets only the flag and the font size; the crown and auto-size
        /// fields are overwritten at the next capture.
        /// </summary>
        private static bool _baselineCaptured;
        private static float _baselineFontSize;
        private static bool _baselineAutoSizing;
        private static Vector3 _baselineCrownScale;
        private static Vector3 _baselineCrownPosition;

        /// <summary>
        /// Runs after the game updates one slot; index is that slot's position in playerNameText,
        /// and out-of-range or missing slots are ignored.
        /// </summary>
        [HarmonyPatch("UpdateName")]
        [HarmonyPostfix]
        public static void UpdateName_Postfix(UIPlayerNames __instance, int index, bool visible)
        {
            PlayerName[] names = __instance.playerNameText;
            if (names == null || index < 0 || index >= names.Length)
                return;
            PlayerName pn = names[index];
            if (pn == null)
                return;

            // Colors are copied before any of the visibility handling, so themed colors stay in
            // step even when the label is hidden.
            SyncNameColors(__instance, pn);

            // Visibility requests are recorded only while a local character exists, so requests
            // made before spawning never reach TryGetNearState.
            if (Character.localCharacter != null)
                VanillaNames.RecordRequestedVisibility(pn, visible);

            CanvasGroup group = pn.group;

            if (group == null)
                return;

            // Outside compatibility mode the label is zeroed on every update, so the game's fade
            // never gets a visible frame.
            if (!Configuration.IsCompatibilityMode)
            {
                group.alpha = 0f;
                return;
            }

            ApplyVanillaFontSize(pn);
            // The size is applied before the fade, so the label grows or shrinks to its configured
            // size while it fades in.
            group.alpha = Mathf.MoveTowards(group.alpha, visible ? 1f : 0f, Time.deltaTime * FadeBoostPerSecond);
        }

        /// <summary>
        /// A disabled slot is recorded as not visible, so TryGetNearState reports it hidden until
        /// the next UpdateName call for that slot.
        /// </summary>
        [HarmonyPatch("DisableName")]
        [HarmonyPostfix]
        public static void DisableName_Postfix(UIPlayerNames __instance, int index)
        {
            PlayerName[] names = __instance.playerNameText;
            if (names != null && index >= 0 && index < names.Length && names[index] != null)
                VanillaNames.RecordDisabledVisibility(names[index]);
        }

        /// <summary>
        /// Does nothing in compatibility mode. Otherwise it first restores any sizes left over from
        /// an earlier compatibility session, then zeroes every label's alpha.
        /// </summary>
        internal static void HideVanillaNames()
        {
            if (Configuration.IsCompatibilityMode)
                return;

            if (_fontSizeStates.Count > 0)
                ClearFontSizeCache();

            UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            PlayerName[] labels = names != null ? names.playerNameText : null;
            if (labels == null)
                return;

            foreach (PlayerName pn in labels)
            {
                // Writes only when the alpha is nonzero, so labels that are already hidden are not
                // touched.
                if (pn != null && pn.group != null && pn.group.alpha != 0f)
                    pn.group.alpha = 0f;
            }
        }

        /// <summary>
        /// Slot 0 is the color source for the other slots, and it never copies onto itself.
        /// </summary>
        private static void SyncNameColors(UIPlayerNames names, PlayerName pn)
        {
            if (!ThemeBridge.Installed)
                return;

            PlayerName[] all = names != null ? names.playerNameText : null;
            if (all == null || all.Length == 0)
                return;

            PlayerName source = all[0];
            if (source == null || ReferenceEquals(pn, source))
                return;

            SyncColor(source.text, pn.text);
            SyncColor(source.audioImage, pn.audioImage);

            if (source.hostStar == null || pn.hostStar == null)
                return;

            // The crown Image may sit on a child of hostStar, so both places are searched,
            // including inactive children.
            Image srcStar = source.hostStar.GetComponent<Image>();
            if (srcStar == null)
                srcStar = source.hostStar.GetComponentInChildren<Image>(true);
            Image dstStar = pn.hostStar.GetComponent<Image>();
            if (dstStar == null)
                dstStar = pn.hostStar.GetComponentInChildren<Image>(true);
            SyncColor(srcStar, dstStar);
        }

        private static void SyncColor(Graphic src, Graphic dst)
        {
            // Assigns only when the colors differ, so an unchanged color is never written again.
            if (src != null && dst != null && dst.color != src.color)
                dst.color = src.color;
        }

        /// <summary>
        /// NameSizeState per TMP text, keyed by that text's instance ID.
        /// </summary>
        private readonly static Dictionary<int, NameSizeState>
            _fontSizeStates = new Dictionary<int, NameSizeState>();

        /// <summary>
        /// Scale ratio currently applied to each crown, keyed by the crown RectTransform's instance
        /// ID. Restore removes the entry.
        /// </summary>
        private readonly static Dictionary<int, float>
            _crownScaleRatios = new Dictionary<int, float>();

        /// <summary>
        /// Returns the captured baseline once one exists, otherwise the caller's fallback (the
        /// text's live size). The instance ID does not affect the result.
        /// </summary>
        public static float GetOriginalFontSize(int textInstanceId, float fallback)
        {
            return _baselineFontSize > 0f ? _baselineFontSize : fallback;
        }

        /// <summary>
        /// Divides out the applied scale. For example, a rect height of 20, a lossy y of 1.5 and a
        /// ratio of 1.25 give 30 / 1.25 = 24 pixels. A crown with no recorded ratio uses 1.
        /// </summary>
        public static float GetOriginalCrownPixelSize(Image image)
        {
            if (image == null)
                return 0f;

            RectTransform rt = image.rectTransform;
            float originalRatio = _crownScaleRatios.TryGetValue(rt.GetInstanceID(), out float ratio) ? ratio : 1f;
            return rt.rect.height * Mathf.Abs(rt.lossyScale.y) / originalRatio;
        }

        public static void ClearFontSizeCache()
        {
            // Unhooked first, so AlignCrownsBeforeRender never runs against states that are being
            // restored or removed.
            Canvas.willRenderCanvases -= AlignCrownsBeforeRender;

            foreach (NameSizeState state in _fontSizeStates.Values)
                state.Restore();
            _fontSizeStates.Clear();
            _crownScaleRatios.Clear();
            // Clearing the flag makes the next NameSizeState read fresh baseline values from the
            // live text.
            _baselineCaptured = false;
            _baselineFontSize = 0f;
        }

        /// <summary>
        /// The render hook is added only when the cache goes from empty to one entry, which keeps
        /// it from being subscribed twice.
        /// </summary>
        private static void ApplyVanillaFontSize(PlayerName pn)
        {
            TextMeshProUGUI text = pn.text;
            if (text == null)
                return;

            int instanceId = text.GetInstanceID();
            if (!_fontSizeStates.TryGetValue(instanceId, out NameSizeState state))
            {
                state = new NameSizeState(pn);
                if (_fontSizeStates.Count == 0)
                    Canvas.willRenderCanvases += AlignCrownsBeforeRender;
                _fontSizeStates[instanceId] = state;
            }

            state.Apply();
        }

        /// <summary>
        /// Runs just before canvases render, after layout has placed the text, so the crowns follow
        /// the final text geometry.
        /// </summary>
        private static void AlignCrownsBeforeRender()
        {
            if (!Configuration.IsCompatibilityMode)
                return;

            foreach (NameSizeState state in _fontSizeStates.Values)
                state.AlignCrown();
        }

        /// <summary>
        /// Per-label record of the baseline size and crown transform, plus whether this label is
        /// currently rescaled (_modified).
        /// </summary>
        private sealed class NameSizeState
        {
            public readonly float OriginalFontSize;
            private readonly TextMeshProUGUI _text;
            private readonly bool _autoSizing;
            private readonly RectTransform _layoutRoot;
            private readonly RectTransform _crown;
            private readonly Vector3 _crownScale;
            private readonly Vector3 _crownPosition;
            private bool _modified;
            private readonly Vector3[] _corners = new Vector3[4];
            private float _ratio = 1f;

            public NameSizeState(PlayerName pn)
            {
                _text = pn.text;
                _layoutRoot = pn.transform as RectTransform;
                Image crownImage = pn.hostStar != null ? pn.hostStar.GetComponent<Image>() : null;
                if (crownImage == null && pn.hostStar != null)
                    crownImage = pn.hostStar.GetComponentInChildren<Image>(true);
                RectTransform crownRect = crownImage != null ? crownImage.rectTransform : null;

                // PlayerNames.OnEnable can reuse this prefab for another
                // session. Treat the first live values as immutable theme
                // defaults for every later refresh and scene transition.
                if (!_baselineCaptured)
                {
                    // Every NameSizeState copies these values, so later labels inherit the first
                    // label's defaults even if their own live values differ.
                    _baselineCaptured = true;
                    _baselineFontSize = _text.fontSize;
                    _baselineAutoSizing = _text.enableAutoSizing;
                    _baselineCrownScale = crownRect != null ? crownRect.localScale : Vector3.one;
                    _baselineCrownPosition = crownRect != null ? crownRect.anchoredPosition3D : Vector3.zero;
                }

                OriginalFontSize = _baselineFontSize;
                _autoSizing = _baselineAutoSizing;
                if (crownRect != null)
                {
                    _crown = crownRect;
                    _crownScale = _baselineCrownScale;
                    _crownPosition = _baselineCrownPosition;
                }
            }

            public void Apply()
            {
                if (_text == null)
                    return;

                // For example, an original size of 24 that the offset turns into 30 gives a ratio
                // of 1.25, and the crown then scales to 1.25 times its baseline. A ratio of about
                // 1 undoes any earlier change instead.
                float targetSize = Configuration.ApplyNameFontSizeOffset(OriginalFontSize);
                _ratio = OriginalFontSize > 0f ? targetSize / OriginalFontSize : 1f;
                if (Mathf.Approximately(_ratio, 1f))
                {
                    if (_modified)
                        Restore();
                    return;
                }

                // Marked as modified before the changes are made, so Restore and AlignCrown know
                // there is something to undo or align.
                _modified = true;
                // Auto-sizing odometer-tweens fontSize every frame, caching a
                // mid-tween size before we could read it. Off = constant size.
                if (_text.enableAutoSizing)
                    _text.enableAutoSizing = false;

                // Assigns only on a real change, to avoid dirtying the text every frame.
                if (!Mathf.Approximately(_text.fontSize, targetSize))
                    _text.fontSize = targetSize;

                if (_crown != null)
                {
                    Vector3 targetScale = _crownScale * _ratio;
                    if (_crown.localScale != targetScale)
                        _crown.localScale = targetScale;
                    // Recorded so GetOriginalCrownPixelSize can divide the scaling back out.
                    _crownScaleRatios[_crown.GetInstanceID()] = _ratio;
                }
            }

            /// <summary>
            /// Maps the crown's four world corners into the text's local space and returns the
            /// axis-aligned box around them.
            /// </summary>
            private Rect CrownBounds()
            {
                _crown.GetWorldCorners(_corners);
                Vector2 min = _text.rectTransform.InverseTransformPoint(_corners[0]);
                Vector2 max = min;
                for (int i = 1; i < _corners.Length; i++)
                {
                    Vector2 p = _text.rectTransform.InverseTransformPoint(_corners[i]);
                    min = Vector2.Min(min, p);
                    max = Vector2.Max(max, p);
                }
                return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            }

            /// <summary>
            /// Skipped for unmodified, missing or inactive crowns, and when the text has no first
            /// line yet.
            /// </summary>
            public void AlignCrown()
            {
                if (!_modified || _text == null || _crown == null || !_crown.gameObject.activeInHierarchy)
                    return;
                if (!LabelGeometry.TryGetFirstLine(_text.textInfo, out Rect line, out _))
                    return;

                Rect crown = CrownBounds();
                Vector3 lossy = _text.rectTransform.lossyScale;
                // Guards the divisions below against a text scaled to almost nothing.
                if (Mathf.Abs(lossy.x) < 0.0001f || Mathf.Abs(lossy.y) < 0.0001f)
                    return;

                // The crown and its anchor sit in the name element's sibling
                // group, outside UIPlayerNames.transform which the overlay's
                // canvas-scale compensation hangs off.
                float scale = Plugin.Overlay != null ? Plugin.Overlay.NameCanvasScale : 1f;
                // Turns configured pixel distances into text-local units. For example, a gap of 4,
                // a ratio of 1.25, a canvas scale of 1 and a lossy x of 0.5 give 4 × 1.25 / 0.5 =
                // 10.
                float gap = Configuration.ResolveHostCrownGap() * _ratio * scale / Mathf.Abs(lossy.x);
                float offsetY = Configuration.ResolveHostCrownOffsetY() * _ratio * scale / Mathf.Abs(lossy.y);
                Vector3 target = LabelGeometry.CrownPosition(line, crown.size, gap, offsetY);
                // Moves the crown by the world-space difference between the target point and its
                // current rect center, so the center lands on the target whatever the parenting.
                _crown.position += _text.rectTransform.TransformPoint(target) - _crown.TransformPoint(_crown.rect.center);
            }

            /// <summary>
            /// Puts the baseline back and undoes AlignCrown's repositioning through
            /// anchoredPosition3D, then asks for a layout rebuild because the size changed.
            /// </summary>
            public void Restore()
            {
                if (!_modified)
                    return;

                _modified = false;
                if (_text != null)
                {
                    _text.fontSize = OriginalFontSize;
                    _text.enableAutoSizing = _autoSizing;
                }

                if (_crown != null)
                {
                    _crown.localScale = _crownScale;
                    _crown.anchoredPosition3D = _crownPosition;
                    _crownScaleRatios.Remove(_crown.GetInstanceID());
                }

                if (_layoutRoot != null)
                    LayoutRebuilder.MarkLayoutForRebuild(_layoutRoot);
            }
        }
    }
}
