// Stand-in extra, no counterpart in the game: plays the game's part for the host and the tests. It builds the
// scene PEAK would load (HUD with name slots, camera, local player, fonts), lets remote players join and
// leave, reloads the scene, and resets every static of the game and Photon stand-ins.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameDriver
{
    public const string SceneName = "Level_0";
    public const int SlotCount = 8;

    private static readonly Color NameColor = new Color(0.8745f, 0.8549f, 0.7608f, 1f);
    // The game's own value is not known here; the stand-in uses the plug-in's day outline (ThemeBridge.DayOutline).
    private static readonly Color NameOutline = new Color(0.196f, 0.18f, 0.098f, 1f);

    // A remote player outlives scene loads as a Photon player; only its Character object is rebuilt.
    private sealed class Seat
    {
        public Player Player;
        public bool Bot;
        public Vector3 Position;
        public Character Character;
    }

    private static readonly List<Seat> _seats = new List<Seat>();
    private static readonly List<Character> _players = new List<Character>();
    private static Player _localPlayer;
    private static int _nextActor = 2;

    // Assets, not scene objects: a scene load keeps them, Reset destroys them.
    private static Sprite _crown;
    private static Sprite[] _speakers;
    private static Sprite _muted;

    /// <summary>Remote players in join order; the i-th uses name slot i.</summary>
    public static IReadOnlyList<Character> Players => _players;

    /// <summary>Builds the scene through the scene-load hook and enters the room. Does nothing if it stands.</summary>
    public static void Build()
    {
        SceneManager.BuildScene = BuildScene;
        PhotonNetwork.InRoom = true;
        if (GUIManager.instance == null)
        {
            BuildScene(SceneName);
        }
    }

    /// <summary>A remote player enters the room with the next actor number (2, 3, ...).</summary>
    public static Character Join(string name, Vector3 position, bool host = false, bool bot = false)
    {
        if (host)
        {
            // A room has one master client.
            foreach (Seat other in _seats)
            {
                other.Player.IsMasterClient = false;
            }

            if (_localPlayer != null)
            {
                _localPlayer.IsMasterClient = false;
            }
        }

        Seat seat = new Seat { Player = NewPlayer(_nextActor++, name, host), Bot = bot, Position = position };
        seat.Character = Spawn(seat.Player, position, bot);
        _seats.Add(seat);
        RefreshPlayers();
        return seat.Character;
    }

    /// <summary>A remote player leaves the room: its object is destroyed and its name slot freed.</summary>
    public static void Leave(Character character)
    {
        int index = _seats.FindIndex(s => ReferenceEquals(s.Character, character));
        if (index < 0)
        {
            return;
        }

        _seats.RemoveAt(index);
        RefreshPlayers();
        if (character != null)
        {
            Object.Destroy(character.gameObject);
        }
    }

    /// <summary>The remote player with that nickname, else the local one if it has it, else null.</summary>
    public static Character Find(string name)
    {
        foreach (Seat seat in _seats)
        {
            if (seat.Player.NickName == name)
            {
                return seat.Character;
            }
        }

        return _localPlayer != null && _localPlayer.NickName == name ? Character.localCharacter : null;
    }

    /// <summary>A new font asset with an atlas and an outline-capable material, found by Resources.</summary>
    public static TMP_FontAsset AddFont(string name)
    {
        TMP_FontAsset font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = name;
        font.atlasTexture = new Texture2D(64, 64) { name = name + " Atlas" };
        Material material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
        material.SetColor(ShaderUtilities.ID_OutlineColor, Color.black);
        font.material = material;
        return font;
    }

    /// <summary>Loads the scene again: every player comes back as a new object, where it stood.</summary>
    public static void ReloadScene()
    {
        foreach (Seat seat in _seats)
        {
            if (seat.Character != null)
            {
                seat.Position = seat.Character.transform.position;
            }
        }

        SceneManager.BuildScene = BuildScene;
        SceneManager.LoadScene(SceneName);
    }

    /// <summary>A fresh world: no objects, no players, every game and Photon static back to its start.</summary>
    public static void Reset()
    {
        EngineLoop.Reset();
        _seats.Clear();
        _players.Clear();
        _localPlayer = null;
        _nextActor = 2;
        _crown = null;
        _speakers = null;
        _muted = null;
        Character.AllCharacters.Clear();
        Character.localCharacter = null;
        MainCamera.instance = null;
        GUIManager.instance = null;
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        IsLookedAt.VisibilityDistance = 10f;
        CharacterStats.unitsToMeters = 0.4f;
        AudioLevels.Reset();
        PhotonNetwork.Reset();
    }

    // The SceneManager.BuildScene hook: what a load of the level creates.
    private static void BuildScene(string sceneName)
    {
        if (Resources.Load<TMP_FontAsset>("LiberationSans SDF") == null)
        {
            AddFont("LiberationSans SDF");
        }

        TMP_FontAsset noto = Resources.Load<TMP_FontAsset>("NotoSans SDF");
        if (noto == null)
        {
            noto = AddFont("NotoSans SDF");
        }

        if (Resources.Load<TMP_Settings>("TMP Settings") == null)
        {
            ScriptableObject.CreateInstance<TMP_Settings>().name = "TMP Settings";
        }

        GameObject camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        camera.transform.position = new Vector3(0f, 1.6f, 0f);
        camera.AddComponent<Camera>();
        camera.AddComponent<MainCamera>();

        BuildHud(noto);

        _localPlayer ??= NewPlayer(1, "Me", false);
        Character.localCharacter = Spawn(_localPlayer, Vector3.zero, false);
        foreach (Seat seat in _seats)
        {
            seat.Character = Spawn(seat.Player, seat.Position, seat.Bot);
        }

        RefreshPlayers();
    }

    private static void BuildHud(TMP_FontAsset font)
    {
        GameObject game = new GameObject("GAME");
        GameObject gui = new GameObject("GUIManager", typeof(RectTransform));
        gui.transform.SetParent(game.transform, false);
        Canvas canvas = gui.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        CanvasScaler scaler = gui.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        gui.AddComponent<GraphicRaycaster>();
        GUIManager manager = gui.AddComponent<GUIManager>();

        RectTransform namesRect = UiChild("UIPlayerNames", gui.transform, Vector2.zero);
        namesRect.anchorMin = Vector2.zero;
        namesRect.anchorMax = Vector2.one;
        UIPlayerNames names = namesRect.gameObject.AddComponent<UIPlayerNames>();
        manager.playerNames = names;

        if (_crown == null)
        {
            _crown = MakeSprite("Crown", 32, new Color32(255, 200, 40, 255));
            _muted = MakeSprite("Speaker Muted", 24, new Color32(200, 60, 60, 255));
            _speakers = new Sprite[5];
            for (int i = 0; i < _speakers.Length; i++)
            {
                byte shade = (byte)(120 + 30 * i);
                _speakers[i] = MakeSprite("Speaker " + i, 24, new Color32(shade, shade, shade, 255));
            }
        }

        names.audioSprites = _speakers;
        names.mutedAudioSprite = _muted;

        // One outlined material shared by every slot, as a font's preset would be.
        Material outlined = new Material(font.material) { name = font.name + " Outline" };
        outlined.SetColor(ShaderUtilities.ID_OutlineColor, NameOutline);
        names.playerNameText = new PlayerName[SlotCount];
        for (int i = 0; i < SlotCount; i++)
        {
            names.playerNameText[i] = BuildSlot(i, namesRect, font, outlined);
        }
    }

    private static PlayerName BuildSlot(int index, Transform parent, TMP_FontAsset font, Material outlined)
    {
        RectTransform slotRect = UiChild("PlayerName " + index, parent, new Vector2(300f, 40f));
        GameObject slotObject = slotRect.gameObject;
        PlayerName slot = slotObject.AddComponent<PlayerName>();
        slot.group = slotObject.AddComponent<CanvasGroup>();
        slot.group.alpha = 0f;
        slot.characterInteractable = slotObject.AddComponent<CharacterInteractible>();

        RectTransform textRect = UiChild("Name", slotRect, Vector2.zero);
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        TextMeshProUGUI text = textRect.gameObject.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSharedMaterial = outlined;
        text.fontSize = 24f;
        text.color = NameColor;
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = false;
        text.text = "";
        slot.text = text;

        // The crown sits above the name; the speaker to its right.
        RectTransform starRect = UiChild("HostStar", slotRect, new Vector2(32f, 32f));
        starRect.anchoredPosition = new Vector2(0f, 34f);
        starRect.gameObject.AddComponent<Image>().sprite = _crown;
        starRect.gameObject.SetActive(false);
        slot.hostStar = starRect.gameObject;

        RectTransform audioRect = UiChild("AudioImage", slotRect, new Vector2(24f, 24f));
        audioRect.anchoredPosition = new Vector2(110f, 0f);
        slot.audioImage = audioRect.gameObject.AddComponent<Image>();
        slot.audioImage.sprite = _speakers[0];
        slot.audioImage.enabled = false;

        // Unused slots stay hidden until UpdateName hands them to a player.
        slotObject.SetActive(false);
        return slot;
    }

    private static Character Spawn(Player owner, Vector3 position, bool bot)
    {
        GameObject root = new GameObject($"Character [{owner.NickName} : {owner.ActorNumber}]");
        root.transform.position = position;
        // Before the Character, whose Awake reads the owner.
        root.AddComponent<PhotonView>().Owner = owner;

        Transform misc = Child("Misc", Child("Scout", root.transform, Vector3.zero), Vector3.zero);
        Child("CharacterLight", misc, Vector3.up);

        // The head, a unit up; the name tag 2 units above the root.
        Transform head = Child("Head", root.transform, Vector3.up);
        IsLookedAt lookedAt = head.gameObject.AddComponent<IsLookedAt>();
        lookedAt.mouth = head.gameObject.AddComponent<AnimatedMouth>();
        lookedAt.playerNamePos = Child("NamePos", head, Vector3.up);

        Character character = root.AddComponent<Character>();
        character.isBot = bot;
        return character;
    }

    private static Player NewPlayer(int actor, string name, bool host)
    {
        Player player = new Player { ActorNumber = actor, NickName = name, IsMasterClient = host };
        player.CustomProperties["UserID"] = "user-" + actor;
        return player;
    }

    private static void RefreshPlayers()
    {
        _players.Clear();
        foreach (Seat seat in _seats)
        {
            _players.Add(seat.Character);
        }
    }

    private static Transform Child(string name, Transform parent, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    private static RectTransform UiChild(string name, Transform parent, Vector2 size)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        return rect;
    }

    private static Sprite MakeSprite(string name, int size, Color32 color)
    {
        Texture2D texture = new Texture2D(size, size) { name = name };
        Color32[] pixels = new Color32[size * size];
        System.Array.Fill(pixels, color);
        texture.SetPixels32(pixels);
        texture.Apply();
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }
}
