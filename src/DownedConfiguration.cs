/*
 * Registers the downed-pointer settings with a BepInEx config file and stores each returned entry
 * on the shared Configuration class, which other code reads. All entries sit under one section,
 * with bilingual keys and descriptions, and each numeric entry carries an accepted range. The
 * Configuration fields assigned here are only set once Initialize has run with the plugin's
 * ConfigFile, so it must be called before they are read.
 */
using BepInEx.Configuration;

namespace BetterPlayerDistance
{
    internal static class DownedConfiguration
    {
        /// <summary>
        /// The section name and each key are what gets written to the config file, so changing
        /// either string makes BepInEx bind a fresh entry at its default, and a value the user
        /// saved under the old name is no longer read.
        /// </summary>
        private const string Category = "3. 昏迷指向 (Downed Pointer)";

        /// <summary>
        /// Each Bind call returns the value already saved under that section and key when the file
        /// has one, and otherwise the default given here.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            // Both display settings below use enums, so the file accepts only their named values;
            // the kaomoji samples in the descriptions are just help text.
            Configuration.EnableDownedLabel = config.Bind(Category, "显示昏迷计时 (Show Downed Timer)", true,
                "总开关：在昏迷玩家头顶显示倒计时标签。\nMaster switch: show a countdown label above downed players.");
            Configuration.DownedDisplay = config.Bind(Category, "昏迷显示 (Downed Display)", DownedDisplayEnum.IconWavy,
                "昏迷状态的显示方式：Icon开头=表情图标(BigDroop大垂嘴/Wavy波浪嘴/DownCurl下撇嘴/SmallDroop小垂嘴/Flat一字嘴)；Kaomoji开头=颜文字 Classic=(@_@') Frown=(@︵@) Flat=(@＿@) Squiggle=(@﹏@) Arch=(@︿@)；Text=纯文字「昏迷」。\nHow the downed state is rendered: Icon* = face icons (BigDroop / Wavy / DownCurl / SmallDroop / Flat mouth); Kaomoji* = emoticons Classic=(@_@') Frown=(@︵@) Flat=(@＿@) Squiggle=(@﹏@) Arch=(@︿@); Text = plain word \"Downed\".");
            Configuration.DeadDisplay = config.Bind(Category, "死亡显示 (Dead Display)", DeadDisplayEnum.IconWavy,
                "死亡状态的显示方式：Icon开头=表情图标(BigDroop大垂嘴/Wavy波浪嘴/Flat一字嘴)；Kaomoji开头=颜文字 Classic=(×_×) Frown=(×︵×) Squiggle=(×﹏×) Arch=(×︿×)；Text=纯文字「死亡」。\nHow the dead state is rendered: Icon* = face icons (BigDroop / Wavy / Flat mouth); Kaomoji* = emoticons Classic=(×_×) Frown=(×︵×) Squiggle=(×﹏×) Arch=(×︿×); Text = plain word \"Dead\".");
            Configuration.DownedTextPlayerColor = config.Bind(Category, "颜文字玩家肤色着色 (Tint Kaomoji/Text)", false,
                "开启后，颜文字或纯文字模式的状态文字使用玩家肤色着色；关闭则使用默认暖白色。\nWhen enabled, kaomoji/plain-text status text is tinted with the player's color; otherwise the default warm white is used.");
            Configuration.DownedTextOutlinePlayerColor = config.Bind(Category, "昏迷文字描边玩家肤色着色 (Tint Text Outline)", false,
                "开启后，昏迷文字（头顶标签与边缘指示器文字）的描边使用玩家肤色着色，字体本体保持暖白；与图标的彩色描边效果一致，图标模式的倒计时文字同样生效。描边会自动压暗以保证可读性。\nWhen enabled, the outline of the downed text (overhead label and edge indicator text) is tinted with the player's color while the glyphs stay warm white — matching the icon's colored ring, and it also applies to the countdown text in icon mode. The outline is auto-darkened to stay legible.");
            Configuration.EnableDownedEdgeIndicator = config.Bind(Category, "显示屏幕边缘昏迷指示器 (Show Edge Indicator)", true,
                "屏幕外的昏迷/死亡玩家在屏幕边缘显示指示器。\nShow an indicator at the screen edge for off-screen downed/dead players.");
            // Only the enum choice is stored here; the 12-character name cap mentioned in the
            // description is not applied by this code.
            Configuration.DownedEdgeText = config.Bind(Category, "指示器文字内容 (Edge Indicator Text)", EdgeTextModeEnum.NamePercent,
                "边缘指示器旁的文字：None=不显示 Name=名称 Percent=昏迷百分比 NamePercent=名称+百分比(默认)；名称最长12个字符(忽略富文本)。\nText next to the edge indicator: None / Name / Percent / Name+Percent (default); names are capped at 12 characters (rich text ignored).");
            // AcceptableValueRange makes BepInEx clamp out-of-range values, so a hand-edited 5 is
            // read as 9 and a 100 as 60.
            Configuration.DownedFontSize = config.Bind(Category, "昏迷标签字号 (Downed Label Font Size)", 18f,
                new ConfigDescription("昏迷倒计时文字的字体大小；与玩家名称的间距会随字号自动调整避免重叠。\nFont size of the downed countdown text; spacing above the player label auto-adjusts to avoid overlap.", new AcceptableValueRange<float>(9f, 60f)));
            Configuration.DownedIconSize = config.Bind(Category, "标签图标大小 (Label Icon Size)", 20f,
                new ConfigDescription("头顶昏迷标签中表情图标的像素大小。\nPixel size of the face icon in the overhead downed label.", new AcceptableValueRange<float>(12f, 96f)));
            Configuration.DownedRingWidth = config.Bind(Category, "描边粗细 (Ring Width %)", 8f,
                new ConfigDescription("图标外围着色描边的粗细，占图标尺寸的百分比。\nThickness of the colored outline ring around the icon, as a percentage of icon size.", new AcceptableValueRange<float>(2f, 25f)));
            Configuration.DownedEdgeIconSize = config.Bind(Category, "指示器图标大小 (Edge Icon Size)", 30f,
                new ConfigDescription("屏幕边缘指示器中表情图标的像素大小。\nPixel size of the face icon in the screen-edge indicator.", new AcceptableValueRange<float>(12f, 96f)));
            // The range starts at 0, which adds no extra gap, and goes up to 120 screen pixels,
            // with 28 as the default.
            Configuration.DownedNearNameGap = config.Bind(Category, "近距离标签间距 (Near Label Gap)", 28f,
                new ConfigDescription("近处玩家名称正在显示时，昏迷倒计时/状态图标与玩家名字之间的额外上下间距（屏幕像素）。\n调大让昏迷标签离名字更远。它不控制名称与距离两行的间距，也不改变近距离触发范围。\nExtra vertical screen-pixel spacing between the downed timer/status and a visible nearby player name.\nLarger moves the downed label farther above the name; it does not change name-distance line spacing or visibility range.", new AcceptableValueRange<float>(0f, 120f)));
        }
    }
}
