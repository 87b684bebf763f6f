/*
 * Maps each character to the game's HUD name slot and exposes that slot's baseline size,
 * visibility, screen anchor, host-star and speaker data. Slots and IsLookedAt components are
 * cached by the character GameObject's instance ID, and cached slots are checked again against
 * characterInteractable.character before reuse. Visibility requests and first-ready frames come
 * from the VanillaNameSuppressor postfixes and are keyed by the PlayerName instance ID. Font sizes
 * go through VanillaNameSuppressor.GetOriginalFontSize, so measurements reflect the baseline
 * rather than sizes rescaled in compatibility mode. Clear empties every cache.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterPlayerDistance
{
    // After PlayerNames.Awake clears a HUD slot, characterInteractable still
    // references its character.
    public static class VanillaNames
    {
        /// <summary>
        /// Character GameObject instance ID to HUD slot; ResolveSlot checks entries again before
        /// returning them.
        /// </summary>
        private readonly static Dictionary<int, PlayerName> _slots =
            new Dictionary<int, PlayerName>();

        /// <summary>
        /// Character GameObject instance ID to its IsLookedAt component.
        /// </summary>
        private readonly static Dictionary<int, IsLookedAt> _lookedAt =
            new Dictionary<int, IsLookedAt>();

        /// <summary>
        /// Last visibility the game requested for each PlayerName, keyed by its instance ID.
        /// </summary>
        private readonly static Dictionary<int, bool> _requestedVisibility =
            new Dictionary<int, bool>();

        /// <summary>
        /// Frame in which a PlayerName first had non-blank text; TryGetNameAnchor waits until a
        /// later frame.
        /// </summary>
        private readonly static Dictionary<int, int> _firstReadyFrames =
            new Dictionary<int, int>();

        /// <summary>
        /// PlayerNames whose first full mesh rebuild has already been done in TryGetNameAnchor.
        /// </summary>
        private readonly static HashSet<int> _anchorReady =
            new HashSet<int>();

        public static int ResolvedSlotCount => _slots.Count;

        /// <summary>
        /// Also resets the host-star lookup, so the next request searches the labels again.
        /// </summary>
        public static void Clear()
        {
            _slots.Clear();
            _lookedAt.Clear();
            _requestedVisibility.Clear();
            _firstReadyFrames.Clear();
            _anchorReady.Clear();
            _hostStarImage = null;
            _hostStarProbed = false;
        }

        /// <summary>
        /// Returns 0 when there is no slot, no CanvasGroup, or an inactive slot object; otherwise
        /// the slot's alpha clamped to 0..1.
        /// </summary>
        public static float GetAlpha(Character character)
        {
            PlayerName pn = ResolveSlot(character);
            if (pn == null || pn.group == null)
                return 0f;

            if (!pn.gameObject.activeSelf)
                return 0f;

            return Mathf.Clamp01(pn.group.alpha);
        }

        /// <summary>
        /// Visibility is overwritten on every call, but the ready frame is stored only once: the
        /// first call that sees non-blank text.
        /// </summary>
        internal static void RecordRequestedVisibility(PlayerName name, bool visible)
        {
            int instanceId = name.GetInstanceID();
            _requestedVisibility[instanceId] = visible;
            if (_firstReadyFrames.ContainsKey(instanceId))
                return;

            TextMeshProUGUI text = name.text;
            if (text != null && !string.IsNullOrWhiteSpace(text.text))
                _firstReadyFrames[instanceId] = Time.frameCount;
        }

        internal static void RecordDisabledVisibility(PlayerName name)
        {
            _requestedVisibility[name.GetInstanceID()] = false;
        }

        /// <summary>
        /// Returns false when there is no active IsLookedAt or no main camera. Near means the
        /// camera is within visibleDistance. Visible stays false when no request has been recorded.
        /// </summary>
        internal static bool TryGetNearState(Character character, out bool near, out bool visible)
        {
            near = false;
            visible = false;
            IsLookedAt lookedAt = ResolveLookedAt(character);
            if (lookedAt == null || !lookedAt.isActiveAndEnabled || MainCamera.instance == null)
                return false;
            near = Vector3.Distance(
                MainCamera.instance.transform.position,
                lookedAt.transform.position) < lookedAt.visibleDistance;

            PlayerName name = ResolveSlot(character);
            if (name != null)
                _requestedVisibility.TryGetValue(name.GetInstanceID(), out visible);
            return true;
        }

        public static Transform GetNamePos(Character character)
        {
            IsLookedAt lookedAt = ResolveLookedAt(character);
            return lookedAt != null ? lookedAt.playerNamePos : null;
        }

        /// <summary>
        /// A destroyed cached component fails the null check and is searched for again. A miss is
        /// not cached, so later calls keep retrying.
        /// </summary>
        private static IsLookedAt ResolveLookedAt(Character character)
        {
            if (character == null)
                return null;
            int instanceId = character.gameObject.GetInstanceID();
            if (_lookedAt.TryGetValue(instanceId, out IsLookedAt cached) && cached != null)
                return cached;
            IsLookedAt found = character.GetComponentInChildren<IsLookedAt>(true);
            if (found != null)
                _lookedAt[instanceId] = found;
            return found;
        }

        // For spacing calculations that must match vanilla. Returns 0 if
        // not extracted yet — callers should fall back to percentages.
        public static float GetNamePixelSize(Character character)
        {
            PlayerName pn = ResolveSlot(character);
            TextMeshProUGUI text = pn != null ? pn.text : null;
            if (text == null)
                return 0f;

            float fontSize = EffectiveOriginalFontSize(text);
            if (fontSize <= 0f)
                return 0f;

            // For example, a baseline font size of 24 at a lossy y of 0.5 gives 12 pixels.
            return fontSize * text.rectTransform.lossyScale.y;
        }

        // Vanilla still sizes text of slots that aren't in the scene yet, so
        // the template line height is the first live number available. Only
        // used until one of the character's own slots has extracted.
        public static float GetTemplateNamePixelSize()
        {
            // Takes the first label with a positive live font size. Its baseline size (or live
            // size before capture) times its lossy y is the result.
            UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            PlayerName[] labels = names != null ? names.playerNameText : null;
            if (labels == null)
                return 0f;
            for (int i = 0; i < labels.Length; i++)
            {
                TextMeshProUGUI text = labels[i] != null ? labels[i].text : null;
                if (text == null || text.fontSize <= 0f)
                    continue;
                float fontSize = EffectiveOriginalFontSize(text);
                if (fontSize > 0f)
                    return fontSize * text.rectTransform.lossyScale.y;
            }
            return 0f;
        }

        /// <summary>
        /// Baseline size once captured, otherwise the text's current fontSize.
        /// </summary>
        private static float EffectiveOriginalFontSize(TextMeshProUGUI t)
        {
            if (t == null)
                return 0f;
            return VanillaNameSuppressor.GetOriginalFontSize(t.GetInstanceID(), t.fontSize);
        }

        public static float ResolveNameFontSize(Character character, float outputScale)
        {
            // With no text, 0 pixels and a lossy y of 1 are passed on, leaving the fallback to
            // Configuration.ResolveNameFontSize.
            TextMeshProUGUI text = GetNameText(character);
            float lossyY = text != null ? Mathf.Abs(text.rectTransform.lossyScale.y) : 1f;
            return Configuration.ResolveNameFontSize(
                text != null ? EffectiveOriginalFontSize(text) * lossyY : 0f, outputScale, lossyY);
        }

        public static float GetNameSizeRatio(Character character)
        {
            TextMeshProUGUI text = GetNameText(character);
            // Uses 16 when no text exists. If the offset maps 16 to 20, the ratio is 1.25. A
            // non-positive original gives 1.
            float original = text != null ? EffectiveOriginalFontSize(text) : 16f;
            if (original <= 0f)
                return 1f;

            return Configuration.ApplyNameFontSizeOffset(original) / original;
        }

        /// <summary>
        /// Falls back to the first label that has text, which may belong to another character or to
        /// none.
        /// </summary>
        public static TextMeshProUGUI GetNameText(Character character = null)
        {
            PlayerName pn = ResolveSlot(character);
            if (pn != null && pn.text != null)
                return pn.text;

            UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            PlayerName[] labels = names != null ? names.playerNameText : null;
            if (labels == null)
                return null;

            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i] != null && labels[i].text != null)
                    return labels[i].text;
            }

            return null;
        }

        public static bool TryGetNameAnchor(
            Character character,
            Camera camera,
            bool preferBaseline,
            out Vector3 screenAnchor,
            out bool usesBaseline)
        {
            screenAnchor = Vector3.zero;
            usesBaseline = false;
            PlayerName pn = ResolveSlot(character);
            TextMeshProUGUI text = pn != null ? pn.text : null;
            if (text == null)
                return false;

            int instanceId = pn.GetInstanceID();
            // No anchor until a frame after the one in which the text first appeared, and none
            // while the text is blank.
            if (!_firstReadyFrames.TryGetValue(instanceId, out int firstReadyFrame) ||
                Time.frameCount <= firstReadyFrame ||
                string.IsNullOrWhiteSpace(text.text))
            {
                return false;
            }

            // The first measurement forces a full reparse; later ones rebuild only when TMP
            // reports changed properties.
            bool firstMeasurement = !_anchorReady.Contains(instanceId);
            if (firstMeasurement || text.havePropertiesChanged)
                text.ForceMeshUpdate(true, firstMeasurement);

            RectTransform textRect = text.rectTransform;
            if (!LabelGeometry.TryGetFirstLine(text.textInfo, out Rect line, out float baselineOffset))
                return false;
            _anchorReady.Add(instanceId);

            // Preserve the exact local ink bounds. Some fonts draw outside the
            // layout height; clamping to the line rectangle turns extreme
            // faceDilate back up into a visible dark outline.
            usesBaseline = preferBaseline;
            // Point on the first line (baseline or otherwise, as the caller prefers) in text-local
            // coordinates.
            Vector3 point = LabelGeometry.AlignmentPoint(line, baselineOffset, usesBaseline);
            Canvas canvas = text.canvas;
            // Screen-space overlay canvases project with a null camera; other render modes use the
            // canvas camera.
            Camera uiCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            Vector2 textScreen = RectTransformUtility.WorldToScreenPoint(uiCamera, textRect.TransformPoint(point));

            Transform namePos = GetNamePos(character);
            if (namePos != null && camera != null)
            {
                Vector2 textPivot = RectTransformUtility.WorldToScreenPoint(
                    uiCamera,
                    pn.transform.position);
                // Adds the label's offset from its slot pivot, in UI screen space, to the name
                // position projected by the caller's camera, so the anchor follows the world point
                // rather than the game's label placement.
                screenAnchor = camera.WorldToScreenPoint(namePos.position) +
                    (Vector3)(textScreen - textPivot);
            }
            else
            {
                screenAnchor = textScreen;
            }
            // Depth is dropped, so callers get a flat screen position.
            screenAnchor.z = 0f;
            return true;
        }

        /// <summary>
        /// Cached host-star Image with a sprite, shared by every caller of the host-star getters.
        /// </summary>
        private static Image _hostStarImage;
        private static bool _hostStarProbed;

        /// <summary>
        /// Searches the labels for the first host-star Image (on the object or a child) that has a
        /// sprite. Until one is found, nothing is cached and each call searches again.
        /// </summary>
        private static Image ResolveHostStarImage()
        {
            if (_hostStarImage != null)
                return _hostStarImage;
            if (_hostStarProbed && _hostStarImage == null)
                return null;

            UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            PlayerName[] labels = names != null ? names.playerNameText : null;
            if (labels == null)
                return null;

            for (int i = 0; i < labels.Length; i++)
            {
                GameObject star = labels[i] != null ? labels[i].hostStar : null;
                if (star == null)
                    continue;
                Image img = star.GetComponent<Image>();
                if (img == null)
                    img = star.GetComponentInChildren<Image>(true);
                if (img == null || img.sprite == null)
                    continue;

                _hostStarImage = img;
                _hostStarProbed = true;
                return img;
            }
            return null;
        }

        public static Sprite GetHostStarSprite()
        {
            Image img = ResolveHostStarImage();
            return img != null ? img.sprite : null;
        }

        public static float GetHostStarPixelSize()
        {
            Image img = ResolveHostStarImage();
            if (img == null)
                return 0f;

            // Divides out any compatibility-mode crown scaling, so the size matches the crown's
            // unscaled size.
            return VanillaNameSuppressor.GetOriginalCrownPixelSize(img);
        }

        public static Color GetHostStarColor()
        {
            Image img = ResolveHostStarImage();
            // Defaults to white when no star image exists.
            return img != null ? img.color : Color.white;
        }

        public static Image GetAudioImage(Character character)
        {
            PlayerName pn = ResolveSlot(character);
            return pn != null ? pn.audioImage : null;
        }

        // Vanilla height * the live name-canvas lossyScale, like the host
        // star — the speaker indicator scales with the name it accompanies.
        public static float GetAudioImagePixelSize(Character character)
        {
            Image img = GetAudioImage(character);
            if (img == null)
                return 0f;
            RectTransform rt = img.rectTransform;
            // Rect height times the absolute lossy y; for example, 16 × 1.5 gives 24 pixels.
            return rt.rect.height * Mathf.Abs(rt.lossyScale.y);
        }

        // PlayerNames.LateUpdate's speaker logic, with its own timeout field:
        // vanilla keeps the value in PlayerName.audioImageTimer and never
        // resets it, so it can only ever show once per slot.
        public static Sprite ResolveSpeakerSprite(Character character, Sprite current, ref float timeout)
        {
            // Returns null when there is no slot or no sprite list. A user whose audio level is 0
            // gets the muted sprite first.
            PlayerName pn = ResolveSlot(character);
            UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            Sprite[] sprites = names != null ? names.audioSprites : null;
            if (pn == null || sprites == null || sprites.Length == 0)
                return null;

            if (TryGetSpeakerUserId(character, out string userId) && AudioLevels.GetPlayerLevel(userId) == 0f)
                return names.mutedAudioSprite;

            // Amplitude stays 0 when there is no IsLookedAt or mouth, which falls through to the
            // silent path.
            int amplitude = 0;
            IsLookedAt lookAt = ResolveLookedAt(character);
            if (lookAt != null && lookAt.mouth != null)
                amplitude = lookAt.mouth.amplitudeIndex;

            if (amplitude > 0)
            {
                // Each loud frame restarts the timeout at its maximum, so the sprite lingers for
                // that long after speech stops.
                timeout = names.audioImageTimeoutMax;
                // times 2, like the vanilla voice-low bucketing
                return sprites[Mathf.Clamp(amplitude * 2, 0, sprites.Length - 1)];
            }

            // When silent, the current sprite is kept until the timeout runs out, then sprites[0]
            // is shown. With no current sprite, sprites[0] is shown at once.
            timeout -= Time.deltaTime;
            return timeout > 0f && current != null ? current : sprites[0];
        }

        /// <summary>
        /// Reads the owner's UserID custom property. A missing, non-string, empty or "0" value
        /// yields false.
        /// </summary>
        private static bool TryGetSpeakerUserId(Character character, out string userId)
        {
            userId = null;
            PhotonView photonView = character != null ? character.photonView : null;
            Player owner = photonView != null ? photonView.Owner : null;
            Hashtable properties = owner?.CustomProperties;
            if (properties == null || !properties.TryGetValue("UserID", out object value))
                return false;
            userId = value as string;
            return !string.IsNullOrEmpty(userId) && userId != "0";
        }

        /// <summary>
        /// True only when the character's PhotonView owner is the master client.
        /// </summary>
        public static bool IsHost(Character character)
        {
            if (character == null)
                return false;
            var photonView = character.photonView;
            return photonView != null && photonView.Owner != null && photonView.Owner.IsMasterClient;
        }

        public static bool IsStruggling(Character character)
        {
            if (character == null)
                return false;
            CharacterAfflictions afflictions = character.refs?.afflictions;
            return afflictions != null && afflictions.isStruggling;
        }

        /// <summary>
        /// A cached slot is reused only while its interactable still points at this character;
        /// otherwise it is dropped and all labels are searched again. Labels are matched by
        /// characterInteractable.character, and the first match is cached.
        /// </summary>
        private static PlayerName ResolveSlot(Character character)
        {
            if (character == null)
                return null;

            int instanceId = character.gameObject.GetInstanceID();
            if (_slots.TryGetValue(instanceId, out PlayerName cached))
            {
                if (cached != null && cached.characterInteractable != null &&
                    cached.characterInteractable.character == character)
                {
                    return cached;
                }
                _slots.Remove(instanceId);
            }

            UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            PlayerName[] labels = names != null ? names.playerNameText : null;
            if (labels == null)
                return null;

            for (int i = 0; i < labels.Length; i++)
            {
                PlayerName pn = labels[i];
                if (pn == null)
                    continue;
                CharacterInteractible interactable = pn.characterInteractable;
                if (interactable == null || interactable.character == null || interactable.character != character)
                    continue;
                _slots[instanceId] = pn;
                return pn;
            }

            return null;
        }
    }
}
