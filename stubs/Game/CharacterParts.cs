// Stand-in for the game's small character parts (PEAK's IsLookedAt, AnimatedMouth, CharacterInteractible):
// where a player's name sits, how loud it talks, and which character a name slot belongs to.
using UnityEngine;

/// <summary>On a child of the character; its position is what the camera's distance is measured to.</summary>
public class IsLookedAt : MonoBehaviour
{
    /// <summary>The game's default name range, in world units.</summary>
    public static float VisibilityDistance = 10f;

    /// <summary>This character's name range, in world units.</summary>
    public float visibleDistance = 10f;

    /// <summary>Where the name tag is drawn, above the head.</summary>
    public Transform playerNamePos;
    public AnimatedMouth mouth;
}

public class AnimatedMouth : MonoBehaviour
{
    /// <summary>Voice loudness bucket: 0 silent, higher is louder.</summary>
    public int amplitudeIndex;
}

public class CharacterInteractible : MonoBehaviour
{
    public Character character;
}
