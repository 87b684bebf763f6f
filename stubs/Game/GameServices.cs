// Stand-in for the game's global services (PEAK's MainCamera, GUIManager, LocalizedText, AudioLevels):
// the singletons and static settings the plug-in looks up.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Marks the gameplay camera.</summary>
public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }
}

/// <summary>The HUD root (GAME/GUIManager).</summary>
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public UIPlayerNames playerNames;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }
}

public static class LocalizedText
{
    public enum Language
    {
        English,
        SimplifiedChinese,
        TraditionalChinese,
        Japanese
    }

    public static Language CURRENT_LANGUAGE = Language.English;
}

/// <summary>Per-player voice volume the local player has set; 0 is muted.</summary>
public static class AudioLevels
{
    private static readonly Dictionary<string, float> _levels = new Dictionary<string, float>();

    public static float GetPlayerLevel(string userId)
    {
        // Players never adjusted play at full volume.
        return userId != null && _levels.TryGetValue(userId, out float level) ? level : 1f;
    }

    /// <summary>Stand-in extra: what the game's volume slider would set.</summary>
    public static void SetPlayerLevel(string userId, float level)
    {
        _levels[userId] = Mathf.Clamp01(level);
    }

    /// <summary>Stand-in extra: every player back to full volume.</summary>
    public static void Reset()
    {
        _levels.Clear();
    }
}
