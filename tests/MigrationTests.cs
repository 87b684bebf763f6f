// Tests the two settings migrations on their own: ConfigurationMigration.UpgradeText (old UI keys, Vanilla Name
// Mode, line endings) and GameMeterMigration (Unity units to game metres, its marker, backup and record file).
using System;
using System.IO;
using BepInEx.Configuration;
using BetterPlayerDistance;
using PeakGameMeters;
using Xunit;

namespace BetterPlayerDistance.Tests
{
    /// <summary>
    /// Each test builds a config text line by line and compares the whole result, so a stray blank
    /// line or a changed line ending fails it.
    /// </summary>
    public class ConfigurationMigrationTests
    {
        private const string Basic = "[1. 基础 (Basic)]";
        private const string Ui = "[2. 界面 (UI)]";
        private const string Downed = "[3. 昏迷指向 (Downed Pointer)]";
        private const string Mode = "原版名字处理方式 (Vanilla Name Mode)";
        private const string Close = "贴近是否显示距离 (Show Distance Up Close)";

        /// <summary>
        /// Ends with a newline, as the last line of a config file does.
        /// </summary>
        private static string Lines(params string[] lines) => string.Join("\n", lines) + "\n";

        [Theory]
        [InlineData("名字字号偏移量 (Name Font Size Offset)", "名字字号 (Name Font Size)")]
        public void OldUiKeyIsRenamedKeepingIndentAndValue(string oldKey, string newKey)
        {
            // Indented by two spaces to show that the indent survives the rename.
            string text = Lines(Ui, "## size", "  " + oldKey + " = 3");

            Assert.Equal(Lines(Ui, "## size", "  " + newKey + " = 3"), ConfigurationMigration.UpgradeText(text));
        }

        [Fact]
        public void OldAliasOfAnExistingKeyIsRemovedWithItsCommentsOnly()
        {
            // The new key comes later in the section; the blank line stops the comment walk.
            string text = Lines(Ui, "## kept", "", "# old description", "# Setting type: Single",
                "名字字号偏移量 (Name Font Size Offset) = 5", "", "名字字号 (Name Font Size) = 2");

            // The old key and its two "#" lines go. "## kept" stays because the blank line stops
            // the upward walk, which leaves two blank lines in a row.
            Assert.Equal(Lines(Ui, "## kept", "", "", "名字字号 (Name Font Size) = 2"),
                ConfigurationMigration.UpgradeText(text));
        }

        [Theory]
        [InlineData(Ui, "显示名称 (Show Name)")]
        [InlineData(Downed, "死亡标记持续时间 (Dead Marker Duration)")]
        public void RetiredKeyIsRemovedWithItsComments(string section, string key)
        {
            // "## gone" sits directly above the retired key and goes with it, while "a = 1" above
            // that stays.
            string text = Lines(section, "a = 1", "## gone", key + " = 4", "b = 2");

            Assert.Equal(Lines(section, "a = 1", "b = 2"), ConfigurationMigration.UpgradeText(text));
        }

        [Theory]
        [InlineData("rePLACE", "true")]
        [InlineData("0", "true")]
        [InlineData("Hide", "false")]
        public void VanillaNameModeBecomesShowDistanceUpCloseUnderBasicHeader(string value, string expected)
        {
            // The value is read without regard to case, "0" counts as Replace, and the new key
            // goes straight under the Basic header, above the existing keys.
            string text = Lines(Basic, "x = 1", "## mode", Mode + " = " + value);

            Assert.Equal(Lines(Basic, Close + " = " + expected, "x = 1"), ConfigurationMigration.UpgradeText(text));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BasicModeValueWinsOverAUiValueBeforeOrAfterIt(bool basicFirst)
        {
            // Basic says Hide and UI says Replace. In either order the result is false under
            // Basic, and the UI header keeps its place with its Mode line gone.
            string ui = Ui + "\n" + Mode + " = Replace\n", basic = Basic + "\n" + Mode + " = Hide\n";

            string result = ConfigurationMigration.UpgradeText(basicFirst ? basic + ui : ui + basic);

            string upgraded = Basic + "\n" + Close + " = false\n";
            Assert.Equal(basicFirst ? upgraded + Ui + "\n" : Ui + "\n" + upgraded, result);
        }

        [Fact]
        public void ModeWithoutBasicSectionAppendsOneAfterABlankLine()
        {
            // With no Basic section, one is added at the end after a blank line.
            string text = Lines(Ui, Mode + " = 0");

            Assert.Equal(Lines(Ui, "", Basic, Close + " = true"), ConfigurationMigration.UpgradeText(text));
        }

        [Fact]
        public void ExistingShowDistanceUpCloseKeepsItsValueAndTheModeLineGoes()
        {
            // The existing key keeps its value, and the Mode line is dropped without affecting it.
            string text = Lines(Basic, Close + " = false", Mode + " = Replace");

            Assert.Equal(Lines(Basic, Close + " = false"), ConfigurationMigration.UpgradeText(text));
        }

        [Fact]
        public void CrLfLineEndingsAreKept()
        {
            // The "0 跟随原版" suffix is also cut from Distance Font Size, and the "\r\n" endings
            // stay.
            string text = Basic + "\r\n" + Mode + " = Replace\r\n" + Ui + "\r\n" +
                "距离字号 (Distance Font Size, 0 跟随原版) = 1\r\n";

            Assert.Equal(Basic + "\r\n" + Close + " = true\r\n" + Ui + "\r\n" + "距离字号 (Distance Font Size) = 1\r\n",
                ConfigurationMigration.UpgradeText(text));
        }

        [Fact]
        public void CurrentTextComesBackAsTheSameString()
        {
            // Same instance, so Initialize skips the write.
            string text = Lines(Basic, Close + " = true", Ui, "名字字号 (Name Font Size) = 1", "# 显示名称 (Show Name) = x");

            // The Show Name line is commented out, so it is not a key and nothing changes.
            Assert.Same(text, ConfigurationMigration.UpgradeText(text));
        }
    }

    /// <summary>
    /// Each instance works in its own temporary folder and deletes it in Dispose. xUnit makes a new
    /// instance for every test.
    /// </summary>
    public class GameMeterMigrationTests : IDisposable
    {
        private const string Key = "最大显示距离 (Max Display Distance)";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "bpd-meters-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Only the key in the UI section is scaled; the same key under [Other] stays as it is.
        /// </summary>
        private static bool Matches(string section, string key) => section == "UI" && key == Key;

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Theory]
        [InlineData("333", 0.4f, "133.2")]
        [InlineData("1e2", 0.1f, "10")]
        public void MatchingValueIsScaledAndWrittenRoundTrip(string value, float scale, string expected)
        {
            // 333 × 0.4 = 133.2 and 1e2 × 0.1 = 10. The rewritten line gets a space after "=", and
            // the marker becomes the first line.
            string text = "[UI]\n" + Key + "=" + value + "\n[Other]\n" + Key + " = 7\n";

            string result = GameMeterMigration.UpgradeText(text, scale, Matches);

            Assert.Equal(GameMeterMigration.Marker + "\n[UI]\n" + Key + "= " + expected + "\n[Other]\n" + Key + " = 7\n", result);
        }

        [Fact]
        public void MarkedTextIsNeverScaledTwice()
        {
            // The marker line takes the text's own "\r\n" ending.
            string once = GameMeterMigration.UpgradeText("[UI]\r\n" + Key + " = 1000\r\n", 0.4f, Matches);

            Assert.StartsWith(GameMeterMigration.Marker + "\r\n", once);
            // With the marker present, the same instance comes back, so there is nothing to write.
            Assert.Same(once, GameMeterMigration.UpgradeText(once, 0.4f, Matches));
        }

        [Theory]
        [InlineData("far")]
        [InlineData("NaN")]
        [InlineData("1e39")]
        public void BadLegacyValueThrows(string value)
        {
            // A word, NaN, and a number beyond float's range are all refused rather than written
            // back.
            Assert.Throws<FormatException>(() => GameMeterMigration.UpgradeText("[UI]\n" + Key + " = " + value + "\n", 0.4f, Matches));
        }

        [Fact]
        public void UpgradeBacksUpRewritesAndRecordsOnce()
        {
            Directory.CreateDirectory(_dir);
            string file = Path.Combine(_dir, "x.cfg");
            string old = "[UI]\n" + Key + " = 1000\n";
            File.WriteAllText(file, old);
            var config = new ConfigFile(file, false);

            // Called twice to show that the second call does nothing. The result is 1000 × 0.4 =
            // 400, a single backup, and a record file holding the marker.
            GameMeterMigration.Upgrade(config, 0.4f, Matches);
            GameMeterMigration.Upgrade(config, 0.4f, Matches);

            Assert.Equal(GameMeterMigration.Marker + "\n[UI]\n" + Key + " = 400\n", File.ReadAllText(file));
            string backup = Assert.Single(Directory.GetFiles(_dir, "x.cfg.unity-units-*.bak"));
            Assert.Equal(old, File.ReadAllText(backup));
            Assert.Equal(GameMeterMigration.Marker, File.ReadAllText(file + ".game-meters-v1"));
            // SaveOnConfigSet is on after the upgrade.
            Assert.True(config.SaveOnConfigSet);
        }

        [Fact]
        public void RecordWithOtherContentThrowsAndLeavesTheFile()
        {
            Directory.CreateDirectory(_dir);
            string file = Path.Combine(_dir, "x.cfg");
            File.WriteAllText(file, "[UI]\n" + Key + " = 1000\n");
            // A record file holding anything but the marker blocks the upgrade before any backup
            // or rewrite.
            File.WriteAllText(file + ".game-meters-v1", "# something else");

            Assert.Throws<IOException>(() => GameMeterMigration.Upgrade(new ConfigFile(file, false), 0.4f, Matches));
            Assert.Equal("[UI]\n" + Key + " = 1000\n", File.ReadAllText(file));
            Assert.Empty(Directory.GetFiles(_dir, "*.bak"));
        }
    }
}
