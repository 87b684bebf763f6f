/*
 * Builds and drives screen-space name labels for other players and for fake targets. A persistent
 * overlay canvas holds one label per tracked GameObject, keyed by its instance ID. UpdateInput
 * runs the deferred character rescan and turns key input into the shared _shouldShowLabels flag,
 * which LateUpdate then hands to every label. A scene load clears labels, fonts and caches and
 * drops the initialized flag; the canvas survives through DontDestroyOnLoad, so the next
 * registration only re-marks it ready. LabelGeometry measures the first rendered line of a TMP
 * text, and NameTextStyle copies one text's look onto a label through a private cloned material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Reflection;

namespace BetterPlayerDistance
{
    internal static class LabelGeometry
    {
        public static bool TryGetFirstLine(TMP_TextInfo info, out Rect bounds, out float baseline)
        {
            bounds = default(Rect);
            baseline = 0f;
            if (info == null || info.lineCount == 0 || info.characterInfo == null)
                return false;
            // These sentinel values make the first visible character set all four edges.
            float left = float.MaxValue, right = float.MinValue;
            float bottom = float.MaxValue, top = float.MinValue;
            bool found = false;
            int count = Mathf.Min(info.characterCount, info.characterInfo.Length);
            for (int i = 0; i < count; i++)
            {
                var c = info.characterInfo[i];
                if (c.lineNumber != 0 || !c.isVisible) continue;
                if (!found) baseline = c.baseLine;
                found = true;
                // Both corners on each side are checked, so slanted glyphs stay inside the box.
                // For example, bottomLeft.x 10 and topLeft.x 12 give left 10.
                left = Mathf.Min(left, Mathf.Min(c.bottomLeft.x, c.topLeft.x));
                right = Mathf.Max(right, Mathf.Max(c.bottomRight.x, c.topRight.x));
                bottom = Mathf.Min(bottom, Mathf.Min(c.bottomLeft.y, c.bottomRight.y));
                top = Mathf.Max(top, Mathf.Max(c.topLeft.y, c.topRight.y));
            }
            if (!found) return false;
            bounds = Rect.MinMaxRect(left, bottom, right, top);
            return true;
        }

        /// <summary>
        /// X is always the box's horizontal center; Y is either the baseline or the box's middle.
        /// For bounds y 0..20 with baseline 4, this gives 4 or 10.
        /// </summary>
        public static Vector3 AlignmentPoint(Rect bounds, float baseline, bool useBaseline)
            => new Vector3(bounds.center.x, useBaseline ? baseline : bounds.center.y, 0f);

        /// <summary>
        /// Centers the crown so its right edge sits gap units left of the name. With xMin -50, gap
        /// 4 and crown width 20, x is -64 and the crown spans -74..-54.
        /// </summary>
        public static Vector3 CrownPosition(Rect nameBounds, Vector2 crownSize, float gap, float offsetY)
            => new Vector3(nameBounds.xMin - gap - crownSize.x * 0.5f, nameBounds.center.y + offsetY, 0f);
    }

    /// <summary>
    /// Owns at most one cloned material at a time; Dispose destroys it.
    /// </summary>
    internal sealed class NameTextStyle : IDisposable
    {
        private Material _material;
        private Material _sourceMaterial;

        /// <summary>
        /// Copies font and spacing settings from source when source is given. Outline and underlay
        /// alpha on a private material clone are scaled by the shadow opacity. The text color is
        /// then forced to the theme color.
        /// </summary>
        public void Apply(TextMeshProUGUI target, TextMeshProUGUI source, bool customize = true)
        {
            if (target == null) return;
            if (source != null)
            {
                // The font is assigned only when it differs, so an unchanged font is not
                // reassigned.
                if (target.font != source.font)
                    target.font = source.font;
                target.fontStyle = source.fontStyle;
                target.fontWeight = source.fontWeight;
                target.characterSpacing = source.characterSpacing;
                target.wordSpacing = source.wordSpacing;
                target.enableVertexGradient = source.enableVertexGradient;
                if (source.enableVertexGradient)
                {
                    target.colorGradientPreset = source.colorGradientPreset;
                    // The gradient is written only when it is unequal.
                    if (!target.colorGradient.Equals(source.colorGradient))
                        target.colorGradient = source.colorGradient;
                }
            }

            // Uses the source's shared material, or the target font's default material when there
            // is no source.
            Material mat = source != null
                ? source.fontSharedMaterial
                : (target.font != null ? target.font.material : null);
            // The theme outline replaces the material's own color only when customizing, when the
            // theme is active, and when the setting is not FollowVanilla.
            bool useThemeOutline = customize && ThemeBridge.IsActive
                && Configuration.NightOutline != null
                && Configuration.NightOutline.Value != NightOutlineEnum.FollowVanilla;

            if (mat != null)
            {
                // The clone is rebuilt only on the first call or when the source material changes.
                // Dispose runs first so that the previous clone is destroyed before it is
                // replaced.
                if (_material == null || _sourceMaterial != mat)
                {
                    Dispose();
                    _sourceMaterial = mat;
                    _material = new Material(mat) { name = "BetterPlayerDistance_NameStyle" };
                }
                // Without customization or without the setting, the opacity is 1 and alpha stays
                // unchanged. With 0.5, an outline alpha of 1 becomes 0.5.
                float shadowOpacity = customize && Configuration.NameShadowOpacity != null
                    ? Configuration.NameShadowOpacity.Value : 1f;
                // Properties are tested on the source material; the clone shares its shader.
                if (mat.HasProperty(ShaderUtilities.ID_OutlineColor))
                {
                    var outline = useThemeOutline ? ThemeBridge.OutlineColor : mat.GetColor(ShaderUtilities.ID_OutlineColor);
                    outline.a *= shadowOpacity;
                    _material.SetColor(ShaderUtilities.ID_OutlineColor, outline);
                }
                if (mat.HasProperty(ShaderUtilities.ID_UnderlayColor))
                {
                    // The underlay keeps the source color and only its alpha is scaled, unlike the
                    // outline, which may take the theme color.
                    var underlay = mat.GetColor(ShaderUtilities.ID_UnderlayColor);
                    underlay.a *= shadowOpacity;
                    _material.SetColor(ShaderUtilities.ID_UnderlayColor, underlay);
                }
                if (target.fontSharedMaterial != _material)
                    target.fontSharedMaterial = _material;
            }

            // This runs even when no material was found.
            target.color = ThemeBridge.MainTextColor;
        }

        public void Dispose()
        {
            // Object.Destroy takes effect at the end of the frame. The fields are cleared now, so
            // the next Apply makes a fresh clone.
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _material = null;
            _sourceMaterial = null;
        }
    }

    public class OverlayManager
    {
        public int ActiveCount => _activeLabels.Count;
        public string CurrentFontName => _currentFont != null ? _currentFont.name : "None";
        /// <summary>
        /// Gives the absolute vertical world scale of the canvas, or 1 before the canvas exists.
        /// </summary>
        internal float NameCanvasScale => _canvasTransform != null ? Mathf.Abs(_canvasTransform.lossyScale.y) : 1f;
        /// <summary>
        /// Flips ForceHostCrown on each fake label. The result is the new state of the last fake
        /// label in dictionary enumeration order, or false if there are no fake labels.
        /// </summary>
        public bool ToggleFakeHostCrown()
        {
            bool any = false;
            foreach (var kv in _activeLabels)
            {
                if (kv.Value.IsFake)
                {
                    kv.Value.ForceHostCrown = !kv.Value.ForceHostCrown;
                    any = kv.Value.ForceHostCrown;
                }
            }
            return any;
        }
        public TMP_FontAsset CurrentFont => _currentFont;

        private List<TMP_FontAsset> _availableFonts = new List<TMP_FontAsset>();
        /// <summary>
        /// A reused buffer that snapshots the dictionary keys each frame, so label updates can run
        /// while the dictionary itself changes, without a new list being allocated every frame.
        /// </summary>
        private readonly List<int> _labelKeys = new List<int>();
        private Canvas _canvas;
        private GameObject _labelPrefab;
        private Transform _canvasTransform;
        private readonly Dictionary<int, PlayerLabel> _activeLabels = new Dictionary<int, PlayerLabel>();
        private TMP_FontAsset _currentFont;

        /// <summary>
        /// Records whether the previous LateUpdate had labels, so the cleanup runs once when the
        /// count drops to zero.
        /// </summary>
        private bool _hadTargets = false;
        private bool _shouldShowLabels = false;

        /// <summary>
        /// The Time.time until which labels show in Toggle and hold modes.
        /// </summary>
        private float _hideTimestamp = 0f;
        private bool _initialized = false;
        /// <summary>
        /// Starts at the enum's default value, so a different configured mode triggers a reset on
        /// the first HandleInput.
        /// </summary>
        private TriggerModeEnum _lastTriggerMode;
        private bool _alwaysOnUserHidden = false;

        /// <summary>
        /// Starts true; if the setting is false, the first check calls ApplyTMPSettings, which then
        /// returns at once.
        /// </summary>
        private bool _lastDisableWarnings = true;
        /// <summary>
        /// Holds the next allowed time for the once-per-second font retry while
        /// _isUsingFallbackFont is set.
        /// </summary>
        private float _nextFontCheckTime = 0f;
        private bool _isUsingFallbackFont = false;

        public OverlayManager()
        {
            // Dispose removes this subscription.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Unsubscribes, destroys all labels, clears the vanilla-name caches and destroys the
        /// persistent canvas.
        /// </summary>
        public void Dispose()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            ClearAllLabels();
            VanillaNameSuppressor.ClearFontSizeCache();
            VanillaNames.Clear();
            if (_canvas != null) UnityEngine.Object.Destroy(_canvas.gameObject);
        }

        /// <summary>
        /// Starts true so that the first UpdateInput registers characters already in the scene.
        /// </summary>
        private bool _needRescan = true;

        /// <summary>
        /// _initialized is set only if canvas creation does not throw. A failure is logged and
        /// retried at the next registration.
        /// </summary>
        public void TryInitialize()
        {
            if (_initialized) return;
            try
            {
                CreateCanvasSystem();
                _initialized = true;
                Plugin.LogDebug("OverlayManager: Initialized.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Init Failed: {ex}");
            }
        }

        /// <summary>
        /// Clears per-scene state and schedules a rescan for the next UpdateInput.
        /// </summary>
        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            ClearAllLabels();
            _availableFonts.Clear();
            _currentFont = null;
            CameraCache.Invalidate();
            _initialized = false;
            VanillaNameSuppressor.ClearFontSizeCache();
            VanillaNames.Clear();
            _alwaysOnUserHidden = false;
            _hideTimestamp = 0f;
            _needRescan = true;
        }

        /// <summary>
        /// Repeated rescans do not create duplicates, because RegisterCharacter skips the local
        /// player and bots and ignores IDs already registered.
        /// </summary>
        private void RescanCharacters()
        {
            try
            {
                var existing = UnityEngine.Object.FindObjectsOfType<Character>();
                if (existing == null) return;
                for (int i = 0; i < existing.Length; ++i)
                    RegisterCharacter(existing[i]);
                Plugin.LogDebug($"OverlayManager: rescanned {existing.Length} characters after scene load.");
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged.
                Plugin.Log.LogWarning("Rescan failed: " + ex.GetType().Name);
            }
        }

        private void ClearAllLabels()
        {
            foreach (var kvp in _activeLabels) kvp.Value.Destroy();
            _activeLabels.Clear();
        }

        public void UpdateInput()
        {
            if (_needRescan)
            {
                _needRescan = false;
                RescanCharacters();
            }

            HandleInput();
        }

        /// <summary>
        /// While labels exist, it hides vanilla names every frame before any initialization check.
        /// It then updates each label with the current show flag.
        /// </summary>
        public void LateUpdate()
        {
            if (_activeLabels.Count == 0)
            {
                if (_hadTargets)
                {
                    VanillaNameSuppressor.ClearFontSizeCache();
                    VanillaNames.Clear();
                    _hadTargets = false;
                }
                return;
            }

            _hadTargets = true;
            VanillaNameSuppressor.HideVanillaNames();

            if (Configuration.ShowDistance == null)
                return;

            if (!_initialized || _canvas == null)
                return;

            if (Configuration.DisableTMPWarnings != null && _lastDisableWarnings != Configuration.DisableTMPWarnings.Value)
            {
                ApplyTMPSettings();
                _lastDisableWarnings = Configuration.DisableTMPWarnings.Value;
            }

            // The font retry is throttled to once per second and happens only while labels are
            // shown and a fallback font is in use.
            if (_shouldShowLabels && _isUsingFallbackFont && Time.time > _nextFontCheckTime)
            {
                _nextFontCheckTime = Time.time + 1f;
                TryFindBetterFont();
            }

            _labelKeys.Clear();
            foreach (var key in _activeLabels.Keys) _labelKeys.Add(key);

            foreach (var key in _labelKeys)
            {
                if (!_activeLabels.TryGetValue(key, out var label))
                    continue;
                try
                {
                    // Invalid labels are hidden but stay registered; removal happens only through
                    // UnregisterCharacter.
                    if (!label.IsValid())
                    {
                        label.SetVisible(false);
                        continue;
                    }
                    label.UpdateState(_shouldShowLabels);
                }
                catch (Exception ex)
                {
                    // A failure hides and reports only this label, and the loop goes on with the
                    // others.
                    label.SetVisible(false);
                    label.ReportUpdateError(ex);
                }
            }
        }

        /// <summary>
        /// Tracks the CharacterLight child when it exists, and the character root otherwise.
        /// </summary>
        public void RegisterCharacter(Character c)
        {
            if (c == null) return;
            if (c == Character.localCharacter) return;
            if (c.isBot) return;

            if (!_initialized) TryInitialize();

            string nickname = Tracking.ExtractDisplayName(c.name);
            Transform light = c.transform.Find("Scout/Misc/CharacterLight");
            var trackTarget = light != null ? light : c.transform;
            RegisterGenericTarget(c.gameObject, trackTarget, nickname, c);
        }

        /// <summary>
        /// Initialization runs before the null check, and the label gets no Character.
        /// </summary>
        public void RegisterFakeTarget(GameObject root, string customName)
        {
            if (!_initialized) TryInitialize();
            if (root == null) return;
            Transform light = root.transform.Find("Scout/Misc/CharacterLight");
            var trackTarget = light != null ? light : root.transform;
            RegisterGenericTarget(root, trackTarget, customName, null);
        }

        /// <summary>
        /// The first registration for an ID wins; a later call with a new name does nothing. Fonts
        /// load lazily before the first label is created.
        /// </summary>
        private void RegisterGenericTarget(GameObject owner, Transform trackTarget, string displayName, Character character)
        {
            int id = owner.GetInstanceID();
            if (_activeLabels.ContainsKey(id)) return;
            if (_currentFont == null) InitializeFonts();

            // The prefab is inactive and fully transparent, so each clone is activated here and
            // its visibility is left to PlayerLabel. Layer 5 is Unity's built-in UI layer.
            GameObject labelObj = UnityEngine.Object.Instantiate(_labelPrefab, _canvasTransform);
            labelObj.SetActive(true);
            SetLayerRecursively(labelObj, 5);

            var newLabel = new PlayerLabel(trackTarget, labelObj, _currentFont, displayName, character);
            _activeLabels.Add(id, newLabel);
        }

        /// <summary>
        /// Destroys the label's objects and then removes its entry; unknown owners are ignored.
        /// </summary>
        public void UnregisterCharacter(GameObject owner)
        {
            if (owner == null) return;
            int id = owner.GetInstanceID();
            if (_activeLabels.TryGetValue(id, out PlayerLabel label))
            {
                label.Destroy();
                _activeLabels.Remove(id);
            }
        }

        public void UnregisterTarget(GameObject owner) => UnregisterCharacter(owner);

        /// <summary>
        /// Returns true only for a registered owner whose label reports that its name is visible.
        /// </summary>
        public bool IsNameShownFor(GameObject owner)
        {
            if (owner == null) return false;
            return _activeLabels.TryGetValue(owner.GetInstanceID(), out var l) && l.IsNameVisible;
        }

        /// <summary>
        /// Any change of mode resets the show state. In AlwaysOn mode the key flips a user-hidden
        /// flag, and labels show unless that flag is set.
        /// </summary>
        private void HandleInput()
        {
            if (Configuration.TriggerMode == null) return;
            TriggerModeEnum currentMode = Configuration.TriggerMode.Value;

            if (currentMode != _lastTriggerMode)
            {
                _hideTimestamp = 0f;
                _shouldShowLabels = false;
                _alwaysOnUserHidden = false;
                _lastTriggerMode = currentMode;
                Plugin.LogDebug($"Mode changed to {currentMode}, state reset.");
            }

            if (currentMode == TriggerModeEnum.AlwaysOn)
            {
                // 常驻模式：按一下按键关掉标签，再按一下重新亮起来
                if (Configuration.ToggleKey != null && Input.GetKeyDown(Configuration.ToggleKey.Value))
                    _alwaysOnUserHidden = !_alwaysOnUserHidden;

                _shouldShowLabels = !_alwaysOnUserHidden;
                return;
            }

            // A press while labels show ends the window now; a press while they are hidden opens a
            // window of the set duration. With duration 10, a press at t=5 shows labels until 15,
            // and a second press at t=8 hides them.
            if (currentMode == TriggerModeEnum.Toggle)
            {
                if (Configuration.ToggleKey != null && Input.GetKeyDown(Configuration.ToggleKey.Value))
                {
                    float duration = Configuration.ToggleDuration != null ? Configuration.ToggleDuration.Value : 10f;
                    if (Time.time < _hideTimestamp)
                        _hideTimestamp = Time.time;
                    else
                        _hideTimestamp = Time.time + duration;
                }
                _shouldShowLabels = Time.time < _hideTimestamp;
            }
            else
            {
                // While the key is held, the deadline stays keepTime+0.1 ahead; on the release
                // frame it becomes keepTime ahead. With keepTime 1 and release at t=20, labels
                // hide after 21. With no key configured, the deadline is never extended.
                float keepTime = Configuration.HoldKeepDuration != null ? Configuration.HoldKeepDuration.Value : 1.0f;
                if (Configuration.ToggleKey != null)
                {
                    if (Input.GetKey(Configuration.ToggleKey.Value))
                        _hideTimestamp = Time.time + keepTime + 0.1f;
                    else if (Input.GetKeyUp(Configuration.ToggleKey.Value))
                        _hideTimestamp = Time.time + keepTime;
                }
                _shouldShowLabels = Time.time < _hideTimestamp;
            }
        }

        /// <summary>
        /// Returns early once the canvas exists. The canvas persists across scenes, and sorting
        /// order 999 draws it above canvases with a lower order.
        /// </summary>
        private void CreateCanvasSystem()
        {
            if (_canvas != null) return;

            ApplyTMPSettings();

            GameObject canvasObj = new GameObject("DistanceDisplayCanvas");
            UnityEngine.Object.DontDestroyOnLoad(canvasObj);
            canvasObj.layer = 5;

            _canvas = canvasObj.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 999;

            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            // UI units are scaled relative to a 1920x1080 reference screen.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            canvasObj.AddComponent<GraphicRaycaster>();

            _canvasTransform = canvasObj.transform;
            CreateLabelPrefab();
        }

        /// <summary>
        /// Can only turn TMP warnings off, never back on. It sets the private m_warningsDisabled
        /// field by reflection, or a writable warningsDisabled property if that field is absent.
        /// Any exception is ignored.
        /// </summary>
        private void ApplyTMPSettings()
        {
            if (Configuration.DisableTMPWarnings == null || !Configuration.DisableTMPWarnings.Value) return;

            try
            {
                // Tries the standard TMP Settings resource path first, then any already-loaded
                // instance.
                TMP_Settings settings = Resources.Load<TMP_Settings>("TMP Settings");
                if (settings == null)
                    settings = Resources.FindObjectsOfTypeAll<TMP_Settings>().FirstOrDefault();
                if (settings != null)
                {
                    var warningsDisabledField = typeof(TMP_Settings).GetField("m_warningsDisabled",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    if (warningsDisabledField != null)
                    {
                        warningsDisabledField.SetValue(settings, true);
                        Plugin.LogDebug("TMP Warnings disabled (Reflection).");
                    }
                    else
                    {
                        var prop = typeof(TMP_Settings).GetProperty("warningsDisabled", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                        if (prop != null && prop.CanWrite) prop.SetValue(settings, true);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Keeps named fonts that have an atlas texture, sorted by name. It prefers a Daruma font,
        /// then Noto, then Liberation, then the first one. Any font other than Daruma counts as a
        /// fallback, which keeps the LateUpdate retry running.
        /// </summary>
        private void InitializeFonts()
        {
            _availableFonts.Clear();

            try
            {
                var allFonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                if (allFonts != null)
                {
                    foreach (var font in allFonts)
                        if (font != null && !string.IsNullOrEmpty(font.name) && font.atlasTexture != null)
                            _availableFonts.Add(font);
                }
                _availableFonts.Sort((a, b) => string.Compare(a.name, b.name));
            }
            catch { }

            if (_availableFonts.Count > 0)
            {
                TMP_FontAsset font = _availableFonts.FirstOrDefault(f => f.name.IndexOf("Daruma", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? _availableFonts.FirstOrDefault(f => f.name.IndexOf("Noto", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? _availableFonts.FirstOrDefault(f => f.name.IndexOf("Liberation", StringComparison.OrdinalIgnoreCase) >= 0);

                _currentFont = font ?? _availableFonts[0];

                if (_currentFont.name.IndexOf("Daruma", StringComparison.OrdinalIgnoreCase) >= 0)
                    _isUsingFallbackFont = false;
                else
                    _isUsingFallbackFont = true;
            }
            else
            {
                _isUsingFallbackFont = true;
                Plugin.Log.LogWarning("InitializeFonts: 未找到任何 TMP 字体，将在每秒重试中自动恢复。");
            }
        }

        /// <summary>
        /// Steps through the sorted list and wraps around. With 5 fonts at index 4 and direction
        /// +1, (4+1+5)%5 gives 0. If the current font is missing from the list (-1), +1 gives 0 and
        /// -1 gives 3. A manual choice clears the fallback flag, which stops auto-recovery.
        /// </summary>
        public void CycleFont(int direction)
        {
            if (_availableFonts.Count == 0) InitializeFonts();
            if (_availableFonts.Count == 0)
            {
                Plugin.Log.LogWarning("CycleFont: 没有可用字体。");
                return;
            }

            int currentIndex = _currentFont != null ? _availableFonts.IndexOf(_currentFont) : -1;
            currentIndex = (currentIndex + direction + _availableFonts.Count) % _availableFonts.Count;
            _currentFont = _availableFonts[currentIndex];
            _isUsingFallbackFont = false;

            foreach (var label in _activeLabels.Values)
                label.SetFont(_currentFont);

            Plugin.Log.LogInfo($"[字体轮换] {(currentIndex + 1)}/{_availableFonts.Count}: {_currentFont.name}");
        }

        /// <summary>
        /// Looks for a loaded Daruma font with an atlas, adds it to the sorted list, and switches
        /// every label to it. Exceptions are ignored.
        /// </summary>
        private void TryFindBetterFont()
        {
            try
            {
                var found = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                    .FirstOrDefault(f => f != null
                        && f.name.IndexOf("Daruma", StringComparison.OrdinalIgnoreCase) >= 0
                        && f.atlasTexture != null);

                if (found != null)
                {
                    if (!_availableFonts.Contains(found))
                        _availableFonts.Add(found);
                    _availableFonts.Sort((a, b) => string.Compare(a.name, b.name));
                    _currentFont = found;
                    _isUsingFallbackFont = false;

                    foreach (var label in _activeLabels.Values)
                        label.SetFont(_currentFont);

                    Plugin.LogDebug("Auto-recovered Font to: " + found.name);
                }
            }
            catch { }
        }

        /// <summary>
        /// The template is a zero-size, centered rect parented to the canvas. It is inactive, and
        /// its CanvasGroup has alpha 0, blocks no raycasts and is not interactable, so clones start
        /// invisible.
        /// </summary>
        private void CreateLabelPrefab()
        {
            _labelPrefab = new GameObject("LabelPrefab", typeof(RectTransform));
            _labelPrefab.transform.SetParent(_canvasTransform, false);
            RectTransform prefabRect = _labelPrefab.GetComponent<RectTransform>();
            prefabRect.pivot = new Vector2(0.5f, 0.5f);
            prefabRect.anchorMin = prefabRect.anchorMax = new Vector2(0.5f, 0.5f);
            prefabRect.sizeDelta = Vector2.zero;
            prefabRect.anchoredPosition3D = Vector3.zero;
            _labelPrefab.layer = 5;
            _labelPrefab.SetActive(false);
            CanvasGroup cg = _labelPrefab.AddComponent<CanvasGroup>();
            cg.alpha = 0f;
            cg.blocksRaycasts = false;
            cg.interactable = false;
        }

        /// <summary>
        /// Applies the layer to the object and, through recursion, to every descendant.
        /// </summary>
        private void SetLayerRecursively(GameObject obj, int newLayer)
        {
            if (obj == null) return;
            obj.layer = newLayer;
            foreach (Transform child in obj.transform)
                if (child != null) SetLayerRecursively(child.gameObject, newLayer);
        }
    }
}
