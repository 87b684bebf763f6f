// Stand-in for the game's overhead name tags (PEAK's UIPlayerNames and PlayerName): a fixed set of HUD slots,
// one per remote player, each showing the nickname over the player's head with a host crown and a speaker icon.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerNames : MonoBehaviour
{
    // Alpha units per second a slot fades toward its target.
    private const float FadePerSecond = 5f;

    // Half-angle of the view cone, in degrees, inside which names show.
    private const float ViewAngle = 45f;

    public PlayerName[] playerNameText;
    public Sprite[] audioSprites;
    public Sprite mutedAudioSprite;
    public float audioImageTimeoutMax = 1f;

    // Slots in use after the last frame; slots freed since then get DisableName once.
    private int _slotsInUse;

    private void Update()
    {
        IReadOnlyList<Character> players = GameDriver.Players;
        Transform cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
        int count = Mathf.Min(players.Count, playerNameText.Length);
        for (int i = 0; i < count && cam != null; i++)
        {
            IsLookedAt lookedAt = players[i] != null ? players[i].GetComponentInChildren<IsLookedAt>(true) : null;
            if (lookedAt == null || lookedAt.playerNamePos == null)
            {
                continue;
            }

            Vector3 namePos = lookedAt.playerNamePos.position;
            bool visible = Vector3.Distance(cam.position, lookedAt.transform.position) < lookedAt.visibleDistance
                && Vector3.Angle(cam.forward, namePos - cam.position) < ViewAngle;
            int amplitude = lookedAt.mouth != null ? lookedAt.mouth.amplitudeIndex : 0;
            UpdateName(i, namePos, visible, amplitude);
        }

        // Slot i belongs to the i-th remote player, so a departure frees the last slot.
        for (int i = count; i < _slotsInUse; i++)
        {
            DisableName(i);
        }

        _slotsInUse = count;
    }

    /// <summary>Shows slot index for the index-th remote player, its tag drawn at the world position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateName(int index, Vector3 position, bool visible, int speakingAmplitude)
    {
        IReadOnlyList<Character> players = GameDriver.Players;
        if (playerNameText == null || index < 0 || index >= playerNameText.Length || index >= players.Count)
        {
            return;
        }

        PlayerName slot = playerNameText[index];
        Character character = players[index];
        if (slot == null || character == null)
        {
            return;
        }

        slot.characterInteractable.character = character;
        if (!slot.gameObject.activeSelf)
        {
            slot.gameObject.SetActive(true);
        }

        Player owner = character.photonView != null ? character.photonView.Owner : null;
        string nickname = owner != null ? owner.NickName : character.name;
        // Only a change marks the text for a new layout.
        if (slot.text.text != nickname)
        {
            slot.text.text = nickname;
        }

        // The slots sit under an overlay canvas, where world positions are screen pixels.
        Camera camera = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
        if (camera != null)
        {
            Vector3 screen = camera.WorldToScreenPoint(position);
            screen.z = 0f;
            slot.transform.position = screen;
        }

        bool host = owner != null && owner.IsMasterClient;
        if (slot.hostStar.activeSelf != host)
        {
            slot.hostStar.SetActive(host);
        }

        slot.audioImage.enabled = speakingAmplitude > 0;
        if (speakingAmplitude > 0 && audioSprites != null && audioSprites.Length > 0)
        {
            slot.audioImage.sprite = audioSprites[Mathf.Clamp(speakingAmplitude * 2, 0, audioSprites.Length - 1)];
        }

        slot.group.alpha = Mathf.MoveTowards(slot.group.alpha, visible ? 1f : 0f, Time.deltaTime * FadePerSecond);
    }

    /// <summary>Hides a slot no player uses any more.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisableName(int index)
    {
        if (playerNameText == null || index < 0 || index >= playerNameText.Length || playerNameText[index] == null)
        {
            return;
        }

        // The slot goes back to how the HUD starts it: faded out, inactive, owned by nobody.
        PlayerName slot = playerNameText[index];
        slot.characterInteractable.character = null;
        slot.group.alpha = 0f;
        slot.gameObject.SetActive(false);
    }
}

/// <summary>One name slot: its fade group, nickname text, crown, speaker icon and owner.</summary>
public class PlayerName : MonoBehaviour
{
    public CanvasGroup group;
    public TextMeshProUGUI text;

    /// <summary>Shown for the master client; holds a crown Image.</summary>
    public GameObject hostStar;
    public Image audioImage;
    public CharacterInteractible characterInteractable;
}
