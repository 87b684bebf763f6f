// The settings' enums. Their order matters: Configuration.IsIconDisplay and GetIconIndex cut at the raw values
// (the first five downed and the first three dead values are icons, in DownedManager's sprite order).
namespace BetterPlayerDistance
{
    public enum TriggerModeEnum
    {
        Hold,
        Toggle,
        AlwaysOn
    }

    public enum NightOutlineEnum
    {
        FollowVanilla,
        DeepPurple,
        DarkBlueViolet,
        Unchanged
    }

    public enum DownedDisplayEnum
    {
        IconBigDroop,
        IconWavy,
        IconDownCurl,
        IconSmallDroop,
        IconFlat,
        KaomojiClassic,
        KaomojiFrown,
        KaomojiFlat,
        KaomojiSquiggle,
        KaomojiArch,
        Text
    }

    public enum DeadDisplayEnum
    {
        IconBigDroop,
        IconWavy,
        IconFlat,
        KaomojiClassic,
        KaomojiFrown,
        KaomojiSquiggle,
        KaomojiArch,
        Text
    }

    public enum EdgeTextModeEnum
    {
        None,
        Name,
        Percent,
        NamePercent
    }
}
