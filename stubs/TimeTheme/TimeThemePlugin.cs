// Stand-in for the TimeTheme mod: a BepInEx plug-in that switches the game's UI between day and night colours and
// tells listeners through its public static OnThemeChanged (argument: isDay). Present only when the host installs it.
using System;
using BepInEx;
using UnityEngine;

namespace TimeTheme
{
    [BepInPlugin("com.github.MiiMii1205.TimeTheme", "TimeTheme", "1.0.0")]
    public class TimeThemePlugin : BaseUnityPlugin
    {
        public static Action<bool> OnThemeChanged;

        private static readonly Color DayText = new Color(0.8745f, 0.8549f, 0.7608f);
        private static readonly Color NightText = new Color(0.651f, 0.376f, 0.753f);

        /// <summary>Recolours the first name slot, the colour source of the others, and raises OnThemeChanged.</summary>
        public static void SetDay(bool isDay)
        {
            var names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            if (names != null && names.playerNameText.Length > 0)
                names.playerNameText[0].text.color = isDay ? DayText : NightText;
            OnThemeChanged?.Invoke(isDay);
        }
    }
}
