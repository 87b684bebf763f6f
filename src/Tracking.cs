// Reads the player's nickname out of the name the game gives a character's object.
namespace BetterPlayerDistance
{
    internal static class Tracking
    {
        /// <summary>
        /// "Character [NickName : 2]" gives "NickName". The actor number follows the last " : ", so a nickname that
        /// holds " : " itself stays whole. A name without brackets comes back trimmed, and null gives "".
        /// </summary>
        public static string ExtractDisplayName(string objectName)
        {
            if (objectName == null) return string.Empty;
            int open = objectName.IndexOf('[');
            int close = objectName.LastIndexOf(']');
            if (open < 0 || close <= open) return objectName.Trim();
            string inner = objectName.Substring(open + 1, close - open - 1);
            int actor = inner.LastIndexOf(" : ", System.StringComparison.Ordinal);
            return (actor >= 0 ? inner.Substring(0, actor) : inner).Trim();
        }
    }
}
