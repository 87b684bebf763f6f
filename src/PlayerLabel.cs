/*
 * Draws a screen-space name label, with an optional distance line below it, over a player,
 * following the game's own name-plate position. The constructor builds a TextMeshPro child under a
 * supplied root that carries a CanvasGroup. UpdateState then does all the work in order: camera
 * and anchor lookup, near-range rules, visibility caps, fading, rebuilding text only when cached
 * inputs change, a forced layout warmup, aligning the first line to the anchor, and placing the
 * crown and speaker icons. Fades advance by Time.deltaTime, so UpdateState expects one call per
 * frame. SetFont and SetVisible reset the warmup counter, and Destroy releases the style and the
 * whole UI hierarchy.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterPlayerDistance;
public class PlayerLabel
{
    /// <summary>
    /// World transform being tracked; IsValid and every distance measurement depend on it.
    /// </summary>
    private Transform _targetPoint;
    private GameObject _rootObj;
    private CanvasGroup _canvasGroup;
    private TextMeshProUGUI _mainText;
    private string _displayName;
    private bool _hasLoggedUpdateError;
    private Camera _mainCam;
    private const float FadeTime = 0.4f;
    private const float VanillaFadeSpeed = 5f;
    /// <summary>
    /// Null marks a fake player: IsFake reports it, and UpdateNearVisibility simulates look-at
    /// state instead of querying the game.
    /// </summary>
    private readonly Character _character;

    /// <summary>
    /// Simulated look-at cone for fake players, which starts at 45 degrees and widens by up to
    /// another 45 as the player gets closer.
    /// </summary>
    private const float SimAngle = 45f;
    private const float SimAngleDistRatio = 45f;
    private const float SimFallbackDistance = 8f;

    public bool IsFake => _character == null;

    // Crossfade state
    private float _fadeAlpha;
    private readonly NameTextStyle _nameStyle = new NameTextStyle();
    /// <summary>
    /// Multiplier from the near rules on the whole label; UpdateNearVisibility always targets 1 for
    /// it.
    /// </summary>
    private float _nearRuleAlpha = 1f;
    /// <summary>
    /// Fades the distance line alone, from 0 (hidden) to 1 (opaque).
    /// </summary>
    private float _distanceAlpha = 1f;
    private bool _nearVisibilityInitialized;
    /// <summary>
    /// Sentinels that no real value matches, so the first comparison always differs.
    /// </summary>
    private int _lastDistMeters = int.MinValue;
    private bool _lastShowDist;
    private string _lastContent;
    private float _lastNameSizeApplied = float.MinValue;
    private float _lastDistSizeApplied = float.MinValue;
    /// <summary>
    /// Byte alpha of the distance line in the last built text; 0xFF means fully opaque and no alpha
    /// tag is written.
    /// </summary>
    private int _lastDistanceAlphaByte = 0xFF;
    private const int LayoutWarmupPasses = 2;
    /// <summary>
    /// Counts forced reparse passes that must still produce first-line bounds before the layout is
    /// trusted.
    /// </summary>
    private int _layoutWarmupPasses = LayoutWarmupPasses;

    // Host crown / speaker icon children attached to the name TMP rect transform.
    private GameObject _crownObj;
    private Image _crownImage;
    public bool ForceHostCrown;
    private GameObject _speakerObj;
    private Image _speakerImage;
    /// <summary>
    /// Passed by ref to VanillaNames.ResolveSpeakerSprite on each update, which may change it.
    /// </summary>
    private float _speakerTimeout;

    public PlayerLabel(Transform target, GameObject rootUiObj, TMP_FontAsset font, string name, Character character)
    {
        _targetPoint = target;
        _rootObj = rootUiObj;
        // If the root has no CanvasGroup, UpdateState returns at once on every call.
        _canvasGroup = _rootObj.GetComponent<CanvasGroup>();
        _displayName = name;
        _character = character;
        _mainCam = CameraCache.Current;

        var mainTextObj = new GameObject("MainText", typeof(RectTransform));
        mainTextObj.transform.SetParent(_rootObj.transform, false);
        // Layer 5 is Unity's built-in UI layer.
        mainTextObj.layer = 5;

        _mainText = mainTextObj.AddComponent<TextMeshProUGUI>();
        SetupTextCommon(_mainText, font);
    }

    /// <summary>
    /// Centred and unwrapped with overflow, so long names spread past the 200x50 rect instead of
    /// being cut; rich text must stay on for the size and alpha tags that UpdateState writes.
    /// </summary>
    private void SetupTextCommon(TextMeshProUGUI tmp, TMP_FontAsset font)
    {
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.raycastTarget = false;
        tmp.overflowMode = TextOverflowModes.Overflow;
        tmp.enableWordWrapping = false;
        tmp.richText = true;

        if (font != null) tmp.font = font;

        var rt = tmp.rectTransform;
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(200, 50);
        rt.localScale = Vector3.one;
        rt.localRotation = Quaternion.identity;
        rt.anchoredPosition3D = Vector3.zero;
    }

    public bool IsValid() => _targetPoint != null && _targetPoint.gameObject.activeInHierarchy;

    /// <summary>
    /// Logs only the first error for each label, so a fault repeated every frame produces a single
    /// log line.
    /// </summary>
    internal void ReportUpdateError(Exception error)
    {
        if (_hasLoggedUpdateError)
            return;

        _hasLoggedUpdateError = true;
        Plugin.Log.LogError($"Player Label Update Error ({_displayName}): {error}");
    }

    public bool IsNameVisible { get; private set; }

    /// <summary>
    /// A new font changes glyph metrics, so the layout warmup is re-armed.
    /// </summary>
    public void SetFont(TMP_FontAsset font)
    {
        if (_mainText != null)
            _mainText.font = font;
        _layoutWarmupPasses = LayoutWarmupPasses;
    }
    public void UpdateState(bool globalShow)
    {
        // Cleared first so that every early return below leaves the name reported as hidden.
        IsNameVisible = false;

        if (_rootObj == null || _canvasGroup == null)
        {
            return;
        }

        _mainCam = CameraCache.Current;
        if (_mainCam == null || _targetPoint == null)
        {
            _canvasGroup.alpha = 0f;
            SetVisible(false);
            return;
        }

        // Label anchors to the game's own player name position when this object is a real character.
        Transform anchor = VanillaNames.GetNamePos(_character);
        // Without the game's name transform, the label sits 1.2 units above the target.
        Vector3 worldAnchor = anchor != null
            ? anchor.position
            : _targetPoint.position + Vector3.up * 1.2f;

        float cameraDistance = Vector3.Distance(_mainCam.transform.position, _targetPoint.position);
        // Only the z of this viewport point is used, to detect an anchor behind the camera.
        Vector3 nameViewport = _mainCam.WorldToViewportPoint(worldAnchor);

        UpdateNearVisibility(cameraDistance);

        // Compatibility mode: fade with name plate visibility based on distance
        float vanillaAlpha = (Configuration.IsCompatibilityMode
                              && _character != null)
            ? VanillaNames.GetAlpha(_character) : 0f;

        bool visibilityCondition = globalShow;

        // Show Distance (Cap)
        if (Configuration.MaxDistance != null)
        {
            // MaxDistance is in meters; for example, a 30 m cap hides the label once the converted
            // camera distance exceeds 30.
            float distMeters = cameraDistance * CharacterStats.unitsToMeters;
            if (distMeters > Configuration.MaxDistance.Value)
            {
                visibilityCondition = false;
            }
        }

        // Hide while the player is being struggled by someone else
        if (_character != null && VanillaNames.IsStruggling(_character))
        {
            visibilityCondition = false;
        }

        // Hide Distance if too close (handled independently)
        int distAlphaByte = Mathf.Clamp(Mathf.RoundToInt(_distanceAlpha * 255f), 0, 255);
        bool showDist = Configuration.ShowDistance.Value && distAlphaByte > 0;

        // Anchor: the game's own player name text position, mapped to UI.
        Vector3 anchorScreen;
        bool anchorAtTop;
        if (!VanillaNames.TryGetNameAnchor(_character, _mainCam, true, out anchorScreen, out anchorAtTop))
            anchorScreen = _mainCam.WorldToScreenPoint(worldAnchor);
        // The root is positioned in screen space, so depth is discarded.
        anchorScreen.z = 0f;

        float canvasScale = _mainText != null ? Mathf.Abs(_mainText.rectTransform.lossyScale.y) : 1f;
        // Raises the anchor by the configured height, resolved with the canvas scale.
        anchorScreen.y += Configuration.ResolveNameDistanceHeight(canvasScale);

        // Behind the camera or off screen, the label hides instantly with no fade-out.
        if (nameViewport.z <= 0f
            || anchorScreen.x < 0f || anchorScreen.x > Screen.width
            || anchorScreen.y < 0f || anchorScreen.y > Screen.height)
        {
            _canvasGroup.alpha = 0f;
            SetVisible(false);
            return;
        }

        float fadeSpeed = 1f / FadeTime;
        float targetFade = (Configuration.GlobalOpacity != null && visibilityCondition) ? Configuration.GlobalOpacity.Value : 0f;
        // 2.5 per second takes FadeTime, 0.4 s, to go from 0 to 1.
        _fadeAlpha = Mathf.MoveTowards(_fadeAlpha, targetFade, fadeSpeed * Time.deltaTime);

        // Compose with the near/distance rules and the game's own name plate alpha
        float finalAlpha = _fadeAlpha * _nearRuleAlpha * (1f - vanillaAlpha);

        // Stays visible while still fading out after the condition turns false, until the composed
        // alpha becomes negligible.
        bool shouldBeVisible = (visibilityCondition || _fadeAlpha > 0.01f) && finalAlpha > 0.001f;

        SetVisible(shouldBeVisible);
        _canvasGroup.alpha = finalAlpha;
        if (!shouldBeVisible) return;

        // Game name text style.
        _nameStyle.Apply(_mainText, VanillaNames.GetNameText(_character), customize: true);

        string textContent = "";
        // Default size, used for icon fallback sizing when NameFontSizeOffset is null; in that
        // case the text is never built here.
        float currentNameSize = 16f;

        // Force content update if any resolved size changed
        if (Configuration.NameFontSizeOffset != null)
        {
            float scale = _mainText != null ? _mainText.rectTransform.lossyScale.y : 1f;
            // Guards the font-size resolution against a zero or collapsed scale.
            if (scale <= 0.0001f) scale = 1.0f;

            currentNameSize = VanillaNames.ResolveNameFontSize(_character, scale);
            float currentDistSize = Configuration.ResolveDistFontSize(currentNameSize);

            IsNameVisible = finalAlpha > 0.05f;
            // Whole meters; for example, 12.4 and 12.6 m round to 12 and 13, so the text is
            // rebuilt only when the shown integer changes.
            int currentDistMeters = Mathf.RoundToInt(cameraDistance * CharacterStats.unitsToMeters);
            // Skips string building and TMP reparsing unless something visible changed; alpha and
            // meters matter only while the distance line is shown.
            bool contentNeedsRebuild = _lastContent == null
                || (showDist && (currentDistMeters != _lastDistMeters
                                 || distAlphaByte != _lastDistanceAlphaByte))
                || showDist != _lastShowDist
                || !Mathf.Approximately(currentNameSize, _lastNameSizeApplied)
                || !Mathf.Approximately(currentDistSize, _lastDistSizeApplied);

            if (contentNeedsRebuild)
            {
                // The invariant culture keeps '.' as the decimal separator inside TMP size tags,
                // whatever the locale.
                textContent += FormattableString.Invariant($"<size={currentNameSize}>{_displayName}</size>");
                if (showDist)
                {
                    textContent += "\n";
                    if (distAlphaByte < 0xFF)
                        textContent += FormattableString.Invariant($"<alpha=#{distAlphaByte:X2}>");

                    textContent += FormattableString.Invariant($"<size={currentDistSize}>{currentDistMeters}m</size>");

                    if (distAlphaByte < 0xFF)
                        textContent += "<alpha=#FF>";
                }

                _lastContent = textContent;
                _lastDistMeters = currentDistMeters;
                _lastShowDist = showDist;
                _lastDistanceAlphaByte = distAlphaByte;
                _lastNameSizeApplied = currentNameSize;
                _lastDistSizeApplied = currentDistSize;

                _mainText.text = textContent;
            }

            // Called on every pass, but it returns early unless the configured spacing moved by at
            // least 0.01.
            ApplyLineSpacing();
        }

        // During warmup the text is reparsed even if nothing changed; after that, the mesh is
        // regenerated only when TMP reports changed properties.
        bool warmingUp = _layoutWarmupPasses > 0;
        if (warmingUp || _mainText.havePropertiesChanged)
            _mainText.ForceMeshUpdate(forceTextReparsing: warmingUp, ignoreActiveState: true);

        bool hasBounds = LabelGeometry.TryGetFirstLine(
            _mainText.textInfo, out Rect nameBounds, out float nameYOffset);
        // Warmup counts down only on passes that yield bounds, so a frame without glyph info does
        // not use up a pass.
        if (warmingUp && hasBounds)
            _layoutWarmupPasses--;

        // The root is first set on the anchor, then shifted so that the first line's alignment
        // point lands on it, whatever lines follow below.
        _rootObj.transform.position = anchorScreen;
        if (hasBounds)
        {
            Vector3 alignmentPoint = LabelGeometry.AlignmentPoint(nameBounds, nameYOffset, anchorAtTop);
            Vector3 alignmentScreen = _mainText.rectTransform.TransformPoint(alignmentPoint);
            _rootObj.transform.position += anchorScreen - alignmentScreen;
        }

        // Both icons live in the text's local space and are placed from the first-line bounds;
        // without bounds they are hidden.
        UpdateHostCrown(currentNameSize, hasBounds, nameBounds);
        UpdateSpeakerIcon(currentNameSize, hasBounds, nameBounds);
    }

    /// Distance-based show/hide rules for the name and distance text.
    private void UpdateNearVisibility(float distance)
    {
        bool inRange;
        bool locked;
        bool hasVanillaState;

        if (_character != null)
        {
            hasVanillaState = VanillaNames.TryGetNearState(_character, out inRange, out locked);
        }
        else
        {
            // Fake players (no vanilla state): simulate the look-at range and angle.
            float fallbackDistance = IsLookedAt.VisibilityDistance;
            // A non-positive game range falls back to 8 units.
            if (fallbackDistance <= 0.01f) fallbackDistance = SimFallbackDistance;
            inRange = distance < fallbackDistance;
            float angle = Vector3.Angle(
                _mainCam.transform.forward,
                _targetPoint.position - _mainCam.transform.position);
            // For example, range 8 at distance 4 allows 45 + 0.5 * 45 = 67.5 degrees.
            locked = inRange && angle < SimAngle + (fallbackDistance - distance) / fallbackDistance * SimAngleDistRatio;
            hasVanillaState = true;
        }

        float nameAlpha = 1f;
        bool alwaysShowDistance = Configuration.ShowDistanceUpClose != null && Configuration.ShowDistanceUpClose.Value;
        bool constrain = hasVanillaState && inRange && locked;
        float distanceAlpha = alwaysShowDistance || !constrain ? 1f : 0f;

        // The first call snaps to the targets, so a new label does not fade in from defaults.
        if (!_nearVisibilityInitialized)
        {
            _nearRuleAlpha = nameAlpha;
            _distanceAlpha = distanceAlpha;
            _nearVisibilityInitialized = true;
            return;
        }

        // At 5 per second, a full 0-to-1 transition takes 0.2 s.
        _nearRuleAlpha = Mathf.MoveTowards(_nearRuleAlpha, nameAlpha, Time.deltaTime * VanillaFadeSpeed);
        _distanceAlpha = Mathf.MoveTowards(_distanceAlpha, distanceAlpha, Time.deltaTime * VanillaFadeSpeed);
    }

    /// <summary>
    /// MinValue ensures the first call always applies the spacing.
    /// </summary>
    private float _appliedLineSpacing = float.MinValue;
    private void ApplyLineSpacing()
    {
        float spacing = Configuration.ResolveLineSpacing();
        if (Mathf.Abs(_appliedLineSpacing - spacing) < 0.01f) return;

        _appliedLineSpacing = spacing;
        if (_mainText != null)
            _mainText.lineSpacing = spacing;
    }

    /// Crown beside the name while this player is the host (or when forced).
    private void UpdateHostCrown(float nameSize, bool showName, Rect nameBounds)
    {
        if (!showName || (!ForceHostCrown && !VanillaNames.IsHost(_character)))
        {
            if (_crownObj != null && _crownObj.activeSelf) _crownObj.SetActive(false);
            return;
        }

        Sprite sprite = VanillaNames.GetHostStarSprite();
        if (sprite == null)
        {
            if (_crownObj != null && _crownObj.activeSelf) _crownObj.SetActive(false);
            return;
        }

        if (_crownImage == null)
        {
            _crownObj = new GameObject("HostCrown", typeof(RectTransform));
            // Parented to the text rect, so it moves and scales with the label.
            _crownObj.transform.SetParent(_mainText.rectTransform, false);
            _crownObj.layer = 5;

            _crownImage = _crownObj.AddComponent<Image>();
            _crownImage.raycastTarget = false;
            _crownImage.preserveAspect = true;

            RectTransform rt = _crownImage.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localScale = Vector3.one;
        }

        if (!_crownObj.activeSelf) _crownObj.SetActive(true);

        _crownImage.sprite = sprite;
        _crownImage.color = VanillaNames.GetHostStarColor();

        float targetPixelSize;
        float pixelSize = VanillaNames.GetHostStarPixelSize();
        float canvasScale = _crownImage.rectTransform.lossyScale.y;
        float unitRatio = VanillaNames.GetNameSizeRatio(_character);
        // Converts the game's on-screen pixel size into local units; for example, 32 px at canvas
        // scale 0.5 with ratio 1 gives 64 units tall. Width follows the sprite's aspect.
        if (pixelSize > 0.01f && canvasScale > 0.0001f)
        {
            targetPixelSize = (pixelSize / canvasScale) * unitRatio;
        }
        else
        {
            // Without a usable pixel size or scale, the size falls back to a fraction of the name
            // size.
            targetPixelSize = nameSize * Configuration.HostCrownSizeRatio;
        }

        float gap = Configuration.ResolveHostCrownGap() * unitRatio;
        float offsetY = Configuration.ResolveHostCrownOffsetY() * unitRatio;

        RectTransform crownRt = _crownImage.rectTransform;
        Vector2 size = new Vector2(targetPixelSize * (sprite.rect.width / sprite.rect.height), targetPixelSize);
        crownRt.sizeDelta = size;
        crownRt.localPosition = LabelGeometry.CrownPosition(nameBounds, size, gap, offsetY);
    }

    /// Speaker icon left of the name (or crown) while the game's audio indicator is shown.
    private void UpdateSpeakerIcon(float nameSize, bool showName, Rect nameBounds)
    {
        Image audioImg = VanillaNames.GetAudioImage(_character);
        Sprite sprite = showName && audioImg != null && audioImg.enabled
            ? VanillaNames.ResolveSpeakerSprite(_character,
                _speakerImage != null ? _speakerImage.sprite : null,
                ref _speakerTimeout)
            : null;

        if (sprite == null)
        {
            if (_speakerObj != null && _speakerObj.activeSelf) _speakerObj.SetActive(false);
            return;
        }

        if (_speakerImage == null)
        {
            _speakerObj = new GameObject("SpeakerIcon", typeof(RectTransform));
            _speakerObj.transform.SetParent(_mainText.rectTransform, false);
            _speakerObj.layer = 5;

            _speakerImage = _speakerObj.AddComponent<Image>();
            _speakerImage.raycastTarget = false;
            _speakerImage.preserveAspect = true;

            RectTransform rt = _speakerImage.rectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.localScale = Vector3.one;
        }

        if (!_speakerObj.activeSelf) _speakerObj.SetActive(true);

        _speakerImage.sprite = sprite;
        _speakerImage.color = audioImg.color;

        float targetPixelSize;
        float pixelSize = VanillaNames.GetAudioImagePixelSize(_character);
        float canvasScale = _speakerImage.rectTransform.lossyScale.y;
        float unitRatio = VanillaNames.GetNameSizeRatio(_character);
        if (pixelSize > 0.01f && canvasScale > 0.0001f)
        {
            targetPixelSize = (pixelSize / canvasScale) * unitRatio;
        }
        else
        {
            targetPixelSize = nameSize * Configuration.HostCrownSizeRatio;
        }

        Vector2 size = new Vector2(targetPixelSize * (sprite.rect.width / sprite.rect.height), targetPixelSize);

        float gap = Configuration.ResolveHostCrownGap() * unitRatio;
        float nameLeft = nameBounds.xMin;
        // When the crown is shown, the icon goes left of the crown's left edge instead of the
        // name's, with the gap forced positive.
        if (_crownObj != null && _crownObj.activeInHierarchy)
        {
            // Left edge of the crown = its centre x minus half its width.
            nameLeft = _crownImage.rectTransform.localPosition.x - _crownImage.rectTransform.sizeDelta.x * 0.5f;
            gap = Mathf.Abs(gap);
        }

        float offsetY = Configuration.ResolveHostCrownOffsetY() * unitRatio;

        RectTransform speakerRt = _speakerImage.rectTransform;
        speakerRt.sizeDelta = size;
        // Centres the icon one gap plus half its width left of that edge, level with the name's
        // centre plus the offset.
        speakerRt.localPosition = new Vector3(nameLeft - gap - size.x * 0.5f, nameBounds.center.y + offsetY, 0f);
    }

    public void SetVisible(bool visible)
    {
        if (!visible) IsNameVisible = false;
        if (_rootObj == null) return;

        // Reactivation re-arms the warmup so the layout is refitted before the first visible
        // frame.
        if (visible && !_rootObj.activeSelf)
        {
            _layoutWarmupPasses = LayoutWarmupPasses;  // re-fit before first paint
        }
        if (_rootObj.activeSelf != visible) _rootObj.SetActive(visible);
    }

    /// <summary>
    /// Disposes the text style; destroying the root also removes the text and both icons, since
    /// they are its descendants.
    /// </summary>
    public void Destroy()
    {
        _nameStyle.Dispose();
        if (_rootObj != null) UnityEngine.Object.Destroy(_rootObj);
    }
}
