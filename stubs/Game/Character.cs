// Stand-in for the game's character (PEAK's Character) and the parts of it the plug-in reads: its state
// (CharacterData), input, references (afflictions, customization) and CharacterStats. GameDriver creates them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>A player in the scene, local or remote.</summary>
public class Character : MonoBehaviour
{
    /// <summary>The player this machine controls.</summary>
    public static Character localCharacter;

    /// <summary>Every live character, in creation order.</summary>
    public static List<Character> AllCharacters = new List<Character>();

    public bool isBot;
    public CharacterData data = new CharacterData();
    public CharacterInput input = new CharacterInput();
    public CharacterRefs refs = new CharacterRefs();
    public PhotonView photonView;

    private void Awake()
    {
        // The PhotonView is added before the character, so its owner is known here.
        photonView = GetComponent<PhotonView>();
        int actor = photonView != null && photonView.Owner != null ? photonView.Owner.ActorNumber : 0;
        // A golden-ratio step round the hue circle keeps neighbouring actors far apart in colour.
        refs.customization.PlayerColor = Color.HSVToRGB(actor * 0.618034f % 1f, 0.65f, 0.95f);
        AllCharacters.Add(this);
    }

    // The plug-in postfixes this to give the player a label, so it stays a real, non-inlined method.
    // The stand-in has nothing left to set up once Awake has run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    private void Update()
    {
        // A downed player bleeds out over a minute, then dies.
        if (!data.fullyPassedOut || data.dead)
        {
            return;
        }

        data.deathTimer = Mathf.Min(1f, data.deathTimer + Time.deltaTime / 60f);
        if (data.deathTimer >= 1f)
        {
            data.dead = true;
            data.fullyPassedOut = false;
        }
    }

    // The plug-in prefixes this to drop the player's label before the object goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this))
        {
            localCharacter = null;
        }
    }
}

/// <summary>The character's live state.</summary>
public class CharacterData
{
    /// <summary>Downed: the death timer runs.</summary>
    public bool fullyPassedOut;
    public bool dead;

    /// <summary>0 when downed, 1 at death.</summary>
    public float deathTimer;
    public bool isCarried;
    public Character carrier;
}

public class CharacterInput
{
    public bool interactIsPressed;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions = new CharacterAfflictions();
    public CharacterCustomization customization = new CharacterCustomization();
}

public class CharacterAfflictions
{
    public bool isStruggling;
    public bool willZombify;
}

public class CharacterCustomization
{
    public Color PlayerColor = Color.white;
}

public static class CharacterStats
{
    /// <summary>Game metres per world unit.</summary>
    public static float unitsToMeters = 0.4f;
}
