/*
 * Holds the mod's BepInEx settings as static ConfigEntry fields and fixed constants, plus helpers
 * that turn them into sizes, offsets, colors and status strings. Initialize must run before other
 * code reads the entries. It first migrates the file on disk (distance units, then renamed or
 * obsolete keys), reloads it, and only then binds, so each Bind sees the upgraded values. Most
 * Resolve helpers null-check their entry and fall back to the Bind default, so they also work
 * before binding. IsIconDisplay, GetIconIndex and GetStatusText have no such check and need the
 * downed entries bound. The two color properties read ThemeBridge on every access.
 */
using System.IO;
using System.Text;
using BepInEx.Configuration;
using PeakGameMeters;
using UnityEngine;

namespace BetterPlayerDistance
{
    public static class Configuration
    {
        // Hoping to customize as many thing as possible

        //1. 基础 (Basic) 
        public static ConfigEntry<bool> ShowDistance;
        public static ConfigEntry<bool> ShowDistanceUpClose;
        public static ConfigEntry<bool> CompatibilityMode;
        public static ConfigEntry<KeyCode> ToggleKey;
        public static ConfigEntry<TriggerModeEnum> TriggerMode;           // AlwaysOn：常显（默认全程，可按热键隐藏/恢复）。
        /// <summary>
        /// Seconds labels stay up after one press in Toggle mode. Initialize takes both its default
        /// and its lower bound from FixedDownedDeadMarkerDuration, so the allowed range is 10 to
        /// 9999.
        /// </summary>
        public static ConfigEntry<float> ToggleDuration;
        /// <summary>
        /// Seconds labels linger after the key is released in Hold mode, bound from 0 up to
        /// FixedDownedDeadMarkerDuration (10).
        /// </summary>
        public static ConfigEntry<float> HoldKeepDuration;
        /// <summary>
        /// Stored in game metres: the default is 1000 times CharacterStats.unitsToMeters and the
        /// range is 50 to 1500 times it. Older files holding raw units are converted once by
        /// GameMeterMigration before binding.
        /// </summary>
        public static ConfigEntry<float> MaxDistance;
        /// <summary>
        /// Added to the vanilla name size by ApplyNameFontSizeOffset; bound to -20..20, and the
        /// resulting size is clamped to at least 1.
        /// </summary>
        public static ConfigEntry<float> NameFontSizeOffset;
        /// <summary>
        /// An offset added to 0.85 times the name size in ResolveDistFontSize, not an absolute
        /// size.
        /// </summary>
        public static ConfigEntry<float> DistFontSize;
        /// <summary>
        /// Shift in UI pixels at the 1080p reference, multiplied by the UI scale in
        /// ResolveNameDistanceHeight.
        /// </summary>
        public static ConfigEntry<float> NameDistanceHeight;

        //2. 界面 (UI) 
        public static ConfigEntry<float> GlobalOpacity;
        /// <summary>
        /// Scales only the outline and shadow of the name and distance, from 0 to 1; the glyph fill
        /// is left to GlobalOpacity.
        /// </summary>
        public static ConfigEntry<float> NameShadowOpacity;
        public static ConfigEntry<float> LineGap;
        // 配色跟随 TimeTheme 模组：装了它就随白天/夜晚取色（与之同步的 0.25 秒
        // 过渡），没装就无效果。详见 ThemeBridge.cs。
        public static ConfigEntry<bool> FollowTimeTheme;
        public static ConfigEntry<NightOutlineEnum> NightOutline;
                                                    // 夜间描边色。
        // 房主皇冠相对名字可见字形的世界单位偏移；不移动名字或距离。
        public static ConfigEntry<float> HostCrownGap;      // X: + 向左远离；- 向右贴近/重叠。
        public static ConfigEntry<float> HostCrownOffsetY;  // Y: + 向上；- 向下。
        // 每次缩放都会通过这些新偏移重取最新名字边界，避免固定坐标随字号脱节。
        public const float DefaultHostCrownGap = -4.4f;
        public const float DefaultHostCrownOffsetY = 0.9f;
        // 皇冠可见高度按 0.95 倍当前名字字高动态缩放。
        public const float HostCrownSizeRatio = 0.95f;
        // 行距（行与行之间的间距）：0 = TMP 默认行布局；8 为刻意放宽的默认值。
        // 这里的单位是 TMP 基础 36 号字的百分比，不是名字字号的百分比。
        public const float LineSpacingPercent = 8f;
        // 距离默认字号为名字的 0.85 倍；Distance Font Size 在此基础上偏移。
        public const float VanillaDistSizeRatio = 0.85f;

        //3. 昏迷指向 (Downed Pointer) 
        public static ConfigEntry<bool> EnableDownedLabel;        // 地图内头顶图标开关
        public static ConfigEntry<DownedDisplayEnum> DownedDisplay;   // 昏迷：图标或颜文字
        public static ConfigEntry<DeadDisplayEnum> DeadDisplay;      // 死亡：图标或颜文字
        public static ConfigEntry<bool> DownedTextPlayerColor;    // 颜文字详情配色：按玩家颜色
        public static ConfigEntry<bool> DownedTextOutlinePlayerColor; // 颜文字详情描边：按玩家颜色
        public static ConfigEntry<bool> EnableDownedEdgeIndicator;    // 屏幕边缘图标开关
        public static ConfigEntry<EdgeTextModeEnum> DownedEdgeText;   // 边缘文字显示
        public static ConfigEntry<float> DownedFontSize;              // 昏迷/死亡标签（图标或颜文字）字号
        public static ConfigEntry<float> DownedIconSize;              // 地图内头顶图标大小
        public static ConfigEntry<float> DownedEdgeIconSize;          // 边缘图标大小
        public static ConfigEntry<float> DownedRingWidth;             // 边缘圆环厚度
        public static ConfigEntry<float> DownedNearNameGap;           // 地图内无要素时图标与名字的间距
        public const float FixedShadowAlpha = 0.8f;                   // 内部固定阴影强度（不再提供调节）
        public const float FixedDownedEdgeMargin = 60f;               // 边缘指示器距屏幕边缘（像素，不再提供调节）
        public const float FixedDownedBreathPeriod = 1.5f;            // 昏迷呼吸周期（秒，外部不可调）
        public const float FixedDownedBreathMinAlpha = 0.6f;          // 昏迷呼吸最低点比例（外部不可调）
        public const float FixedDownedDeadMarkerDuration = 10f;       // 死亡(复活)标记停留秒数（外部不可调）
        public const bool FixedHighQuality = false;                   // 边缘精细渲染（外部不再开放；保留 false 作内部开关）
        public const float ShadowSpreadRatio = 0.09375f;              // 阴影扩散 x = fontSizeX × 0.09375

        // 调试选项（BepInEx 控制台输出、Insert 调试菜单）
        public static ConfigEntry<bool> DebugMode;
        public static ConfigEntry<KeyCode> DebugMenuKey;

        // 禁用缺字警告（全局 TMP 开关）
        public static ConfigEntry<bool> DisableTMPWarnings;

        /// <summary>
        /// ConfigurationMigration repeats the first two names wrapped in brackets, and the
        /// distance-migration predicate in Initialize compares against CAT_UI. Renaming a section
        /// here means updating those as well.
        /// </summary>
        private const string CAT_BASIC = "1. 基础 (Basic)";
        private const string CAT_UI = "2. 界面 (UI)";
        private const string CAT_DEBUG = "4. 调试 (Debug)";

        /// <summary>
        /// False both before binding and when the option is off.
        /// </summary>
        public static bool IsCompatibilityMode => CompatibilityMode != null && CompatibilityMode.Value;

        /// <summary>
        /// Returns the live entry value, or the default constant above while Initialize has not yet
        /// bound the entry; the next line works the same way.
        /// </summary>
        public static float ResolveHostCrownGap() => HostCrownGap != null ? HostCrownGap.Value : DefaultHostCrownGap;
        public static float ResolveHostCrownOffsetY() => HostCrownOffsetY != null ? HostCrownOffsetY.Value : DefaultHostCrownOffsetY;

        /// <summary>
        /// LineSpacingPercent is both the Bind default and the fallback before binding.
        /// </summary>
        public static float ResolveLineSpacing() => LineGap != null ? LineGap.Value : LineSpacingPercent;

        /// <summary>
        /// Clamps to 1 so a large negative offset cannot yield a zero or negative size: an original
        /// of 3 with offset -5 gives -2, returned as 1. An unbound entry counts as offset 0.
        /// </summary>
        public static float ApplyNameFontSizeOffset(float originalSize)
        {
            float offset = NameFontSizeOffset != null ? NameFontSizeOffset.Value : 0f;
            return Mathf.Max(1f, originalSize + offset);
        }

        /// <summary>
        /// Divides by vanillaScale to get the unscaled size, applies the user offset, scales back
        /// up, then divides by canvasScale. Example: 32 px at vanillaScale 2 and canvasScale 0.5
        /// with offset +1 goes 16, 17, 34, then 68.
        /// </summary>
        public static float ResolveNameFontSize(float vanillaPixelSize, float canvasScale,
            float vanillaScale = 1f)
        {
            // A non-positive size or a near-zero scale would divide by zero or produce nonsense,
            // so a base of 16 with the offset applied is used instead.
            if (vanillaPixelSize <= 0f || canvasScale <= 0.0001f || vanillaScale <= 0.0001f)
                return ApplyNameFontSizeOffset(16f);
            return ApplyNameFontSizeOffset(vanillaPixelSize / vanillaScale) *
                vanillaScale / canvasScale;
        }
        /// <summary>
        /// The distance size follows the final name size: a name of 20 gives 17 at offset 0 and 15
        /// at offset -2, never below 1.
        /// </summary>
        public static float ResolveDistFontSize(float nameSize)
        {
            float offset = DistFontSize != null ? DistFontSize.Value : 0f;
            return Mathf.Max(1f, nameSize * VanillaDistSizeRatio + offset);
        }

        /// <summary>
        /// Entry value times UI scale: 10 at scale 1.5 gives 15. A scale at or below 0.0001 counts
        /// as 1, and an unbound entry gives 0.
        /// </summary>
        public static float ResolveNameDistanceHeight(float uiScale) =>
            (NameDistanceHeight != null ? NameDistanceHeight.Value : 0f) *
            (uiScale > 0.0001f ? uiScale : 1f);

        // —— 昏迷指向（Downed Pointer）取值与文案 ——

        // 当前显示形态是否为"图标"（否则为"颜文字"）。
        public static bool IsIconDisplay(bool dead)
        {
            // 昏迷的前五个值、死亡的前三个值表示图标，其余为颜文字。
            return dead ? (int)DeadDisplay.Value <= 2 : (int)DownedDisplay.Value <= 4;
        }

        // 当前形态在对应列表里的下标。
        public static int GetIconIndex(bool dead)
        {
            // The raw enum value is the index, so icon choices land on 0-4 for downed or 0-2 for
            // dead, matching IsIconDisplay. Like it, this needs the display entries bound.
            return dead ? (int)DeadDisplay.Value : (int)DownedDisplay.Value;
        }

        /// <summary>
        /// Only the two Chinese variants get Chinese words; every other language gets English.
        /// </summary>
        private static bool IsChineseUI()
        {
            return LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.SimplifiedChinese
                || LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.TraditionalChinese;
        }

        public static string DownedWord => IsChineseUI() ? "昏迷" : "Downed";
        public static string DeadWord => IsChineseUI() ? "死亡" : "Dead";

        // 当前形态的状态文字：图标形态时为 Downed/Dead（随语言本地化），颜文字形态时为对应颜文字。
        public static string GetStatusText(bool dead)
        {
            // Kaomoji values return their face; icon values fall through to default and return the
            // localized word.
            if (dead)
            {
                switch (DeadDisplay.Value)
                {
                    case DeadDisplayEnum.KaomojiClassic: return "(×_×)";
                    case DeadDisplayEnum.KaomojiFrown: return "(×︵×)";
                    case DeadDisplayEnum.KaomojiSquiggle: return "(×﹏×)";
                    case DeadDisplayEnum.KaomojiArch: return "(×︿×)";
                    default: return DeadWord;
                }
            }
            switch (DownedDisplay.Value)
            {
                case DownedDisplayEnum.KaomojiClassic: return "(@_@')";
                case DownedDisplayEnum.KaomojiFrown: return "(@︵@)";
                case DownedDisplayEnum.KaomojiFlat: return "(@＿@)";
                case DownedDisplayEnum.KaomojiSquiggle: return "(@﹏@)";
                case DownedDisplayEnum.KaomojiArch: return "(@︿@)";
                default: return DownedWord;
            }
        }

        // x = fontSizeX*0.09375（0.3/3.2），强度固定 0.8
        public static float ShadowSpread(float fontSize)
        {
            // A 32-point font gives a spread of 3.
            return fontSize * ShadowSpreadRatio;
        }

        // 描边/阴影色跟随主题（装了 TimeTheme 则随白天/夜晚取色，没装就是白天色；
        // 字色永远不动）——详见 ThemeBridge.cs。
        public static Color FixedShadowColor => ThemeBridge.OutlineColor;
        // 字色（昏迷/死亡标签也用它）跟随主题，与描边同步，共享同一条 0.25 秒过渡。
        public static Color MainTextColor => ThemeBridge.MainTextColor;

        // 描边/阴影跟随玩家个人颜色的变体：
        // 取玩家颜色的色相与饱和度，亮度夹到上限 0.45，得到同色相的深色描边。
        public static Color ToOutlineColor(Color playerColor)
        {
            // Keeps hue and saturation but caps brightness at 0.45, so bright colors darken and
            // already dark ones stay as they are. Pure yellow (1,1,0) has brightness 1 and comes
            // out as (0.45,0.45,0).
            Color.RGBToHSV(playerColor, out float h, out float s, out float v);
            return Color.HSVToRGB(h, s, Mathf.Min(v, 0.45f));
        }

        public static void Initialize(ConfigFile config)
        {
            // Runs first so Max Display Distance in the UI section is rescaled to game metres
            // before anything else reads or rewrites the file. The predicate receives the section
            // name without brackets, which is why it compares against bare CAT_UI.
            GameMeterMigration.Upgrade(config, CharacterStats.unitsToMeters,
                (section, key) => section == CAT_UI &&
                    key == "最大显示距离 (Max Display Distance)");
            // Then outdated keys are renamed or dropped as text. The file is written back as UTF-8
            // without a byte-order mark and reloaded only when the text changed. This must finish
            // before the Bind calls so they pick up migrated values instead of defaults.
            if (File.Exists(config.ConfigFilePath))
            {
                string text = File.ReadAllText(config.ConfigFilePath),
                    upgraded = ConfigurationMigration.UpgradeText(text);
                if (upgraded != text)
                {
                    File.WriteAllText(config.ConfigFilePath, upgraded, new UTF8Encoding(false));
                    config.Reload();
                }
            }
            // Each Bind returns the stored value when the section and key exist, and otherwise
            // adds the entry with the given default. Changing a key string therefore leaves the
            // old value unused unless ConfigurationMigration maps it.
            ToggleKey = config.Bind(CAT_BASIC, "快捷键 (Hotkey)", KeyCode.C, "显示/隐藏玩家标签的按键；Hold/Toggle/AlwaysOn 三种模式均可用。\nHotkey to show/hide player labels; works in all three modes (Hold/Toggle/AlwaysOn).");
            TriggerMode = config.Bind(CAT_BASIC, "显示模式 (Display Mode)", TriggerModeEnum.AlwaysOn, new ConfigDescription("Hold=按住显示；Toggle=切换开关；AlwaysOn=常显（默认全程显示，可按快捷键手动隐藏/恢复）。\nHold = press to show; Toggle = press to switch; AlwaysOn = always-on by default, hotkey toggles a user-hide flag."));
            ToggleDuration = config.Bind(CAT_BASIC, "切换显示时长 (Toggle Duration)", FixedDownedDeadMarkerDuration, new ConfigDescription("Toggle 模式下按一次后保持显示的秒数。\nHow many seconds labels stay visible after a single press in Toggle mode.", new AcceptableValueRange<float>(FixedDownedDeadMarkerDuration, 9999f)));
            HoldKeepDuration = config.Bind(CAT_BASIC, "松手保持时长 (Hold Release Linger)", 1f, new ConfigDescription("Hold 模式下松开按键后继续显示的秒数。\nHow many extra seconds labels linger after the key is released in Hold mode.", new AcceptableValueRange<float>(0f, FixedDownedDeadMarkerDuration)));
            ShowDistanceUpClose = config.Bind(CAT_BASIC, "贴近是否显示距离 (Show Distance Up Close)", false, "游戏原版此刻应显示名称时，是否同时显示距离。关闭时仅隐藏距离，名称和皇冠仍显示；其他情况下照常显示距离。\n开启时不再套用这条近处隐藏规则，全程显示距离。快捷键仍控制整块标签。\nShow distance when the vanilla game would currently show the name. Off hides only the distance; the name and crown remain visible.\nIn every other case distance remains visible. On disables this close-range hiding rule. The hotkey still controls the entire label.");
            CompatibilityMode = config.Bind(CAT_BASIC, "兼容模式 (Compatibility Mode)", false,
                "开启后不再隐藏游戏原版的头顶名称：原版按自己的距离与视角规则显示名称时，本模组的名称与距离标签整块让位；\n原版隐藏时本模组接上，两边 0.1 秒交叉渐变。「名字字号」会同步套到原版名称与房主皇冠上，切换时大小一致。\n供依赖原版头顶名称的模组使用（例如头顶耐力 Overhead Stamina）。开启时，原版名称显示期间不显示距离。\nStops hiding the vanilla overhead name. While vanilla shows a name by its own distance and angle rules,\nthis mod's label yields entirely; when vanilla hides it, this mod takes over with a 0.1s cross-fade.\nName Font Size is also applied to the vanilla name and host crown so both match.\nFor mods that depend on the vanilla nameplate (e.g. Overhead Stamina). Distance is hidden while the vanilla name is shown.");
            ShowDistance = config.Bind(CAT_UI, "显示距离 (Show Distance)", true, "是否显示距离数值。\nWhether to display the distance number.");
            MaxDistance = config.Bind(CAT_UI, "最大显示距离 (Max Display Distance)", 1000f * CharacterStats.unitsToMeters, new ConfigDescription("超过此距离不显示（游戏米，与原版营火一致）。旧配置首次升级自动换算，实际范围不变。\nPlayers farther than this distance are hidden (game metres, matching campfires). Legacy values are converted once without changing the physical range.", new AcceptableValueRange<float>(50f * CharacterStats.unitsToMeters, 1500f * CharacterStats.unitsToMeters)));
            NameFontSizeOffset = config.Bind(CAT_UI, "名字字号 (Name Font Size)", 0f,
                new ConfigDescription("在原版基础字号上增减。0 = 原始大小；+1 = 原始字号加 1；-1 = 原始字号减 1，最小为 1。\n近远距离使用同一份名称，并自动换算界面缩放。皇冠按字号比例缩放，位置跟随名字。\nName font size offset from the original vanilla size: 0 = unchanged, +1 = one larger, -1 = one smaller (minimum 1).\nThe same name is used at all ranges. Crowns scale and stay aligned with the name.",
                    new AcceptableValueRange<float>(-20f, 20f)));
            DistFontSize = config.Bind(CAT_UI, "距离字号 (Distance Font Size)", 0f, new ConfigDescription(
                $"距离字号偏移量。0 = 名字字号的 {VanillaDistSizeRatio:P0}；+1 = 在这个基准上加 1；-1 = 减 1，最小为 1。\n" +
                $"Distance font size offset. 0 = {VanillaDistSizeRatio:P0} of the name size; +1 adds one, -1 subtracts one (minimum 1).", new AcceptableValueRange<float>(-20f, 20f)));
            NameDistanceHeight = config.Bind(CAT_UI, "名称与距离高度 (Name & Distance Height)", 0f,
                new ConfigDescription("名称、距离和皇冠一起上下移动。0 = 原位置，正数上移，负数下移；不改变距离读数。\n单位为 1080p 基准下的界面像素，随界面缩放；关联的昏迷标签会跟随，保持间距。\nMove the name, distance and crown together: 0 = original position, positive = up, negative = down.\nUses UI pixels at the 1080p reference scale. Related downed labels follow to preserve spacing.",
                    new AcceptableValueRange<float>(-100f, 100f)));
            GlobalOpacity = config.Bind(CAT_UI, "整体透明度 (Global Opacity)", 1f, new ConfigDescription("整体不透明度 (0-1)。默认 1，与原版名称一致。\nOverall opacity (0-1).", new AcceptableValueRange<float>(0f, 1f)));
            NameShadowOpacity = config.Bind(CAT_UI, "描边与阴影透明度 (Outline-Shadow Opacity)", 1f,
                new ConfigDescription("名称和距离的描边、阴影浓度。1 保留原版浓度，0 隐藏描边与阴影。\n不改变文字本身的透明度；整体透明度仍会同时影响文字与阴影。\nName/distance outline and shadow opacity. 1 = original strength; 0 = hidden. Leaves the glyph fill unchanged.",
                    new AcceptableValueRange<float>(0f, 1f)));
            LineGap = config.Bind(CAT_UI, "名字与距离行距 (Name-Distance Line Gap)", LineSpacingPercent,
                new ConfigDescription("名字行与距离行之间的额外间距。0 = TMP 默认行距，默认 8 只比默认松一点点。\n注意单位是 TMP 基础字号(36)的百分比，不是名字字号的百分比。\nExtra gap between the name line and the distance line.\n0 = TMP default line spacing; 8 = just a touch looser than default.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // 默认开启；没装 TimeTheme 时本项无任何效果。详见 ThemeBridge.cs。
            FollowTimeTheme = config.Bind(CAT_UI, "跟随 TimeTheme 改变字体颜色 (Follow TimeTheme Colors)", true, "装了 TimeTheme 模组时，夜晚把字体与描边过渡到它的夜间配色（0.25 秒，与它同步），\n白天恢复原版暖白。未安装 TimeTheme 时本项无效果。\nWith the TimeTheme mod installed, shifts the glyph and outline colors to its night\npalette at night (0.25s, in sync with it) and back to the vanilla warm white by day.\nNo effect when TimeTheme is not installed.");
            NightOutline = config.Bind(CAT_UI, "夜间描边颜色 (Night Outline Color)", NightOutlineEnum.FollowVanilla,
                new ConfigDescription("FollowVanilla（默认）：描边与游戏原版名称一致，安装 TimeTheme 时字色也跟随原版。\n其余为玩家自定义夜间描边色：DeepPurple=深紫；DarkBlueViolet=深蓝紫；\nUnchanged=暗橄榄。自定义色仅在开启 TimeTheme 跟随时生效。\nFollowVanilla (default) matches the game's name style. Other values customize the night outline."));

            // —— 昏迷指向（Downed Pointer）配置 ——
            DownedConfiguration.Initialize(config);

            DebugMode = config.Bind(CAT_DEBUG, "启用调试工具 (Enable Debug Tools)", false, "同时控制两件事：能否用 Insert 呼出调试控制台，以及本模组往 BepInEx 控制台\n输出多少日志。关闭时只会打一行加载信息（异常和降级警告仍会照常输出）。\nControls both the Insert debug console and how much this mod logs.\nWhen off, only a single load line is printed (errors and warnings still show).");
            DebugMenuKey = config.Bind(CAT_DEBUG, "调试菜单键 (Debug Menu Key)", KeyCode.Insert, "打开调试控制台的按键。\nKey used to open the debug console.");
            DisableTMPWarnings = config.Bind(CAT_DEBUG, "禁用全局TMP缺字警告 (Disable TMP Missing-Glyph Warnings)", true, "开启后将禁止 TextMeshPro 向控制台输出缺字警告，可显著解决特殊字符导致的掉帧问题（开发者请关闭）。\nWhen on, suppresses TextMeshPro missing-glyph warnings to avoid console spam and frame drops (developers should disable this).");
            // The crown placement entries live in the debug section. ConfigurationMigration
            // deletes their old UI-section lines rather than moving them, so earlier values are
            // dropped and these defaults apply.
            HostCrownGap = config.Bind(CAT_DEBUG, "皇冠与名字间距 (Crown-Name Gap)", DefaultHostCrownGap,
                new ConfigDescription("房主皇冠右边缘到名字可见字形左边缘的距离。调大向左远离名字，调小贴近，负数允许重叠。\n单位是未加字号偏移时的名字局部坐标，随字号和界面缩放等比变化。\n近、远距离皇冠共用此位置；不移动名字与距离，修改后下一帧生效。\nGap from the host crown's right edge to the left edge of the name's visible glyphs, in the name\ntext's original local units, scaling with the name size. Larger = farther left; negative = overlap.\nThe crown uses this placement at all ranges. Names and distances are not moved; applies on the next frame.",
                    new AcceptableValueRange<float>(-20f, FixedDownedEdgeMargin)));
            HostCrownOffsetY = config.Bind(CAT_DEBUG, "皇冠上下偏移 (Crown Vertical Offset)", DefaultHostCrownOffsetY,
                new ConfigDescription("房主皇冠相对名字可见字形垂直中心的上下偏移。正数上移，负数下移，随字号等比变化，单位同上一项。\n近、远距离皇冠共用此位置；不移动名字与距离，修改后下一帧生效。\nVertical offset of the host crown from the visible name's center, same units as the gap above.\nPositive = up; negative = down. The crown uses this placement at all ranges.",
                    new AcceptableValueRange<float>(-40f, 40f)));
        }
    }
}
