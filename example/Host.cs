// The host console: builds the stand-in game, plays the game's and the players' part one command a line, loads
// and stops the plug-in, and prints what the screen shows. Its only state is the plug-in it loaded; the world
// lives in the stand-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Reads commands one per line and turns each into a change to the game world, a run of engine
/// frames or a printout. Execute turns every exception into one error line, so a script keeps going
/// after a bad line.
/// </summary>
public class Host
{
    /// <summary>
    /// Every number is parsed and printed in the invariant culture, so a script gives the same
    /// result under any machine locale. For example, "1.5" always means one and a half, and output
    /// never shows "1,5".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Shown removes only size tags and alpha tags with exactly two hex digits. For example,
    /// "&lt;size=80%&gt;Ana&lt;/size&gt;" prints as "Ana", while "&lt;alpha=#FFF&gt;" or a colour
    /// tag stays in the printed text.
    /// </summary>
    private static readonly Regex RichTags = new Regex("<size=[^>]*>|</size>|<alpha=#[0-9A-Fa-f]{2}>");

    private readonly TextWriter _output;
    /// <summary>
    /// Null while the plug-in is not running. Start sets it and Stop clears it, and each checks it
    /// first, so start and stop must alternate.
    /// </summary>
    private BaseUnityPlugin _plugin;

    /// <summary>Resets the stand-in world and builds the game's scene; output goes to the writer.</summary>
    public Host(TextWriter output)
    {
        _output = output ?? throw new ArgumentNullException(nameof(output));
        // The world is reset first and the scene is built last, so Build works on a world that
        // Reset and Chainloader.Reset have just cleared.
        GameDriver.Reset();
        // Plug-ins of an earlier world would still count as installed.
        Chainloader.Reset();
        GameDriver.Build();
    }

    /// <summary>Runs every line of the reader as a command.</summary>
    public void Run(TextReader input)
    {
        string line;
        // ReadLine returns null only at the end of input, which ends the loop. Each line goes
        // through Execute, which catches its errors, so one bad line does not stop the lines after
        // it.
        while ((line = input.ReadLine()) != null)
        {
            Execute(line);
        }
    }

    /// <summary>Echoes and runs one command; a bad one prints a line starting with "error:".</summary>
    public void Execute(string line)
    {
        // A null line counts as empty. Empty lines and lines beginning with # are skipped without
        // an echo, so scripts can hold comments and blank lines.
        string trimmed = line?.Trim() ?? "";
        if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
        {
            return;
        }

        // The echo is written before the command runs, so whatever the command prints, including
        // its error line, appears under its own line.
        _output.WriteLine("> " + trimmed);
        // A null separator array splits on any whitespace. Because trimmed is not empty here,
        // words[0] always exists.
        string[] words = trimmed.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // The rest of the line after the command word, for names with spaces.
        string rest = trimmed.Substring(words[0].Length).Trim();
        try
        {
            // Only the command word is lowered, so "SHOW" works like "show". The arguments in
            // words and rest keep their case as typed.
            Dispatch(words[0].ToLowerInvariant(), words, rest);
        }
        catch (CommandException e)
        {
            _output.WriteLine("error: " + e.Message);
        }
        catch (Exception e)
        {
            // Any other exception, from the world or a plug-in, is printed with the command word
            // and the exception's type name, for example "error: wait failed:
            // NullReferenceException: ...".
            _output.WriteLine("error: " + words[0] + " failed: " + e.GetType().Name + ": " + e.Message);
        }

        // Flushed after every command, so a buffered writer shows each command's output before the
        // next line is read.
        _output.Flush();
    }

    /// <summary>
    /// w keeps every word as typed, and w[0] is the command itself. So Args(w, 5) means the command
    /// plus four arguments.
    /// </summary>
    private void Dispatch(string command, string[] w, string rest)
    {
        switch (command)
        {
            case "lang":
                Args(w, 2);
                // Only "en" and "zh" are accepted, and the match is case-sensitive. Any other code
                // throws before CURRENT_LANGUAGE is assigned, so the language stays as it was.
                LocalizedText.CURRENT_LANGUAGE = w[1] switch
                {
                    "en" => LocalizedText.Language.English,
                    "zh" => LocalizedText.Language.SimplifiedChinese,
                    _ => throw new CommandException("unknown language '" + w[1] + "' (en or zh)"),
                };
                break;
            case "timetheme":
                // The returned plug-in is not kept, so stop does not remove this one. Extra words
                // after the command are ignored.
                Chainloader.LoadPlugin(typeof(TimeTheme.TimeThemePlugin));
                break;
            case "start":
                Start();
                break;
            case "stop":
                Stop();
                break;
            case "join":
                Join(w);
                break;
            case "leave":
                Args(w, 2);
                GameDriver.Leave(Player(w[1]));
                break;
            case "move":
                Args(w, 5);
                Player(w[1]).transform.position = Vec(w, 2);
                break;
            case "look":
            {
                // Seven words: the camera position in words 1 to 3, then the point to face in
                // words 4 to 6. LookAt runs after the move, so the camera aims from its new place.
                Args(w, 7);
                Camera camera = Camera.main ?? throw new CommandException("there is no main camera");
                camera.transform.position = Vec(w, 1);
                camera.transform.LookAt(Vec(w, 4));
                break;
            }
            case "down":
                // The optional timer is clamped to 0..1. For example, "down Ana 1.7" stores 1,
                // "down Ana -2" stores 0, and with no timer given it is 0.
                if (w.Length != 2 && w.Length != 3)
                {
                    throw new CommandException("usage: down NAME [TIMER]");
                }

                SetDowned(Player(w[1]), w.Length == 3 ? Mathf.Clamp01(Num(w[2])) : 0f);
                break;
            case "dead":
                Args(w, 2);
                SetDead(Player(w[1]));
                break;
            case "revive":
                Args(w, 2);
                Revive(Player(w[1]));
                break;
            case "carry":
            {
                Args(w, 3);
                Character carried = Player(w[1]);
                bool on = OnOff(w[2]);
                // "on" sets the local player as carrier, which is null when there is no local
                // player. "off" clears both the flag and the carrier.
                carried.data.isCarried = on;
                carried.data.carrier = on ? Character.localCharacter : null;
                break;
            }
            case "struggle":
                Args(w, 3);
                Player(w[1]).refs.afflictions.isStruggling = OnOff(w[2]);
                break;
            case "talk":
            {
                Args(w, 3);
                // The true argument makes the search include inactive children, so a hidden mouth
                // still counts. The amplitude index is stored as given, with no range check.
                IsLookedAt lookedAt = Player(w[1]).GetComponentInChildren<IsLookedAt>(true);
                if (lookedAt == null || lookedAt.mouth == null)
                {
                    throw new CommandException(w[1] + " has no mouth to talk with");
                }

                lookedAt.mouth.amplitudeIndex = Int(w[2]);
                break;
            }
            case "mute":
                Args(w, 2);
                // The player is found by name, but the level is keyed by the owner's "UserID"
                // custom property.
                AudioLevels.SetPlayerLevel(UserId(Player(w[1])), 0f);
                break;
            case "me":
                Me(w);
                break;
            case "recv":
                Args(w, 4);
                // Sends event code 173 as if it came from actor number w[1], with words 2 and 3 as
                // a two-float payload. For example, "recv 2 0.5 1" gives Sender 2 and data {0.5,
                // 1}. Every argument is parsed before Deliver is called.
                PhotonNetwork.Deliver(new EventData
                {
                    Code = 173,
                    CustomData = new float[] { Num(w[2]), Num(w[3]) },
                    Sender = Int(w[1]),
                });
                break;
            case "press":
                Args(w, 2);
                // A press spans two frames, key down in the first and up in the second, so the key
                // is held for exactly one frame.
                KeyCode pressed = Key(w[1]);
                Input.SetKey(pressed, true);
                EngineLoop.Frame();
                Input.SetKey(pressed, false);
                EngineLoop.Frame();
                break;
            case "hold":
            case "release":
                Args(w, 2);
                // "hold" sets the key down and "release" sets it up, and each runs one frame. A
                // held key stays down through later frames until it is released.
                Input.SetKey(Key(w[1]), command == "hold");
                EngineLoop.Frame();
                break;
            case "wait":
                Args(w, 2);
                EngineLoop.Run(Num(w[1]));
                break;
            case "night":
            case "day":
                // SetDay is called on the TimeTheme plug-in type directly, whether or not
                // timetheme has been loaded. "day" passes true and "night" passes false.
                TimeTheme.TimeThemePlugin.SetDay(command == "day");
                EngineLoop.Frame();
                break;
            case "font":
                // The name is the rest of the line, so "font Noto Sans" adds "Noto Sans".
                NeedRest(rest, "font NAME");
                GameDriver.AddFont(rest);
                break;
            case "scene":
                GameDriver.ReloadScene();
                EngineLoop.Frame();
                break;
            case "click":
                NeedRest(rest, "click TEXT");
                EngineLoop.Click(rest);
                EngineLoop.Frame();
                break;
            case "show":
                Show();
                break;
            default:
                throw new CommandException("unknown command '" + w[0] + "'");
        }
    }

    private void Start()
    {
        if (_plugin != null)
        {
            throw new CommandException("the plug-in is already running (stop it first)");
        }

        _plugin = Chainloader.LoadPlugin(typeof(BetterPlayerDistance.Plugin));
        // A failed load is printed rather than thrown. The frame below still runs, _plugin stays
        // null, and start can be tried again.
        if (_plugin == null)
        {
            _output.WriteLine("error: the plug-in did not load");
        }

        EngineLoop.Frame();
    }

    private void Stop()
    {
        if (_plugin == null)
        {
            throw new CommandException("the plug-in is not running");
        }

        // Only the component: TimeTheme may share the manager object.
        UnityEngine.Object.Destroy(_plugin);
        // Cleared at once, so a later start can load a new instance.
        _plugin = null;
        EngineLoop.Frame();
    }

    private void Join(string[] w)
    {
        // Five to seven words: the name, the position, then up to two flags in any case and order.
        // A flag may repeat, as in "join Ana 0 0 0 host host".
        if (w.Length < 5 || w.Length > 7)
        {
            throw new CommandException("usage: join NAME X Y Z [host] [bot]");
        }

        string[] flags = w.Skip(5).Select(f => f.ToLowerInvariant()).ToArray();
        if (flags.Any(f => f != "host" && f != "bot"))
        {
            throw new CommandException("join takes only 'host' and 'bot' after the position");
        }

        // Names must be unique because every other command finds players through GameDriver.Find.
        if (GameDriver.Find(w[1]) != null)
        {
            throw new CommandException("a player named " + w[1] + " is already here");
        }

        Character joined = GameDriver.Join(w[1], Vec(w, 2), flags.Contains("host"), flags.Contains("bot"));
        // Photon identifies an event's sender by actor number, so the number printed here is what
        // recv takes as its first argument.
        _output.WriteLine(w[1] + " joined as actor " + joined.photonView.Owner.ActorNumber.ToString(Inv));
    }

    private void Me(string[] w)
    {
        // Each sub-command checks the full word count with "me" included, so "me interact on" is
        // three words.
        if (w.Length < 2)
        {
            throw new CommandException("usage: me down|revive|interact on|off|carried on|off");
        }

        Character me = Character.localCharacter;
        if (me == null)
        {
            throw new CommandException("there is no local player");
        }

        switch (w[1].ToLowerInvariant())
        {
            case "down":
                Args(w, 2);
                SetDowned(me, 0f);
                break;
            case "revive":
                Args(w, 2);
                Revive(me);
                break;
            case "interact":
                Args(w, 3);
                me.input.interactIsPressed = OnOff(w[2]);
                break;
            case "carried":
                Args(w, 3);
                // "off" clears only the carrier. For "on", the carrier is the first non-null entry
                // in GameDriver.Players, and when there is none nothing changes.
                if (!OnOff(w[2]))
                {
                    me.data.carrier = null;
                    break;
                }

                Character carrier = GameDriver.Players.FirstOrDefault(p => p != null);
                if (carrier == null)
                {
                    throw new CommandException("no remote player to carry me");
                }

                me.data.carrier = carrier;
                break;
            default:
                throw new CommandException("unknown 'me' command '" + w[1] + "'");
        }
    }

    /// <summary>
    /// SetDowned, SetDead and Revive each set all three of fullyPassedOut, dead and deathTimer, so
    /// no flag survives from an earlier state. Downed keeps the given timer with dead false, dead
    /// uses timer 1, and revived clears both flags with timer 0.
    /// </summary>
    private static void SetDowned(Character character, float timer)
    {
        character.data.fullyPassedOut = true;
        character.data.dead = false;
        character.data.deathTimer = timer;
    }

    private static void SetDead(Character character)
    {
        character.data.dead = true;
        character.data.fullyPassedOut = false;
        character.data.deathTimer = 1f;
    }

    private static void Revive(Character character)
    {
        character.data.fullyPassedOut = false;
        character.data.dead = false;
        character.data.deathTimer = 0f;
    }

    // ---- show ----

    private void Show()
    {
        _output.WriteLine("screen at frame " + Time.frameCount.ToString(Inv) + " time " + Time.time.ToString("0.00", Inv));
        // Only enabled canvases on active objects print, lowest sortingOrder first. OrderBy is
        // stable, so canvases with equal orders keep the order FindObjectsOfType gave. Nested
        // canvases are found here too, which gives them their own section.
        IEnumerable<Canvas> canvases = UnityEngine.Object.FindObjectsOfType<Canvas>()
            .Where(c => c != null && c.enabled && c.gameObject.activeInHierarchy)
            .OrderBy(c => c.sortingOrder);
        foreach (Canvas canvas in canvases)
        {
            _output.WriteLine("canvas " + canvas.name + " order " + canvas.sortingOrder.ToString(Inv)
                + " scale " + canvas.scaleFactor.ToString("0.00", Inv));
            // Positions are taken from the outermost canvas, because its render mode decides in
            // Pos whether world positions are already screen pixels.
            Canvas root = RootCanvas(canvas);
            ShowGraphics(canvas.transform, root);
            ShowChildren(canvas.transform, root);
        }

        ShowSlots();

        IReadOnlyList<string> gui = EngineLoop.GuiLines;
        if (gui != null && gui.Count > 0)
        {
            _output.WriteLine("console:");
            foreach (string guiLine in gui)
            {
                _output.WriteLine("  " + guiLine);
            }
        }

        _output.WriteLine("tmp warnings off: " + (TMP_Settings.warningsDisabled ? "true" : "false"));

        // Lists every event sent since the last show. A float-array payload prints each value to
        // three decimals, joined by commas, and the receivers part appears only when options were
        // given.
        foreach (SentEvent sent in PhotonNetwork.Outbox)
        {
            string payload = sent.Content is float[] floats
                ? string.Join(",", floats.Select(f => f.ToString("0.000", Inv)))
                : Convert.ToString(sent.Content, Inv);
            string receivers = sent.Options != null ? " to " + sent.Options.Receivers : "";
            _output.WriteLine("event " + sent.Code.ToString(Inv) + " payload " + payload + " "
                + (sent.SendOptions.Reliability ? "reliable" : "unreliable") + receivers);
        }

        // Cleared after printing, so each show lists only the events sent since the one before.
        PhotonNetwork.Outbox.Clear();
    }

    // Depth first in hierarchy order; a nested canvas gets its own section.
    private void ShowChildren(Transform parent, Canvas root)
    {
        // An inactive child is skipped together with its whole subtree. An enabled nested canvas
        // is skipped as well, because Show prints it in its own section.
        foreach (Transform child in parent)
        {
            if (child == null || !child.gameObject.activeSelf)
            {
                continue;
            }

            Canvas nested = child.GetComponent<Canvas>();
            if (nested != null && nested.enabled)
            {
                continue;
            }

            ShowGraphics(child, root);
            ShowChildren(child, root);
        }
    }

    private void ShowGraphics(Transform node, Canvas root)
    {
        TextMeshProUGUI text = node.GetComponent<TextMeshProUGUI>();
        // Objects whose name contains "Shadow" are skipped; the match is ordinal and
        // case-sensitive.
        if (text != null && text.enabled && !string.IsNullOrEmpty(text.text) && !node.name.Contains("Shadow"))
        {
            string outline = "";
            Material material = text.fontSharedMaterial;
            if (material != null && material.HasProperty(ShaderUtilities.ID_OutlineColor))
            {
                outline = " outline " + Rgb(material.GetColor(ShaderUtilities.ID_OutlineColor));
            }

            _output.WriteLine("  text \"" + Shown(text) + "\" at " + Pos(node, root)
                + " size " + text.fontSize.ToString("0.##", Inv) + LineSizes(text)
                + " font " + (text.font != null ? text.font.name : "none")
                + " color " + Rgb(text.color) + outline + " alpha " + Alpha(text));
        }

        Image image = node.GetComponent<Image>();
        if (image != null && image.enabled && image.sprite != null)
        {
            // The sprite's own pixel size and the rect it is drawn into both print, so stretching
            // shows as two different sizes, for example 64x64 drawn in a 128.0x32.0 rect.
            Rect sprite = image.sprite.rect;
            Rect rect = image.rectTransform.rect;
            _output.WriteLine("  image " + node.name + " sprite \"" + image.sprite.name + "\" "
                + sprite.width.ToString("0", Inv) + "x" + sprite.height.ToString("0", Inv)
                + " at " + Pos(node, root)
                + " rect " + rect.width.ToString("0.0", Inv) + "x" + rect.height.ToString("0.0", Inv)
                + " color " + Rgb(image.color) + " alpha " + Alpha(image));
        }
    }

    private void ShowSlots()
    {
        UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
        if (names == null || names.playerNameText == null)
        {
            return;
        }

        // The printed number is the array index, so hidden slots leave gaps: slots 0 and 2 print
        // with no slot 1.
        for (int i = 0; i < names.playerNameText.Length; i++)
        {
            PlayerName slot = names.playerNameText[i];
            if (slot == null || !slot.gameObject.activeInHierarchy || slot.text == null)
            {
                continue;
            }

            bool crown = slot.hostStar != null && slot.hostStar.activeInHierarchy;
            bool speaker = slot.audioImage != null && slot.audioImage.enabled
                && slot.audioImage.gameObject.activeInHierarchy;
            _output.WriteLine("slot " + i.ToString(Inv) + ": \"" + Shown(slot.text)
                + "\" alpha " + Alpha(slot.text)
                + " crown " + (crown ? "on" : "off") + " speaker " + (speaker ? "on" : "off")
                + " at " + Pos(slot.transform, RootCanvas(slot.text.canvas)));
        }
    }

    // The text as drawn: the size and alpha tags the layout reads are not shown, lines are joined by " / ".
    private static string Shown(TMP_Text text)
    {
        // With rich text on, RichTags are removed before newlines are joined, so
        // "<size=50%>Ana</size>\n12m" prints as "Ana / 12m". With rich text off, the tags print as
        // they are.
        string shown = text.richText ? RichTags.Replace(text.text, "") : text.text;
        return shown.Replace("\n", " / ");
    }

    // With size tags, the point size of each line as last laid out.
    private static string LineSizes(TMP_Text text)
    {
        TMP_TextInfo info = text.textInfo;
        // Nothing prints unless rich text is on, size tags are present and textInfo still matches
        // the text. havePropertiesChanged means the text changed after it was last laid out.
        if (!text.richText || !text.text.Contains("<size=") || text.havePropertiesChanged || info == null)
        {
            return "";
        }

        // Each line reports the largest point size among its characters, with newlines excluded.
        // For example, a line of 24 pt and 18 pt characters prints 24, and a line with no counted
        // characters prints 0.
        float[] sizes = new float[info.lineCount];
        for (int i = 0; i < info.characterCount; i++)
        {
            TMP_CharacterInfo c = info.characterInfo[i];
            if (c.lineNumber >= 0 && c.lineNumber < sizes.Length && c.character != '\n')
            {
                sizes[c.lineNumber] = Mathf.Max(sizes[c.lineNumber], c.pointSize);
            }
        }

        return " lines " + string.Join(",", sizes.Select(f => f.ToString("0.#", Inv)));
    }

    /// <summary>
    /// Keeps the last canvas found while walking up, so the result is the outermost canvas above,
    /// or the given canvas when none is above. A null canvas gives null.
    /// </summary>
    private static Canvas RootCanvas(Canvas canvas)
    {
        Canvas root = canvas;
        for (Transform t = canvas != null ? canvas.transform.parent : null; t != null; t = t.parent)
        {
            Canvas above = t.GetComponent<Canvas>();
            if (above != null)
            {
                root = above;
            }
        }

        return root;
    }

    // Under an overlay canvas world positions are screen pixels; other canvases go through their camera.
    private static string Pos(Transform node, Canvas root)
    {
        // A null or overlay root prints the world position as it is. Otherwise the position is
        // projected through the root's world camera, or through Camera.main when that is unset.
        Vector3 p = node.position;
        if (root != null && root.renderMode != RenderMode.ScreenSpaceOverlay)
        {
            Camera camera = root.worldCamera != null ? root.worldCamera : Camera.main;
            p = RectTransformUtility.WorldToScreenPoint(camera, p);
        }

        return p.x.ToString("0.0", Inv) + "," + p.y.ToString("0.0", Inv);
    }

    // The colour's alpha times every CanvasGroup from the graphic up to the root.
    private static string Alpha(Graphic graphic)
    {
        // The walk starts at the graphic's own object, so a CanvasGroup there counts too. For
        // example, colour alpha 0.8 under groups of 0.5 and 1 prints 0.40.
        float alpha = graphic.color.a;
        for (Transform t = graphic.transform; t != null; t = t.parent)
        {
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group != null)
            {
                alpha *= group.alpha;
            }
        }

        return alpha.ToString("0.00", Inv);
    }

    private static string Rgb(Color c)
    {
        return c.r.ToString("0.000", Inv) + "," + c.g.ToString("0.000", Inv) + "," + c.b.ToString("0.000", Inv);
    }

    // ---- arguments ----

    private static void Args(string[] w, int count)
    {
        // count includes the command word, so Args(w, 2) means exactly one argument, and the
        // message then says "takes 1 argument(s)".
        if (w.Length != count)
        {
            throw new CommandException(w[0] + " takes " + (count - 1).ToString(Inv) + " argument(s)");
        }
    }

    private static void NeedRest(string rest, string usage)
    {
        if (rest.Length == 0)
        {
            throw new CommandException("usage: " + usage);
        }
    }

    private static Character Player(string name)
    {
        Character character = GameDriver.Find(name);
        if (character == null)
        {
            throw new CommandException("no player named '" + name + "'");
        }

        return character;
    }

    private static string UserId(Character character)
    {
        object id = null;
        // The null-conditional calls leave id null when there is no photon view or owner. A value
        // that is not a string also ends in the error below.
        character.photonView?.Owner?.CustomProperties.TryGetValue("UserID", out id);
        return id as string ?? throw new CommandException(character.name + " has no UserID");
    }

    private static bool OnOff(string word)
    {
        switch (word.ToLowerInvariant())
        {
            case "on":
                return true;
            case "off":
                return false;
            default:
                throw new CommandException("expected on or off, got '" + word + "'");
        }
    }

    private static float Num(string word)
    {
        // Invariant TryParse accepts "NaN" and "Infinity", so the finite check is what rejects
        // them. "1e3" passes as 1000.
        if (!float.TryParse(word, NumberStyles.Float, Inv, out float value) || !float.IsFinite(value))
        {
            throw new CommandException("not a number: '" + word + "'");
        }

        return value;
    }

    private static int Int(string word)
    {
        if (!int.TryParse(word, NumberStyles.Integer, Inv, out int value))
        {
            throw new CommandException("not a whole number: '" + word + "'");
        }

        return value;
    }

    private static Vector3 Vec(string[] w, int first)
    {
        return new Vector3(Num(w[first]), Num(w[first + 1]), Num(w[first + 2]));
    }

    private static KeyCode Key(string word)
    {
        // Enum.TryParse also takes numbers; only Unity's key names count.
        if (word.Length == 0 || char.IsDigit(word[0]) || word[0] == '-'
            || !Enum.TryParse(word, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
        {
            throw new CommandException("unknown key '" + word + "'");
        }

        return key;
    }

    /// <summary>A mistake in a command line, printed as its error line.</summary>
    private sealed class CommandException : Exception
    {
        public CommandException(string message) : base(message)
        {
        }
    }
}
