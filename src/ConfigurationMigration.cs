/*
 * Rewrites the raw config text so settings from older layouts survive renamed and removed keys.
 * UpgradeText splits the text into lines that keep their terminators. A first pass collects the
 * keys already in the UI section. A second pass marks lines for removal, renames keys in place and
 * derives a replacement for the old vanilla-name mode, and then the text is rebuilt. When nothing
 * changed it returns the very same string, so the caller can compare and skip writing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace BetterPlayerDistance
{
    internal static class ConfigurationMigration
    {
        private const string BasicSection = "[1. 基础 (Basic)]";
        private const string UiSection = "[2. 界面 (UI)]";
        private const string DownedSection = "[3. 昏迷指向 (Downed Pointer)]";
        private const string VanillaNameKey = "原版名字处理方式 (Vanilla Name Mode)";
        private const string CloseDistanceKey = "贴近是否显示距离 (Show Distance Up Close)";

        public static string UpgradeText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            List<string> lines = new List<string>();
            // Each match is one line together with its own terminator, so joining the kept lines
            // reproduces the original endings. The pattern can also match an empty string at the
            // end, which is skipped.
            foreach (Match m in Regex.Matches(text, "[^\\r\\n]*(?:\\r\\n|\\n|\\r|$)"))
                if (m.Length > 0) lines.Add(m.Value);
            bool[] remove = new bool[lines.Count];
            List<string> inserted = null;
            int basicHeader = -1;
            bool hasCloseDistance = false, changed = false;
            string section = string.Empty;
            // New lines reuse the file's first line ending, or the platform default when the text
            // has none.
            string end = Regex.Match(text, "\\r\\n|\\n|\\r").Value;
            if (end.Length == 0) end = Environment.NewLine;

            // First pass: gathers the keys present in the UI section, so a rename can tell whether
            // its target already exists anywhere in that section, even below the old line.
            HashSet<string> uiKeys = new HashSet<string>();
            foreach (string source in lines)
            {
                string trimmed = source.Trim();
                if (trimmed.StartsWith("[", StringComparison.Ordinal) &&
                    trimmed.EndsWith("]", StringComparison.Ordinal)) section = trimmed;
                int eq = trimmed.IndexOf('=');
                if (section == UiSection && eq >= 0 && !IsComment(trimmed))
                    uiKeys.Add(trimmed.Substring(0, eq).Trim());
            }

            section = string.Empty;
            for (int i = 0; i < lines.Count; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.StartsWith("[", StringComparison.Ordinal) &&
                    trimmed.EndsWith("]", StringComparison.Ordinal))
                {
                    section = trimmed;
                    // Only the first Basic header is remembered; the derived setting is inserted
                    // right after it.
                    if (section == BasicSection && basicHeader < 0) basicHeader = i;
                    continue;
                }
                int eq = trimmed.IndexOf('=');
                if (eq < 0 || IsComment(trimmed)) continue;
                string key = trimmed.Substring(0, eq).Trim();
                // When the new key is already present, no derived value is inserted and the user's
                // current setting wins.
                if (section == BasicSection && key == CloseDistanceKey) hasCloseDistance = true;

                string renamed;
                if (section == UiSection && UiKeyRenames.TryGetValue(key, out renamed))
                {
                    // The new name already exists, so the old line and the comment lines directly
                    // above it are dropped. The upward walk stops at a blank line or at a key
                    // line.
                    if (uiKeys.Contains(renamed))
                    {
                        int first = i;
                        while (first > 0 && IsComment(lines[first - 1])) first--;
                        for (int j = first; j <= i; j++) remove[j] = true;
                    }
                    else
                    {
                        // Only the key text is replaced, keeping indentation, spacing and value.
                        // Adding the new name to uiKeys means a second old alias for the same
                        // setting is removed rather than also renamed. With both old name-size
                        // keys present and no new one, the first is renamed and the second
                        // deleted.
                        int keyIndex = lines[i].IndexOf(key, StringComparison.Ordinal);
                        lines[i] = lines[i].Substring(0, keyIndex) + renamed +
                            lines[i].Substring(keyIndex + key.Length);
                        uiKeys.Add(renamed);
                    }
                    changed = true;
                    continue;
                }

                bool oldNameMode = (section == BasicSection || section == UiSection) &&
                    key == VanillaNameKey;
                bool oldUi = section == UiSection && (
                    key == "显示名称 (Show Name)" ||
                    key == "显示房主标识 (Show Host Crown)" ||
                    key == "皇冠与名字间距 (Crown-Name Gap)" ||
                    key == "皇冠上下偏移 (Crown Vertical Offset)");
                bool oldDownedDuration = section == DownedSection &&
                    key == "死亡标记持续时间 (Dead Marker Duration)";
                if (!oldNameMode && !oldUi && !oldDownedDuration) continue;

                // Obsolete entries are removed together with the description comments directly
                // above them.
                int superseded = i;
                while (superseded > 0 && IsComment(lines[superseded - 1])) superseded--;
                for (int j = superseded; j <= i; j++) remove[j] = true;
                // A Basic-section value always overwrites an earlier capture, while a UI-section
                // value is used only when nothing has been captured yet. Basic therefore wins
                // whichever section comes first.
                if (oldNameMode && (section == BasicSection || inserted == null))
                {
                    // "Replace" in any letter case, or "0", maps to true; every other value,
                    // including an empty one, maps to false.
                    string v = trimmed.Substring(eq + 1).Trim();
                    bool both = string.Equals(v, "Replace", StringComparison.OrdinalIgnoreCase) ||
                        v == "0";
                    inserted = new List<string>
                    {
                        CloseDistanceKey + " = " +
                            (both ? "true" : "false") + end
                    };
                }
                changed = true;
            }
            if (!changed) return text;

            // Inserted only when an old mode was found and the Basic section does not already hold
            // the new key.
            bool insertIntoBasic = inserted != null && !hasCloseDistance;
            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < lines.Count; i++)
            {
                if (remove[i]) continue;
                result.Append(lines[i]);
                // The header may be the last line with no terminator, so a line break is ensured
                // before appending the new entry.
                if (i == basicHeader && insertIntoBasic)
                {
                    EndLine(result, end);
                    foreach (string line in inserted) result.Append(line);
                    EndLine(result, end);
                }
            }
            // With no Basic section at all, a new one is appended at the end after a blank line.
            if (insertIntoBasic && basicHeader < 0)
            {
                EndLine(result, end);
                result.Append(end).Append(BasicSection).Append(end);
                foreach (string line in inserted) result.Append(line);
            }
            return result.ToString();
        }

        /// <summary>
        /// A line counts as a comment when it starts with '#' or ';' after leading whitespace.
        /// </summary>
        private static bool IsComment(string line)
        {
            string t = line.TrimStart();
            return t.StartsWith("#", StringComparison.Ordinal) ||
                t.StartsWith(";", StringComparison.Ordinal);
        }

        /// <summary>
        /// Appends the newline only when the builder is non-empty and does not already end in CR or
        /// LF.
        /// </summary>
        private static void EndLine(StringBuilder text, string newline)
        {
            if (text.Length > 0 && text[text.Length - 1] != '\r' &&
                text[text.Length - 1] != '\n') text.Append(newline);
        }

        // 无歧义的旧 UI 名只迁移值；已存在新名时只删除重复旧行。
        private static readonly Dictionary<string, string> UiKeyRenames =
            new Dictionary<string, string>
            {
                { "名字字号 (Name Font Size, 0 跟随原版)", "名字字号 (Name Font Size)" },
                { "名字字号偏移量 (Name Font Size Offset)", "名字字号 (Name Font Size)" },
                { "距离字号 (Distance Font Size, 0 跟随原版)", "距离字号 (Distance Font Size)" }
            };
    }
}
