/*
 * Draws status markers for other players who are passed out or recently dead, and for registered
 * fake targets, on a screen-space overlay canvas. LateUpdate drives each frame. It prunes states
 * whose characters or owners are gone, then calls UpdateState for each remote non-bot player and
 * UpdateFakeState for each fake target. Both of those feed UpdateLabel, a marker above the target
 * while it is on screen, and UpdateEdge, a marker pinned to the screen border while it is off
 * screen. Each target has a State object holding its lazily built UI objects, fade and breathing
 * phase, cached strings and dead-marker timing. Icon sprites and the ring texture are built once
 * in the constructor and shared by every view; Dispose destroys them together with the canvas and
 * all views.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace BetterPlayerDistance
{
    public sealed class DownedManager
    {
        /// <summary>
        /// Matches any run from '&lt;' to the next '&gt;', so a name such as
        /// "&lt;color=red&gt;Scout&lt;/color&gt;" becomes "Scout" before it is truncated for the
        /// edge marker.
        /// </summary>
        private static readonly Regex RichTextRegex = new Regex("<[^>]*>", RegexOptions.Compiled);

        /// <summary>
        /// Eight unit offsets: the four sides, then the four diagonals. CreateText makes one shadow
        /// copy per offset and ApplyTextStyle moves each copy by offset times ShadowSpread, which
        /// draws an outline around the main text. The length of this array fixes how many shadows
        /// every text gets.
        /// </summary>
        private static readonly Vector2[] ShadowOffsets = new Vector2[]
        {
            new Vector2(0f, 1f),
            new Vector2(0f, -1f),
            new Vector2(-1f, 0f),
            new Vector2(1f, 0f),
            new Vector2(-1f, 1f),
            new Vector2(1f, 1f),
            new Vector2(-1f, -1f),
            new Vector2(1f, -1f),
        };

        /// <summary>
        /// Per-target data shared by real players and fake targets. Real states set Character. Fake
        /// states set IsFake, Owner, Target, DisplayName and the Fake* fields. The UI references
        /// stay null until CreateViews runs.
        /// </summary>
        private sealed class State
        {
            public Character Character;
            public GameObject LabelRoot;
            public GameObject EdgeRoot;
            public Image LabelRing;
            public Image LabelFace;
            public RectTransform LabelIcon;
            public RectTransform EdgeIcon;

            /// <summary>
            /// Fade is the 0..1 group alpha applied to both roots and moved by FadeDuration.
            /// BreathPhase accumulates scaled time for BreathAlpha.
            /// </summary>
            public CanvasGroup LabelGroup;
            public CanvasGroup EdgeGroup;
            public float Fade;
            public float BreathPhase;

            public Image EdgeRing;
            public Image EdgeFace;
            public TextMeshProUGUI LabelText;
            public TextMeshProUGUI EdgeName;
            public TextMeshProUGUI EdgeMarker;
            public float LastUpdate;
            /// <summary>
            /// Unscaled time until which a dead target still shows its dead marker. WasDead holds
            /// last frame's dead flag, so the deadline is set only on the alive-to-dead transition.
            /// </summary>
            public float DeadUntil;
            public bool WasDead;
            /// <summary>
            /// Sampled every frame while the player is alive. When death is detected, it becomes
            /// DeathPosition, so the dead marker stays where the player last stood.
            /// </summary>
            public Vector3 LastAlivePosition;
            public bool HasLastAlivePosition;
            public Vector3 DeathPosition;
            /// <summary>
            /// Last death-timer value shown. It is used to hold off small backward jumps and is
            /// reset to 0 whenever a real player's marker is hidden.
            /// </summary>
            public float ShownTimer;
            public bool IsFake;
            public GameObject Owner;
            public Transform Target;
            public Transform NamePos;
            public string DisplayName;
            public Color FakeColor;
            /// <summary>
            /// FakeTimer runs from 0 to 1 at FakeRate per second. Reaching 1 sets FakeDead.
            /// </summary>
            public float FakeRate;
            public float FakeTimer;
            public bool FakeDead;
            /// <summary>
            /// These initial lists are replaced by the lists CreateText returns when CreateViews
            /// runs.
            /// </summary>
            public List<TextMeshProUGUI> LabelShadows = new List<TextMeshProUGUI>();
            public List<TextMeshProUGUI> EdgeShadows = new List<TextMeshProUGUI>();
            public List<TextMeshProUGUI> EdgeMarkerShadows = new List<TextMeshProUGUI>();
            // cached display strings to skip TMP layout when unchanged
            public string LabelTextCache;
            public string EdgeMarkerCache;
            public string EdgeNameCache;
        }

        /// <summary>
        /// Real players keyed by Character, fake targets in a plain list. _seen and _stale are
        /// scratch collections cleared and refilled inside LateUpdate.
        /// </summary>
        private readonly Dictionary<Character, State> _states = new Dictionary<Character, State>();
        private readonly List<State> _fakeStates = new List<State>();
        private readonly HashSet<Character> _seen = new HashSet<Character>();
        private readonly List<Character> _stale = new List<Character>();

        private Canvas _canvas;
        private Camera _camera;
        /// <summary>
        /// CreateTextures writes DownedIcons.Downed.Length and DownedIcons.Dead.Length entries, so
        /// these arrays must be at least that long. GetStatusSprite clamps indices to these
        /// lengths.
        /// </summary>
        private readonly Texture2D[] _downedTextures = new Texture2D[5];
        private readonly Texture2D[] _deadTextures = new Texture2D[3];
        private readonly Sprite[] _downedSprites = new Sprite[5];
        private readonly Sprite[] _deadSprites = new Sprite[3];
        private Texture2D _ringTexture;
        private Sprite _ringSprite;
        /// <summary>
        /// Ratio of the downed icon's silhouette radius to RingTexInner, measured in
        /// CreateRingTexture. It is 1.5 only until that runs.
        /// </summary>
        private float _ringScale = 1.5f;
        /// <summary>
        /// Inner radius of the ring, in texels of the 128×128 ring texture.
        /// </summary>
        private const float RingTexInner = 40f;
        /// <summary>
        /// Width last drawn into the ring texture. LateUpdate compares it with the configured width
        /// to decide when to redraw.
        /// </summary>
        private float _ringWidthApplied = -1f;
        /// <summary>
        /// Seconds for Fade to go fully from 0 to 1 or from 1 to 0.
        /// </summary>
        private const float FadeDuration = 0.6f;
        /// <summary>
        /// Full countdown length used for fake targets, and as the fallback when a reported rate is
        /// near zero: a rate of 1/60 per second.
        /// </summary>
        private const float DownedTotalSeconds = 60f;

        private static float DeadMarkerDuration => Configuration.FixedDownedDeadMarkerDuration;


        /// <summary>
        /// The canvas may fail to appear here if the GUI manager object is not yet in the scene;
        /// LateUpdate retries. Textures are always built.
        /// </summary>
        public DownedManager()
        {
            CreateCanvas();
            CreateTextures();
        }

        /// <summary>
        /// Destroys every view of real and fake states, then the canvas, then the icon and ring
        /// sprites and textures. Both icon loops index the texture arrays with the sprite arrays'
        /// lengths, which match.
        /// </summary>
        public void Dispose()
        {
            foreach (State state in _states.Values)
            {
                if (state.LabelRoot != null)
                {
                    UnityEngine.Object.Destroy(state.LabelRoot);
                }

                if (state.EdgeRoot != null)
                {
                    UnityEngine.Object.Destroy(state.EdgeRoot);
                }
            }

            _states.Clear();

            foreach (State state in _fakeStates)
            {
                if (state.LabelRoot != null)
                {
                    UnityEngine.Object.Destroy(state.LabelRoot);
                }

                if (state.EdgeRoot != null)
                {
                    UnityEngine.Object.Destroy(state.EdgeRoot);
                }
            }

            _fakeStates.Clear();

            if (_canvas != null)
            {
                UnityEngine.Object.Destroy(_canvas.gameObject);
            }

            for (int i = 0; i < _downedSprites.Length; i++)
            {
                if (_downedSprites[i] != null)
                {
                    UnityEngine.Object.Destroy(_downedSprites[i]);
                }

                if (_downedTextures[i] != null)
                {
                    UnityEngine.Object.Destroy(_downedTextures[i]);
                }
            }

            for (int i = 0; i < _deadSprites.Length; i++)
            {
                if (_deadSprites[i] != null)
                {
                    UnityEngine.Object.Destroy(_deadSprites[i]);
                }

                if (_deadTextures[i] != null)
                {
                    UnityEngine.Object.Destroy(_deadTextures[i]);
                }
            }

            if (_ringSprite != null) UnityEngine.Object.Destroy(_ringSprite);
            if (_ringTexture != null) UnityEngine.Object.Destroy(_ringTexture);
        }

        public void LateUpdate()
        {
            // config entries may be missing - stay safe
            if (Configuration.EnableDownedLabel == null || Configuration.EnableDownedEdgeIndicator == null)
            {
                return;
            }

            if (!Configuration.EnableDownedLabel.Value &&
                !Configuration.EnableDownedEdgeIndicator.Value)
            {
                // With both features off, markers fade out but states are kept, so turning a
                // feature back on reuses them.
                HideAll();
                return;
            }

            // This first pruning pass runs before any early return, so views of characters that
            // left the list are destroyed even when nothing else is updated this frame.
            List<Character> characters = Character.AllCharacters;
            _stale.Clear();

            foreach (KeyValuePair<Character, State> entry in _states)
            {
                if (entry.Key == null || characters == null || !characters.Contains(entry.Key))
                {
                    _stale.Add(entry.Key);
                }
            }

            foreach (Character character in _stale)
            {
                RemoveState(character);
            }

            // Iterates backwards because RemoveFakeState removes from the same list.
            for (int i = _fakeStates.Count - 1; i >= 0; i--)
            {
                if (_fakeStates[i].Owner == null)
                {
                    RemoveFakeState(_fakeStates[i]);
                }
            }

            // Looks for any character that is neither the local one nor a bot. The method returns
            // early only when there is no such player and no state is left to fade.
            bool hasOtherPlayer = false;

            if (characters != null)
            {
                foreach (Character candidate in characters)
                {
                    if (candidate != null &&
                        candidate != Character.localCharacter &&
                        !candidate.isBot)
                    {
                        hasOtherPlayer = true;
                        break;
                    }
                }
            }

            if (!hasOtherPlayer && _states.Count == 0 && _fakeStates.Count == 0)
            {
                return;
            }

            if (_canvas == null)
            {
                // Retries canvas creation, since the constructor's attempt returns without a
                // canvas when the GUI manager is missing.
                CreateCanvas();
            }

            _camera = CameraCache.Current;

            if (_camera == null || _canvas == null)
            {
                return;
            }

            // Redraws the shared ring texture only when the configured width differs from the one
            // last drawn. Every view uses the same sprite, so all rings change together.
            if (Configuration.DownedRingWidth != null &&
                !Mathf.Approximately(Configuration.DownedRingWidth.Value, _ringWidthApplied))
            {
                RebuildRing();
            }

            _seen.Clear();

            // Only remote non-bot players reach UpdateState. GetState creates their state on first
            // sight.
            for (int i = 0; characters != null && i < characters.Count; i++)
            {
                Character character = characters[i];

                if (character == null ||
                    character == Character.localCharacter ||
                    character.isBot)
                {
                    continue;
                }

                _seen.Add(character);
                UpdateState(GetState(character));
            }

            // Second pass: any state not visited above, including ones for the local player or
            // bots, is destroyed immediately, without a fade.
            _stale.Clear();

            foreach (KeyValuePair<Character, State> entry in _states)
            {
                if (!_seen.Contains(entry.Key) || entry.Key == null)
                {
                    _stale.Add(entry.Key);
                }
            }

            foreach (Character character in _stale)
            {
                RemoveState(character);
            }

            // Fake targets are updated after real players. Ones whose owner object was destroyed
            // are removed in the same reverse walk.
            for (int i = _fakeStates.Count - 1; i >= 0; i--)
            {
                State state = _fakeStates[i];

                if (state.Owner == null)
                {
                    RemoveFakeState(state);
                }
                else
                {
                    UpdateFakeState(state);
                }
            }
        }

        /// <summary>
        /// Adds a countdown marker bound to an arbitrary transform. It starts at FakeTimer 0 and
        /// reaches 1 after DownedTotalSeconds. Calls with a null owner or target are ignored.
        /// Repeated calls for the same owner add separate entries.
        /// </summary>
        public void RegisterFakeTarget(
            GameObject owner,
            Transform target,
            string displayName,
            Color color)
        {
            if (owner == null || target == null)
            {
                return;
            }

            State fake = new State
            {
                IsFake = true,
                Owner = owner,
                Target = target,
                DisplayName = displayName,
                FakeColor = color,
                FakeRate = 1f / DownedTotalSeconds,
                LastUpdate = Time.unscaledTime
            };

            // Without the canvas, LateUpdate makes the views once it exists.
            if (_canvas != null)
            {
                CreateViews(fake);
            }

            _fakeStates.Add(fake);
        }

        /// <summary>
        /// Switches every fake target to its dead marker for DeadMarkerDuration from now. The
        /// entries stay in the list and are hidden once the deadline passes.
        /// </summary>
        public void MarkAllFakeTargetsDead()
        {
            float now = Time.unscaledTime;

            foreach (State state in _fakeStates)
            {
                state.FakeDead = true;
                state.DeadUntil = now + DeadMarkerDuration;
            }
        }

        /// <summary>
        /// Destroys fake views at once, with no fade, and forgets all fake targets.
        /// </summary>
        public void ClearFakeTargets()
        {
            foreach (State state in _fakeStates)
            {
                if (state.LabelRoot != null)
                {
                    UnityEngine.Object.Destroy(state.LabelRoot);
                }

                if (state.EdgeRoot != null)
                {
                    UnityEngine.Object.Destroy(state.EdgeRoot);
                }
            }

            _fakeStates.Clear();
        }

        /// <summary>
        /// Creates the state lazily with no UI objects; EnsureViews builds them the first time the
        /// target must be shown.
        /// </summary>
        private State GetState(Character character)
        {
            if (_states.TryGetValue(character, out State state))
            {
                return state;
            }

            state = new State
            {
                Character = character,
                LastUpdate = Time.unscaledTime
            };

            _states.Add(character, state);
            return state;
        }

        /// <summary>
        /// Decides each frame whether a real player is downed, recently dead or neither, picks the
        /// world point and text, then hands them to UpdateLabel and UpdateEdge. Neither case fades
        /// the views out through Hide.
        /// </summary>
        private void UpdateState(State state)
        {
            Character character = state.Character;

            if (character == null || character.data == null)
            {
                Hide(state);
                return;
            }

            float now = Time.unscaledTime;

            state.LastUpdate = now;

            bool dead = character.data.dead;

            // Runs only on the first dead frame. If no alive position was ever recorded, the
            // current target position is used as the death spot.
            if (dead && !state.WasDead)
            {
                state.DeadUntil = now + DeadMarkerDuration;
                state.DeathPosition = state.HasLastAlivePosition
                    ? state.LastAlivePosition
                    : GetTarget(state, character).position;
            }

            state.WasDead = dead;

            // Dead takes priority: a dead player is never treated as downed. The dead marker shows
            // only until DeadUntil.
            bool downed = !dead && character.data.fullyPassedOut;
            bool recentlyDead = dead && now <= state.DeadUntil;

            // remember where the player was last alive so the dead marker stays there
            if (!dead)
            {
                Transform aliveProbe = GetTarget(state, character);

                if (aliveProbe != null)
                {
                    state.LastAlivePosition = aliveProbe.position;
                    state.HasLastAlivePosition = true;
                }
            }

            // Resetting ShownTimer here means the next downing starts with no held value.
            if (!downed && !recentlyDead)
            {
                state.ShownTimer = 0;
                Hide(state);
                return;
            }

            // The timer is treated as the fraction already elapsed toward death. 1 - timer is the
            // remaining share used for breathing speed and the percent text.
            float timer = DeathTimerSync.GetTimer(
                character,
                Mathf.Clamp01(character.data.deathTimer));
            float rate = DeathTimerSync.GetRate(character);

            // small backward jumps are ignored so the shown timer never jumps back
            if (timer < state.ShownTimer && state.ShownTimer - timer < 0.2f)
            {
                timer = state.ShownTimer;
            }

            // Example: with ShownTimer 0.50, a reading of 0.40 is 0.10 lower, under 0.2, so 0.50
            // is kept; a reading of 0.20 is 0.30 lower and is taken as is.
            state.ShownTimer = timer;

            // Carried status is checked only while not dead. A carried player gets no edge marker.
            bool carried = !recentlyDead && IsCarried(character);

            // A dead marker stays at DeathPosition, while a downed one follows the live target
            // transform.
            Vector3 worldPos = recentlyDead
                ? state.DeathPosition
                : GetTarget(state, character).position;

            Color playerColor = GetPlayerColor(character);
            float alpha = BreathAlpha(state, 1f - timer);
            string text = recentlyDead
                ? Configuration.GetStatusText(true)
                : BuildCountdown(timer, rate);
            string percentText = recentlyDead ? null : BuildPercent(timer);
            // Views must exist before Fade, fonts and text are applied. Fade rises by 1/0.6 per
            // second, so a new marker reaches full opacity in 0.6 s.
            EnsureViews(state);
            state.Fade = Mathf.MoveTowards(
                state.Fade, 1f, Time.unscaledDeltaTime / FadeDuration);
            ApplyCurrentFont(state);

            string displayName = Tracking.ExtractDisplayName(character.name);

            // follow the vanilla name when the player is near and the name
            // is shown, so the state text moves with it
            Transform namePos = null;

            // The name anchor is used only when the player is alive, the near check passes, and
            // either the overlay shows the name or the vanilla name's alpha is above 0.01.
            // Otherwise namePos stays null and the label anchors 1.2 units above worldPos.
            if (!recentlyDead && _camera != null &&
                VanillaNames.TryGetNearState(character,
                    out bool near, out _) && near &&
                (Plugin.Overlay != null && Plugin.Overlay.IsNameShownFor(character.gameObject) ||
                 VanillaNames.GetAlpha(character) > 0.01f))
            {
                namePos = GetNamePos(state, character);
            }

            UpdateLabel(state, worldPos, displayName, playerColor,
                        recentlyDead, text, alpha, namePos);
            UpdateEdge(state, worldPos, displayName, playerColor,
                       recentlyDead, alpha, percentText, carried);
        }

        /// <summary>
        /// Same flow as UpdateState, but the countdown is simulated here: FakeTimer advances by
        /// real time since LastUpdate times FakeRate. Fake targets have no name anchor and are
        /// never carried.
        /// </summary>
        private void UpdateFakeState(State state)
        {
            if (state.Target == null)
            {
                Hide(state);
                return;
            }

            float now = Time.unscaledTime;
            // Elapsed time is floored at 0.001 s, so even two updates at the same timestamp
            // advance the timer slightly.
            float delta = Mathf.Max(0.001f, now - state.LastUpdate);

            if (!state.FakeDead)
            {
                // Example: at FakeRate 1/60, a 0.5 s gap adds about 0.0083, so the timer goes from
                // 0 to 1 in 60 s and then flips to dead.
                state.FakeTimer = Mathf.Min(
                    1f, state.FakeTimer + delta * state.FakeRate);

                if (state.FakeTimer >= 1f)
                {
                    state.FakeTimer = 1f;
                    state.FakeDead = true;
                    state.DeadUntil = now + DeadMarkerDuration;
                }
            }

            state.LastUpdate = now;

            bool recentlyDead = state.FakeDead && now <= state.DeadUntil;

            // After the dead marker expires, the target is faded out every frame but stays
            // registered.
            if (!recentlyDead && state.FakeDead)
            {
                Hide(state);
                return;
            }

            float alpha = BreathAlpha(state, 1f - state.FakeTimer);
            string text = recentlyDead
                ? Configuration.GetStatusText(true)
                : BuildCountdown(state.FakeTimer, state.FakeRate);
            string percentText = recentlyDead ? null : BuildPercent(state.FakeTimer);
            EnsureViews(state);
            state.Fade = Mathf.MoveTowards(
                state.Fade, 1f, Time.unscaledDeltaTime / FadeDuration);
            ApplyCurrentFont(state);

            UpdateLabel(state, state.Target.position, state.DisplayName,
                        state.FakeColor, recentlyDead, text, alpha, null);
            UpdateEdge(state, state.Target.position, state.DisplayName,
                       state.FakeColor, recentlyDead, alpha, percentText, carried: false);
        }

        /// <summary>
        /// Builds "percent% | seconds s". The seconds come from the floored percent, not the raw
        /// remainder. Example: timer 0.5 and rate 0.0625 per second give 50% and ceil(0.5 / 0.0625)
        /// = 8, so "50% | 8s". A rate at or below 0.0001 falls back to 1/60.
        /// </summary>
        private string BuildCountdown(float timer, float rate)
        {
            int percent = Mathf.FloorToInt(
                Mathf.Clamp01(1f - timer) * 100f);
            float effectiveRate = rate > 0.0001f ? rate : 1f / DownedTotalSeconds;
            int seconds = Mathf.CeilToInt(
                percent / 100f / effectiveRate);

            return $"{percent}% | {seconds}s";
        }

        /// <summary>
        /// Same floored remaining percent as BuildCountdown, without the seconds. Example: timer
        /// 0.333 gives floor(66.7) = "66%".
        /// </summary>
        private string BuildPercent(float timer)
        {
            int percent = Mathf.FloorToInt(
                Mathf.Clamp01(1f - timer) * 100f);
            return percent + "%";
        }

        /// <summary>
        /// Strips markup first, so maxLength counts visible characters. Example:
        /// "&lt;b&gt;LongDisplayName99&lt;/b&gt;" with 12 becomes "LongDisplayN". Null or empty
        /// gives an empty string.
        /// </summary>
        private static string TruncateName(string name, int maxLength)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            // display names can carry rich text - strip it so edge space
            // is spent on the name, not the markup
            string plain = RichTextRegex.Replace(name, string.Empty);

            if (plain.Length > maxLength)
            {
                return plain.Substring(0, maxLength);
            }

            return plain;
        }

        /// <summary>
        /// Picks from the dead or downed set by the configured index, clamped into range. Example:
        /// index 7 for dead clamps to 2; -1 clamps to 0.
        /// </summary>
        private Sprite GetStatusSprite(bool dead)
        {
            Sprite[] sprites = dead ? _deadSprites : _downedSprites;
            int index = Mathf.Clamp(
                Configuration.GetIconIndex(dead), 0, sprites.Length - 1);

            return sprites[index];
        }

        /// <summary>
        /// Places the on-screen label above the target or above the vanilla name, then sets icon,
        /// ring, text and shadows. The label is hidden outright, with no fade, when it is off
        /// screen or disabled.
        /// </summary>
        private void UpdateLabel(
            State state,
            Vector3 worldPos,
            string displayName,
            Color playerColor,
            bool dead,
            string text,
            float alpha,
            Transform namePos)
        {
            // Turning the label off deactivates it immediately rather than fading it.
            if (!Configuration.EnableDownedLabel.Value)
            {
                state.LabelRoot.SetActive(false);
                return;
            }

            bool attachedToName = namePos != null;
            // With no name transform, the anchor is 1.2 world units above the target point.
            Vector3 anchor = attachedToName
                ? namePos.position
                : worldPos + Vector3.up * 1.2f;

            Vector3 screenPos = _camera.WorldToScreenPoint(anchor);

            // when the overlay name is shown for this player, the text
            // shifts up by the name's distance height
            GameObject charObj = state.IsFake
                ? state.Owner
                : (state.Character != null
                    ? state.Character.gameObject
                    : null);

            // dead players get no height shift
            if (!dead && charObj != null &&
                Plugin.Overlay != null && Plugin.Overlay.IsNameShownFor(charObj))
            {
                // The shift is added in screen pixels after projection, so it is the same on
                // screen at any distance.
                screenPos.y += Configuration.ResolveNameDistanceHeight(
                    Plugin.Overlay.NameCanvasScale);
            }

            // Requires the point to be in front of the camera (z > 0) and inside the screen
            // rectangle after the height shift. Any other position hides the label at once.
            bool inFront =
                screenPos.z > 0f &&
                screenPos.x >= 0f &&
                screenPos.x <= Screen.width &&
                screenPos.y >= 0f &&
                screenPos.y <= Screen.height;

            state.LabelRoot.SetActive(inFront);

            if (!inFront)
            {
                return;
            }

            // Group alpha carries the fade in and out. The breathing alpha is applied separately
            // to each graphic's color, and the two multiply.
            state.LabelGroup.alpha = state.Fade;

            float labelFont = Configuration.DownedFontSize.Value;

            // follow vanilla name gap; otherwise estimate it from the name font sizes
            float gap;

            // With a name anchor, the configured gap is used, or 28 if that entry is absent.
            // Otherwise the gap is estimated as 0.7 times the name and distance font sizes added.
            // Example: 20 and 14 give 23.8.
            if (attachedToName)
            {
                gap = Configuration.DownedNearNameGap != null
                    ? Configuration.DownedNearNameGap.Value
                    : 28f;
            }
            else
            {
                float scale = _canvas != null ? _canvas.scaleFactor : 1f;
                float nameFont = VanillaNames.ResolveNameFontSize(null, scale);
                gap = (nameFont + Configuration.ResolveDistFontSize(nameFont)) * 0.7f;
            }

            // Lifts the label's center by the gap plus half a line, so the text's lower edge sits
            // about at the gap.
            state.LabelRoot.transform.position =
                screenPos + Vector3.up * (gap + labelFont * 0.5f);

            // without an icon, fall back to plain text with the status label
            bool showIcon = Configuration.IsIconDisplay(dead);

            state.LabelIcon.gameObject.SetActive(showIcon);

            // With an icon, the countdown or dead text stands alone. Without one, a dead label
            // shows only the dead status word, and a downed label prefixes the downed word to the
            // countdown.
            string labelText = showIcon
                ? text
                : (dead
                    ? Configuration.GetStatusText(true)
                    : Configuration.GetStatusText(false) + " " + text);
            string shadowText = labelText;

            // fake targets show their name unless the overlay already does
            bool showName = state.IsFake &&
                !string.IsNullOrEmpty(displayName) &&
                (Plugin.Overlay == null ||
                 !Plugin.Overlay.IsNameShownFor(state.Owner));

            if (showName)
            {
                labelText = displayName + "\n" + shadowText;
            }

            state.LabelText.fontSize = labelFont;

            // Text is assigned only when the string changes. The same flag drives the shadow
            // copies below, so the shadows never lag behind the main text.
            bool textChanged = labelText != state.LabelTextCache;
            if (textChanged)
            {
                state.LabelText.text = labelText;
                state.LabelTextCache = labelText;
            }

            if (showIcon)
            {
                // Only the status line is measured, so in two-line mode the icon still sits beside
                // the status line. Example: width 80 and icon size 32 put the icon at x = -(40 +
                // 16 + 5) = -61.
                float statusWidth = state.LabelText
                    .GetPreferredValues(shadowText).x;

                float iconY = -1.5f;
                if (showName)
                {
                    // visually center the whole 2-line block around anchor
                    iconY -= (state.LabelText.GetPreferredValues(labelText).y -
                           state.LabelText.GetPreferredValues(shadowText).y) * 0.5f;
                }
                float iconSize = Configuration.DownedIconSize.Value;

                state.LabelIcon.sizeDelta = new Vector2(iconSize, iconSize);
                state.LabelIcon.anchoredPosition = new Vector2(
                    -(statusWidth * 0.5f + iconSize * 0.5f + 5f),
                    iconY);

                // The ring is scaled by _ringScale, so its inner edge lands on the icon
                // silhouette's outer edge.
                float labelRingSize = iconSize * _ringScale;
                state.LabelRing.rectTransform.sizeDelta =
                    new Vector2(labelRingSize, labelRingSize);
                state.LabelRing.color = WithAlpha(playerColor, alpha);
                state.LabelFace.sprite = GetStatusSprite(dead);
                state.LabelFace.color = WithAlpha(Color.white, alpha);
            }

            // The fill uses the player color only when there is no icon and that option is on. The
            // outline color follows its own option.
            ApplyTextStyle(state.LabelText, state.LabelShadows, alpha,
                (!showIcon && Configuration.DownedTextPlayerColor.Value)
                    ? playerColor : (Color?)null,
                Configuration.DownedTextOutlinePlayerColor.Value
                    ? playerColor : (Color?)null);

            if (textChanged)
            {
                foreach (TextMeshProUGUI shadow in state.LabelShadows)
                {
                    shadow.text = labelText;
                }
            }
        }

        /// <summary>
        /// Pins a marker to the screen border in the direction of an off-screen target. It shows an
        /// icon or a status word, plus an optional name and percent line that is kept inside the
        /// screen.
        /// </summary>
        private void UpdateEdge(
            State state,
            Vector3 worldPos,
            string displayName,
            Color playerColor,
            bool dead,
            float alpha,
            string percent,
            bool carried)
        {
            // Starts hidden on every call and is activated only once an off-screen position is
            // computed. The edge marker therefore disappears at once when the target comes back on
            // screen, disabled or carried.
            state.EdgeRoot.SetActive(false);

            if (!Configuration.EnableDownedEdgeIndicator.Value)
            {
                return;
            }

            if (carried)
            {
                return;
            }

            // A target up to 2% past any screen edge still counts as on screen, so the edge marker
            // does not appear for points just outside.
            Vector3 viewport = _camera.WorldToViewportPoint(worldPos);
            bool inFront =
                viewport.z > 0f &&
                viewport.x >= -0.02f &&
                viewport.x <= 1.02f &&
                viewport.y >= -0.02f &&
                viewport.y <= 1.02f;

            if (inFront)
            {
                return;
            }

            // Points behind the camera project mirrored, so both axes are flipped to make the
            // marker point toward the target's real side.
            if (viewport.z < 0f)
            {
                viewport.x = 1f - viewport.x;
                viewport.y = 1f - viewport.y;
            }

            Vector2 center = new Vector2(
                Screen.width * 0.5f,
                Screen.height * 0.5f);
            Vector2 screen = new Vector2(
                viewport.x * Screen.width,
                viewport.y * Screen.height) - center;

            // A target projecting to the exact center has no direction; straight up is used
            // instead.
            if (screen.sqrMagnitude < 0.01f)
            {
                screen = Vector2.up;
            }

            // The inset is the fixed edge margin, clamped to 10 and 45% of the shorter screen side.
            // Example: at 1920x1080 it is 60, which gives halfX 900 and halfY 480.
            float inset = Mathf.Clamp(
                Configuration.FixedDownedEdgeMargin,
                10f,
                Mathf.Min(Screen.width, Screen.height) * 0.45f);
            float halfX = Screen.width * 0.5f - inset;
            float halfY = Screen.height * 0.5f - inset;

            // Scales the center offset until it first touches the inset rectangle. Example at
            // 1920x1080 with halfX 900: an offset of (1800, 0) gives min(900/1800, 480/0.001) =
            // 0.5, placing the marker at (1860, 540).
            float scale = Mathf.Min(
                halfX / Mathf.Max(0.001f, Mathf.Abs(screen.x)),
                halfY / Mathf.Max(0.001f, Mathf.Abs(screen.y)));

            state.EdgeRoot.transform.position =
                center + screen * scale;
            state.EdgeRoot.SetActive(true);
            state.EdgeGroup.alpha = state.Fade;

            // Icon and ring sizes come from config on every call. The ring follows the same
            // _ringScale rule as the label ring.
            bool showIcon = Configuration.IsIconDisplay(dead);
            float edgeFontSize = Configuration.DownedFontSize.Value;
            float edgeIconSize = Configuration.DownedEdgeIconSize.Value;

            state.EdgeIcon.gameObject.SetActive(showIcon);

            if (showIcon)
            {
                state.EdgeIcon.sizeDelta = new Vector2(edgeIconSize, edgeIconSize);

                float edgeRingSize = edgeIconSize * _ringScale;
                state.EdgeRing.rectTransform.sizeDelta =
                    new Vector2(edgeRingSize, edgeRingSize);
                state.EdgeRing.color = WithAlpha(playerColor, alpha);
                state.EdgeFace.sprite = GetStatusSprite(dead);
                state.EdgeFace.color = WithAlpha(Color.white, alpha);
            }

            // without an icon, the edge marker becomes plain "Dead"/"Downed" text
            string markerText = showIcon
                ? string.Empty
                : Configuration.GetStatusText(dead);

            state.EdgeMarker.fontSize = edgeFontSize;

            // The marker text is cached like the label text; an icon marker uses an empty string.
            bool markerChanged = markerText != state.EdgeMarkerCache;
            if (markerChanged)
            {
                state.EdgeMarker.text = markerText;
                state.EdgeMarkerCache = markerText;
            }
            ApplyTextStyle(state.EdgeMarker, state.EdgeMarkerShadows, alpha,
                (!showIcon && Configuration.DownedTextPlayerColor.Value)
                    ? playerColor : (Color?)null,
                Configuration.DownedTextOutlinePlayerColor.Value
                    ? playerColor : (Color?)null);
            if (markerChanged)
            {
                foreach (TextMeshProUGUI shadow in state.EdgeMarkerShadows)
                {
                    shadow.text = markerText;
                }
            }

            // Name modes add the stripped name, cut to 12 characters. Percent modes append the
            // percent, or use it alone when there is no name. A dead target passes a null percent,
            // so only the name can show.
            EdgeTextModeEnum edgeMode = Configuration.DownedEdgeText.Value;

            string edgeText = string.Empty;
            if (edgeMode == EdgeTextModeEnum.Name ||
                edgeMode == EdgeTextModeEnum.NamePercent)
            {
                edgeText = TruncateName(displayName, 12);
            }
            if (edgeMode == EdgeTextModeEnum.Percent ||
                edgeMode == EdgeTextModeEnum.NamePercent)
            {
                if (percent != null)
                {
                    edgeText = edgeText.Length > 0
                        ? edgeText + " | " + percent
                        : percent;
                }
            }

            state.EdgeName.fontSize = edgeFontSize;

            // offset the text from the icon, clear of the ring
            float textY = (showIcon ? edgeIconSize * 0.5f : edgeFontSize * 0.6f) + edgeFontSize * 0.8f + 4f;

            // keep the text fully on-screen within the margin (never clipped)
            float textX = 0f;
            if (edgeText.Length > 0)
            {
                float canvasScale = _canvas != null ? _canvas.scaleFactor : 1f;
                // Measurements are in canvas units, while the root position is in screen pixels.
                // Half the width is scaled to pixels for the check, and the resulting shift is
                // divided back into canvas units.
                float halfW = state.EdgeName.GetPreferredValues(edgeText).x * 0.5f * canvasScale;
                float posX = state.EdgeRoot.transform.position.x;
                float margin = 6f * canvasScale;

                // Example at scale 1: marker at x 20 and half width 60 go past the 6 px margin, so
                // the text shifts by 6 + 60 - 20 = 46 to the right.
                if (posX - halfW < margin)
                {
                    textX = (margin + halfW - posX) / canvasScale;
                }
                else if (posX + halfW > Screen.width - margin)
                {
                    textX = (Screen.width - margin - halfW - posX) / canvasScale;
                }
            }
            state.EdgeName.rectTransform.anchoredPosition = new Vector2(textX, textY);

            bool nameChanged = edgeText != state.EdgeNameCache;
            if (nameChanged)
            {
                state.EdgeName.text = edgeText;
                state.EdgeNameCache = edgeText;
            }

            // The name line always uses the main text color; only its outline can take the player
            // color.
            ApplyTextStyle(state.EdgeName, state.EdgeShadows, alpha,
                null,
                Configuration.DownedTextOutlinePlayerColor.Value
                    ? playerColor : (Color?)null);

            if (nameChanged)
            {
                foreach (TextMeshProUGUI shadow in state.EdgeShadows)
                {
                    shadow.text = edgeText;
                }
            }
        }

        /// <summary>
        /// Sets the main text's color and keeps every shadow in step with it: same font, size,
        /// alignment, overflow and rect size, placed at the main position plus its offset times the
        /// spread. Shadow alpha is FixedShadowAlpha times the given alpha. Only the first
        /// min(shadow count, offset count) shadows are styled.
        /// </summary>
        private void ApplyTextStyle(
            TextMeshProUGUI main,
            List<TextMeshProUGUI> shadows,
            float alpha,
            Color? colorOverride = null,
            Color? outlineOverride = null)
        {
            if (main == null)
            {
                return;
            }

            Color shadow = outlineOverride.HasValue
                ? Configuration.ToOutlineColor(outlineOverride.Value)
                : Configuration.FixedShadowColor;
            shadow.a = Configuration.FixedShadowAlpha;
            Color mainColor = colorOverride.HasValue
                ? WithAlpha(colorOverride.Value, alpha)
                : WithAlpha(Configuration.MainTextColor, alpha);

            main.color = mainColor;

            float spread = Configuration.ShadowSpread(main.fontSize);

            for (int i = 0; i < shadows.Count && i < ShadowOffsets.Length; i++)
            {
                shadows[i].font = main.font;
                shadows[i].fontSize = main.fontSize;
                shadows[i].alignment = main.alignment;
                shadows[i].overflowMode = main.overflowMode;
                shadows[i].rectTransform.sizeDelta = main.rectTransform.sizeDelta;
                shadows[i].rectTransform.localScale = Vector3.one;
                shadows[i].color = WithAlpha(shadow, shadow.a * alpha);
                shadows[i].rectTransform.anchoredPosition =
                    main.rectTransform.anchoredPosition + ShadowOffsets[i] * spread;
            }
        }

        /// <summary>
        /// Returns an alpha oscillating between the configured minimum and 1. Speed rises from 1x
        /// when the full time remains to 1.5x when none remains; at remaining 0.4 it is 1.3x. The
        /// phase advances on each call, so it should be called once per frame per target.
        /// </summary>
        private float BreathAlpha(State state, float remaining01)
        {
            // 1.5s breathing cycle (alpha 0.6 -> 1.0) that speeds up
            // slightly as the remaining time runs out
            const float period = Configuration.FixedDownedBreathPeriod;
            float low = Configuration.FixedDownedBreathMinAlpha;
            float high = 1f;
            float speed = 1f + 0.5f *
                Mathf.Clamp01(1f - remaining01);

            state.BreathPhase +=
                Time.unscaledDeltaTime * speed;

            float wave = (Mathf.Sin(
                state.BreathPhase * Mathf.PI * 2f / period) + 1f) * 0.5f;

            return Mathf.Lerp(low, high, wave);
        }

        /// <summary>
        /// Resolved once and cached: the character light transform if found, else the character
        /// root. For fake targets Target is set at registration, so the lookup never runs.
        /// </summary>
        private Transform GetTarget(State state, Character character)
        {
            if (state.Target == null)
            {
                Transform lightTarget = character.transform.Find(
                    "Scout/Misc/CharacterLight");
                state.Target = lightTarget != null
                    ? lightTarget
                    : character.transform;
            }

            return state.Target;
        }

        /// <summary>
        /// Cached after the first hit, searching inactive children too. It can stay null, and the
        /// search is retried each call until it succeeds.
        /// </summary>
        private Transform GetNamePos(State state, Character character)
        {
            if (state.NamePos == null)
            {
                IsLookedAt lookedAt =
                    character.GetComponentInChildren<IsLookedAt>(true);

                if (lookedAt != null)
                {
                    state.NamePos = lookedAt.playerNamePos;
                }
            }

            return state.NamePos;
        }

        /// <summary>
        /// Any exception, such as a missing data object, counts as not carried.
        /// </summary>
        private bool IsCarried(Character character)
        {
            try
            {
                return character.data.isCarried ||
                       character.data.carrier != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Falls back to white if any part of the color lookup throws.
        /// </summary>
        private Color GetPlayerColor(Character character)
        {
            try
            {
                return character.refs.customization.PlayerColor;
            }
            catch
            {
                return Color.white;
            }
        }

        /// <summary>
        /// Creates the overlay canvas under the game's GUI manager, or does nothing if that object
        /// is absent. Sorting order 110 draws it above canvases with lower orders. It scales
        /// against a 1920x1080 reference with match-width-or-height.
        /// </summary>
        private void CreateCanvas()
        {
            if (_canvas != null)
            {
                return;
            }

            GameObject parent = GameObject.Find("GAME/GUIManager");

            if (parent == null)
            {
                return;
            }

            GameObject canvasObject = new GameObject(
                "Canvas_DownedAwareness",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));

            canvasObject.transform.SetParent(parent.transform, false);

            _canvas = canvasObject.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 110;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
        }

        /// <summary>
        /// Decodes every downed and dead icon and wraps each in a 128×128 sprite, so every decoded
        /// image must be at least that size. The ring texture is built last, since it measures the
        /// first downed texture.
        /// </summary>
        private void CreateTextures()
        {
            for (int i = 0; i < DownedIcons.Downed.Length; i++)
            {
                _downedTextures[i] = LoadIconTexture(DownedIcons.Downed[i]);
                _downedSprites[i] = Sprite.Create(
                    _downedTextures[i],
                    new Rect(0f, 0f, 128f, 128f),
                    new Vector2(0.5f, 0.5f),
                    128f);
            }

            for (int i = 0; i < DownedIcons.Dead.Length; i++)
            {
                _deadTextures[i] = LoadIconTexture(DownedIcons.Dead[i]);
                _deadSprites[i] = Sprite.Create(
                    _deadTextures[i],
                    new Rect(0f, 0f, 128f, 128f),
                    new Vector2(0.5f, 0.5f),
                    128f);
            }

            CreateRingTexture();
        }

        // Measures the outermost opaque texel of the downed icon so the ring
        // scale encloses the silhouette, then builds the ring texture.
        private void CreateRingTexture()
        {
            float center = 64f;
            float maxRadius = 0f; // silhouette extent in texels from center

            // Only the first downed icon is measured; its radius sets the ring scale for every
            // icon style.
            Color32[] outline = _downedTextures[0].GetPixels32();

            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Texels with alpha 32 or less are ignored. Distances run from texel centers
                    // to the point (64, 64). Example: texel (127, 64) gives dx 63.5, dy 0.5, so r
                    // is about 63.5.
                    if (outline[y * 128 + x].a <= 32)
                    {
                        continue;
                    }

                    float dx = x - center + 0.5f;
                    float dy = y - center + 0.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);

                    if (r > maxRadius)
                    {
                        maxRadius = r;
                    }
                }
            }

            if (maxRadius <= 0f)
            {
                maxRadius = 58f; // fallback if the texture was not readable
            }

            // Example: a silhouette radius of 58 gives 58 / 40 = 1.45. A ring drawn 1.45 times the
            // icon size then puts its 40-texel inner edge at 58/128 of the icon size, the
            // silhouette's edge.
            _ringScale = maxRadius / RingTexInner;

            _ringTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            _ringTexture.filterMode = FilterMode.Bilinear;
            _ringSprite = Sprite.Create(
                _ringTexture,
                new Rect(0f, 0f, 128f, 128f),
                new Vector2(0.5f, 0.5f),
                128f);

            // The texture is drawn immediately, which also sets _ringWidthApplied before the first
            // LateUpdate check.
            RebuildRing();
        }

        // Redraws the ring texture from the configured width: a ring starting
        // at the inner radius, widened by width×128/100 texels over the ring scale.
        private void RebuildRing()
        {
            float center = 64f;
            float width = Configuration.DownedRingWidth != null
                ? Configuration.DownedRingWidth.Value : 12f;
            _ringWidthApplied = width;

            float extra = Mathf.Clamp(
                width / 100f * 128f / _ringScale, 1f, center - 1f - RingTexInner);
            float maxRadius = RingTexInner + extra;

            Color32[] pixels = new Color32[128 * 128];

            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float dy = y - center + 0.5f;
                    float dx = x - center + 0.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);

                    // Coverage gives a one-texel soft ramp at both edges. Example: a texel at r
                    // 40.5 gets 0.5 alpha, one at r 45 gets full alpha, and one past 51.24 gets
                    // none.
                    float coverage =
                        Mathf.Clamp01(r - RingTexInner) *
                        Mathf.Clamp01(maxRadius - r);

                    pixels[y * 128 + x] = new Color32(
                        255, 255, 255, (byte)(255f * coverage));
                }
            }

            _ringTexture.SetPixels32(pixels);
            _ringTexture.Apply(false);
        }

        /// <summary>
        /// Starts from a 2x2 texture that LoadImage resizes to the decoded image. The texture stays
        /// CPU-readable, which GetPixels32 in CreateRingTexture relies on. Invalid base64 throws
        /// from Convert.FromBase64String.
        /// </summary>
        private Texture2D LoadIconTexture(string base64)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(texture, Convert.FromBase64String(base64), false);
            texture.filterMode = FilterMode.Bilinear;
            return texture;
        }

        private void EnsureViews(State state)
        {
            // Only LabelRoot is checked; CreateViews always builds the label and edge views
            // together.
            if (state.LabelRoot == null) CreateViews(state);
        }

        /// <summary>
        /// Builds both view trees under the canvas, so _canvas must exist. The edge root starts
        /// inactive, and the edge name's start position of 42 units is overwritten by UpdateEdge.
        /// </summary>
        private void CreateViews(State state)
        {
            state.LabelRoot = CreateRoot("DownedLabel");
            state.LabelGroup = state.LabelRoot.GetComponent<CanvasGroup>();
            GameObject labelIconObject = CreateIcon(state.LabelRoot.transform, Configuration.DownedIconSize.Value, out state.LabelRing, out state.LabelFace);
            state.LabelIcon = labelIconObject.GetComponent<RectTransform>();
            state.LabelText = CreateText(state.LabelRoot.transform, "DownedText", Configuration.DownedFontSize.Value, out List<TextMeshProUGUI> labelShadows);
            state.LabelShadows = labelShadows;
            state.LabelText.rectTransform.sizeDelta = new Vector2(150f, 32f);
            state.LabelText.rectTransform.anchoredPosition = Vector2.zero;

            state.EdgeRoot = CreateRoot("DownedEdge");
            state.EdgeGroup = state.EdgeRoot.GetComponent<CanvasGroup>();
            GameObject edgeIconObject = CreateIcon(state.EdgeRoot.transform, Configuration.DownedEdgeIconSize.Value, out state.EdgeRing, out state.EdgeFace);
            state.EdgeIcon = edgeIconObject.GetComponent<RectTransform>();
            state.EdgeMarker = CreateText(state.EdgeRoot.transform, "Marker", Configuration.DownedFontSize.Value, out List<TextMeshProUGUI> markerShadows);
            state.EdgeMarkerShadows = markerShadows;
            state.EdgeMarker.rectTransform.sizeDelta = new Vector2(200f, 32f);
            state.EdgeMarker.rectTransform.anchoredPosition = Vector2.zero;
            state.EdgeName = CreateText(state.EdgeRoot.transform, "Name", Configuration.DownedFontSize.Value, out List<TextMeshProUGUI> edgeShadows);
            state.EdgeShadows = edgeShadows;
            state.EdgeName.rectTransform.sizeDelta = new Vector2(240f, 28f);
            state.EdgeName.rectTransform.anchoredPosition = new Vector2(0f, 42f);
            state.EdgeRoot.SetActive(false);
        }

        // keep downed-stats text on the same font as the name
        private void ApplyCurrentFont(State state)
        {
            // With no overlay or no font from it, texts keep whatever font they already have.
            TMP_FontAsset font = Plugin.Overlay != null
                ? Plugin.Overlay.CurrentFont
                : null;

            if (font == null)
            {
                return;
            }

            state.LabelText.font = font;
            state.EdgeName.font = font;
            state.EdgeMarker.font = font;

            foreach (TextMeshProUGUI shadow in state.LabelShadows)
            {
                shadow.font = font;
            }

            foreach (TextMeshProUGUI shadow in state.EdgeShadows)
            {
                shadow.font = font;
            }

            foreach (TextMeshProUGUI shadow in state.EdgeMarkerShadows)
            {
                shadow.font = font;
            }
        }

        /// <summary>
        /// The CanvasGroup lets the fade drive every child at once, and disabling raycasts keeps
        /// these markers from catching pointer input.
        /// </summary>
        private GameObject CreateRoot(string name)
        {
            GameObject root = new GameObject(
                name,
                typeof(RectTransform),
                typeof(CanvasGroup));

            root.transform.SetParent(_canvas.transform, false);
            CanvasGroup canvasGroup = root.GetComponent<CanvasGroup>();
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;

            return root;
        }

        /// <summary>
        /// The icon is an empty rect holding two images: a ring sized at size × _ringScale, and a
        /// face stretched to the full icon rect. The ring is created first, so the face draws over
        /// it. The face starts with the first downed sprite until a status sprite is assigned.
        /// </summary>
        private GameObject CreateIcon(Transform parent, float size, out Image ring, out Image face)
        {
            GameObject iconObject = new GameObject(
                "Icon",
                typeof(RectTransform));

            iconObject.transform.SetParent(parent, false);
            iconObject.GetComponent<RectTransform>().sizeDelta =
                new Vector2(size, size);

            GameObject ringObject = new GameObject(
                "Ring",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));

            ringObject.transform.SetParent(iconObject.transform, false);
            ring = ringObject.GetComponent<Image>();
            RectTransform ringRect = ring.rectTransform;
            ringRect.anchorMin = new Vector2(0.5f, 0.5f);
            ringRect.anchorMax = new Vector2(0.5f, 0.5f);
            ringRect.sizeDelta = new Vector2(size * _ringScale, size * _ringScale);
            ring.preserveAspect = true;
            ring.sprite = _ringSprite;

            GameObject faceObject = new GameObject(
                "Face",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));

            faceObject.transform.SetParent(iconObject.transform, false);
            face = faceObject.GetComponent<Image>();
            SetFullRect(face.rectTransform);
            face.preserveAspect = true;
            face.sprite = _downedSprites[0];

            return iconObject;
        }

        private static void SetFullRect(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// The shadows are siblings of the main text under the same parent, not its children. Each
        /// one is moved to first sibling, so all shadows draw before, and behind, the main text and
        /// the icon.
        /// </summary>
        private TextMeshProUGUI CreateText(
            Transform parent,
            string name,
            float size,
            out List<TextMeshProUGUI> shadows)
        {
            shadows = new List<TextMeshProUGUI>();
            GameObject textObject = new GameObject(
                name,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));

            textObject.transform.SetParent(parent, false);

            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.enableWordWrapping = false;
            text.richText = true;

            for (int i = 0; i < ShadowOffsets.Length; i++)
            {
                GameObject shadowObject = new GameObject(
                    name + "Shadow" + i,
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(TextMeshProUGUI));

                shadowObject.transform.SetParent(parent, false);

                TextMeshProUGUI shadow = shadowObject.GetComponent<TextMeshProUGUI>();
                shadow.fontSize = size;
                shadow.alignment = TextAlignmentOptions.Center;
                shadow.raycastTarget = false;
                shadow.overflowMode = TextOverflowModes.Overflow;
                shadow.enableWordWrapping = false;
                shadow.richText = true;
                shadow.transform.SetAsFirstSibling();
                shadows.Add(shadow);
            }

            return text;
        }

        /// <summary>
        /// Fades a visible state out at the same rate as the fade-in and deactivates both roots
        /// only once Fade reaches 0. A state with no views just has Fade reset.
        /// </summary>
        private void Hide(State state)
        {
            if (state.LabelRoot == null)
            {
                state.Fade = 0f;
                return;
            }

            if (state.Fade > 0f)
            {
                state.Fade = Mathf.MoveTowards(
                    state.Fade, 0f, Time.unscaledDeltaTime / FadeDuration);
                state.LabelGroup.alpha = state.Fade;
                state.EdgeGroup.alpha = state.Fade;

                if (state.Fade > 0f)
                {
                    return;
                }
            }

            state.LabelRoot.SetActive(false);
            state.EdgeRoot.SetActive(false);
        }

        private void HideAll()
        {
            foreach (State state in _states.Values)
            {
                Hide(state);
            }

            foreach (State state in _fakeStates)
            {
                Hide(state);
            }
        }

        /// <summary>
        /// Destroys the character's views immediately and forgets the state. Unknown characters are
        /// ignored.
        /// </summary>
        private void RemoveState(Character character)
        {
            if (!_states.TryGetValue(character, out State state))
            {
                return;
            }

            if (state.LabelRoot != null)
            {
                UnityEngine.Object.Destroy(state.LabelRoot);
            }

            if (state.EdgeRoot != null)
            {
                UnityEngine.Object.Destroy(state.EdgeRoot);
            }

            _states.Remove(character);
        }

        /// <summary>
        /// Destroys the views immediately and drops this exact entry from the fake list.
        /// </summary>
        private void RemoveFakeState(State state)
        {
            if (state.LabelRoot != null)
            {
                UnityEngine.Object.Destroy(state.LabelRoot);
            }

            if (state.EdgeRoot != null)
            {
                UnityEngine.Object.Destroy(state.EdgeRoot);
            }

            _fakeStates.Remove(state);
        }

        /// <summary>
        /// Color is a struct, so the caller's value is not changed.
        /// </summary>
        private static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }
    }
}
