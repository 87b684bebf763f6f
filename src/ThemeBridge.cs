// Follows the TimeTheme mod's day and night colours without referencing it: the mod is found through the
// chainloader by its GUID, and its OnThemeChanged is hooked by reflection.
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BetterPlayerDistance
{
    internal static class ThemeBridge
    {
        private const string TimeThemeGuid = "com.github.MiiMii1205.TimeTheme";
        /// <summary>TimeTheme's own day-to-night transition time, so both move together.</summary>
        private const float BlendSeconds = 0.25f;

        private static readonly Color DayText = new Color(0.8745f, 0.8549f, 0.7608f);
        private static readonly Color NightText = new Color(0.651f, 0.376f, 0.753f);
        /// <summary>The vanilla dark olive outline; Unchanged keeps it at night.</summary>
        private static readonly Color DayOutline = new Color(0.196f, 0.18f, 0.098f);
        private static readonly Color DeepPurpleOutline = new Color(0.18f, 0.06f, 0.26f);
        private static readonly Color DarkBlueVioletOutline = new Color(0.12f, 0.1f, 0.32f);

        private static bool _hooked;
        // The game starts by day. The blend runs from _blendFrom toward _blendTarget since _changedAt.
        private static float _blendFrom;
        private static float _blendTarget;
        private static float _changedAt;

        public static bool Installed
        {
            get
            {
                bool installed = Chainloader.PluginInfos.ContainsKey(TimeThemeGuid);
                if (installed && !_hooked) Hook();
                return installed;
            }
        }

        public static bool IsActive => Installed && Configuration.FollowTimeTheme != null && Configuration.FollowTimeTheme.Value;

        public static Color MainTextColor => IsActive ? Color.Lerp(DayText, NightText, NightBlend) : DayText;

        public static Color OutlineColor => IsActive ? Color.Lerp(DayOutline, NightOutlineColor, NightBlend) : DayOutline;

        private static Color NightOutlineColor
        {
            get
            {
                switch (Configuration.NightOutline != null ? Configuration.NightOutline.Value : NightOutlineEnum.FollowVanilla)
                {
                    case NightOutlineEnum.DeepPurple: return DeepPurpleOutline;
                    case NightOutlineEnum.DarkBlueViolet: return DarkBlueVioletOutline;
                    default: return DayOutline;
                }
            }
        }

        /// <summary>0 by day, 1 at night, moving between them over BlendSeconds after each change.</summary>
        private static float NightBlend =>
            Mathf.MoveTowards(_blendFrom, _blendTarget, Mathf.Max(0f, Time.unscaledTime - _changedAt) / BlendSeconds);

        private static void Hook()
        {
            _hooked = true;
            Type plugin = Chainloader.PluginInfos[TimeThemeGuid].Instance?.GetType();
            FieldInfo field = plugin?.GetField("OnThemeChanged", BindingFlags.Public | BindingFlags.Static);
            if (field == null || field.FieldType != typeof(Action<bool>))
            {
                Plugin.Log?.LogWarning("TimeTheme found, but not its OnThemeChanged; colours stay by day.");
                return;
            }
            field.SetValue(null, (Action<bool>)field.GetValue(null) + OnThemeChanged);
        }

        private static void OnThemeChanged(bool isDay)
        {
            _blendFrom = NightBlend;
            _blendTarget = isDay ? 0f : 1f;
            _changedAt = Time.unscaledTime;
        }
    }
}
