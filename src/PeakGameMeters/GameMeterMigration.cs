/*
 * Converts stored distance values from raw Unity units to game metres once per config file.
 * UpgradeText multiplies each value whose section and key satisfy the caller's predicate by the
 * scale, and puts a marker comment on the first line. Upgrade writes that result through a
 * temporary file with a timestamped backup, then creates a sidecar record file so later launches
 * return at once. An invalid value throws before anything is written, leaving the file and the
 * record untouched so the next launch tries again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace PeakGameMeters
{
    internal static class GameMeterMigration
    {
        internal const string Marker = "# PEAK game-metre migration v1 completed";

        internal static string UpgradeText(string text, float scale,
            Func<string, string, bool> matches)
        {
            // Text that already carries the marker comes back unchanged, so the conversion cannot
            // be applied twice even without the record file.
            if (text.Contains(Marker)) return text;
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f)
                throw new InvalidOperationException("Invalid PEAK unitsToMeters.");
            // Here section holds the header text without brackets, unlike in
            // ConfigurationMigration.
            string section = string.Empty,
                end = Regex.Match(text, "\\r\\n|\\n|\\r").Value;
            if (end.Length == 0) end = Environment.NewLine;
            // The output always starts with the marker line, so any text lacking it comes back
            // changed, and Upgrade rewrites the file even when no key matched.
            StringBuilder changed = new StringBuilder(Marker + end);
            foreach (Match line in Regex.Matches(text, "[^\\r\\n]*(?:\\r\\n|\\n|\\r|$)"))
            {
                if (line.Length == 0) continue;
                string value = line.Value, trim = value.Trim();
                if (trim.StartsWith("[", StringComparison.Ordinal) &&
                    trim.EndsWith("]", StringComparison.Ordinal))
                    section = trim.Substring(1, trim.Length - 2).Trim();
                int index = value.IndexOf('=');
                if (index >= 0 && !trim.StartsWith("#", StringComparison.Ordinal) &&
                    !trim.StartsWith(";", StringComparison.Ordinal) &&
                    matches(section, value.Substring(0, index).Trim()))
                {
                    float metres;
                    // Values are parsed with the invariant culture; a malformed, NaN or infinite
                    // value aborts the whole migration with an exception.
                    if (!float.TryParse(value.Substring(index + 1).Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out metres) || float.IsNaN(metres) ||
                        float.IsInfinity(metres))
                        throw new FormatException(
                            "Invalid legacy distance in section " + section + "; migration aborted.");
                    float converted = metres * scale;
                    if (float.IsNaN(converted) || float.IsInfinity(converted))
                        throw new FormatException("Legacy distance overflow; migration aborted.");
                    string lineEnding = Regex.Match(value, "(?:\\r\\n|\\n|\\r)$").Value;
                    // Keeps everything up to and including '=', then one space, the round-trip
                    // formatted product and the original line ending. With a scale of 0.5, "Key =
                    // 400" becomes "Key = 200".
                    value = value.Substring(0, index + 1) + " " +
                        converted.ToString("R", CultureInfo.InvariantCulture) + lineEnding;
                }
                changed.Append(value);
            }
            return changed.ToString();
        }

        internal static void Upgrade(ConfigFile config, float scale,
            Func<string, string, bool> matches)
        {
            string file = config.ConfigFilePath,
                record = file + ".game-meters-v1";
            // The record is a separate file next to the config. If it exists it must hold exactly
            // the marker; otherwise an IOException stops loading rather than skipping or redoing
            // the conversion.
            if (File.Exists(record))
            {
                if (File.ReadAllText(record).Trim() != Marker)
                    throw new IOException("Invalid game-metre migration record: " + record);
                return;
            }
            // SaveOnConfigSet is switched off so entry values set by the Reload below are not
            // saved back during migration. The outer finally restores the caller's setting even
            // when migration throws.
            bool saveOnConfigSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                if (File.Exists(file))
                {
                    string current = File.ReadAllText(file),
                        changed = UpgradeText(current, scale, matches);
                    if (changed != current)
                    {
                        // The backup name carries a UTC timestamp down to 100 ns, so repeated runs
                        // do not overwrite earlier backups.
                        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp",
                            backup = file + ".unity-units-" +
                                DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff",
                                    CultureInfo.InvariantCulture) + ".bak";
                        try
                        {
                            File.WriteAllText(temp, changed, new UTF8Encoding(false));
                            // File.Replace puts the new text in place and moves the old file to
                            // the backup; if it fails, the finally removes the leftover temp file.
                            File.Replace(temp, file, backup);
                        }
                        finally
                        {
                            if (File.Exists(temp)) File.Delete(temp);
                        }
                    }
                }
                // The record is written even when no config file exists yet, so a file later
                // created with the metre defaults is never converted.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                string marker = record + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // Writing to a temp name and then moving means the record only appears with
                    // its full content; File.Move fails if a record already exists.
                    File.WriteAllText(marker, Marker, new UTF8Encoding(false));
                    File.Move(marker, record);
                }
                finally
                {
                    if (File.Exists(marker)) File.Delete(marker);
                }
                // Reloads so the ConfigFile holds the converted values before anything binds.
                if (File.Exists(file)) config.Reload();
            }
            finally
            {
                config.SaveOnConfigSet = saveOnConfigSet;
            }
        }
    }
}
