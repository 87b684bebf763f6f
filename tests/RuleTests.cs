// Tests the rules the jobs rest on: the settings' resolvers and status texts, the nickname parser, the label
// geometry, the death-timer sync's receiving side, and the countdown and edge texts of a downed player.
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

namespace BetterPlayerDistance.Tests
{
    /// <summary>
    /// The constructor runs for each test and binds Configuration to a new ConfigFile, so a setting
    /// changed in one test does not carry over.
    /// </summary>
    public class ConfigurationRuleTests : HostTest
    {
        public ConfigurationRuleTests()
        {
            Configuration.Initialize(new ConfigFile(ConfigPath, false));
        }

        [Theory]
        [InlineData(32f, 4f, 2f, 1f, 8.5f)]   // offset at the unscaled size: (16+1)*2/4
        [InlineData(0f, 1f, 1f, 2f, 18f)]     // no vanilla size yet: base 16
        [InlineData(24f, 0f, 1f, 0f, 16f)]    // no canvas scale: base 16
        [InlineData(10f, 1f, 1f, -20f, 1f)]   // never below 1
        public void NameFontSizeAppliesTheOffsetAtVanillaScale(float pixels, float canvasScale, float vanillaScale, float offset, float expected)
        {
            Configuration.NameFontSizeOffset.Value = offset;

            Assert.Equal(expected, Configuration.ResolveNameFontSize(pixels, canvasScale, vanillaScale), 0.0001f);
        }

        [Theory]
        [InlineData(20f, 0f, 17f)]
        [InlineData(20f, -20f, 1f)]
        public void DistanceFontSizeIs85PercentOfTheNamePlusOffsetAtLeastOne(float name, float offset, float expected)
        {
            // 20 × 0.85 + 0 = 17, while 17 − 20 = −3 is raised to 1.
            Configuration.DistFontSize.Value = offset;

            Assert.Equal(expected, Configuration.ResolveDistFontSize(name), 0.0001f);
        }

        [Theory]
        [InlineData(false, (int)DownedDisplayEnum.IconFlat, true)]
        [InlineData(false, (int)DownedDisplayEnum.KaomojiClassic, false)]
        [InlineData(true, (int)DeadDisplayEnum.IconFlat, true)]
        [InlineData(true, (int)DeadDisplayEnum.KaomojiClassic, false)]
        public void IconsAreTheFirstFiveDownedAndFirstThreeDeadValues(bool dead, int value, bool icon)
        {
            // Both settings get the same number cast to their own enum; the dead flag picks which
            // one is checked.
            Configuration.DownedDisplay.Value = (DownedDisplayEnum)value;
            Configuration.DeadDisplay.Value = (DeadDisplayEnum)value;

            Assert.Equal(icon, Configuration.IsIconDisplay(dead));
        }

        [Theory]
        [InlineData(false, (int)DownedDisplayEnum.KaomojiClassic, LocalizedText.Language.English, "(@_@')")]
        [InlineData(false, (int)DownedDisplayEnum.KaomojiFlat, LocalizedText.Language.English, "(@＿@)")]
        [InlineData(false, (int)DownedDisplayEnum.Text, LocalizedText.Language.English, "Downed")]
        [InlineData(false, (int)DownedDisplayEnum.IconWavy, LocalizedText.Language.SimplifiedChinese, "昏迷")]
        [InlineData(true, (int)DeadDisplayEnum.KaomojiSquiggle, LocalizedText.Language.Japanese, "(×﹏×)")]
        [InlineData(true, (int)DeadDisplayEnum.Text, LocalizedText.Language.TraditionalChinese, "死亡")]
        [InlineData(true, (int)DeadDisplayEnum.IconFlat, LocalizedText.Language.Japanese, "Dead")]
        public void StatusTextIsTheKaomojiElseTheLocalizedWord(bool dead, int value, LocalizedText.Language language, string expected)
        {
            Configuration.DownedDisplay.Value = (DownedDisplayEnum)value;
            Configuration.DeadDisplay.Value = (DeadDisplayEnum)value;
            // The Japanese and IconFlat row shows the word falling back to English "Dead" outside
            // the Chinese languages.
            LocalizedText.CURRENT_LANGUAGE = language;

            Assert.Equal(expected, Configuration.GetStatusText(dead));
        }

        [Theory]
        [InlineData(1f, 1f, 0f, 0.45f, 0.45f, 0f)]
        [InlineData(0.2f, 0.1f, 0.3f, 0.2f, 0.1f, 0.3f)]
        public void OutlineColourKeepsHueAndCapsBrightness(float r, float g, float b, float er, float eg, float eb)
        {
            // In (1, 1, 0) the brightest part is brought down to 0.45 with the ratios kept. (0.2,
            // 0.1, 0.3) is already below that and passes unchanged.
            Color c = Configuration.ToOutlineColor(new Color(r, g, b));

            Assert.Equal(er, c.r, 0.001f);
            Assert.Equal(eg, c.g, 0.001f);
            Assert.Equal(eb, c.b, 0.001f);
        }
    }

    public class GeometryRuleTests
    {
        [Theory]
        [InlineData("Character [Bob : 2]", "Bob")]
        [InlineData("Character [ A : B : 13 ]", "A : B")]
        [InlineData("Character [Solo]", "Solo")]
        [InlineData("  Plain name ", "Plain name")]
        [InlineData(null, "")]
        public void DisplayNameIsTheNicknameInsideTheBrackets(string objectName, string expected)
        {
            // "Character [ A : B : 13 ]" loses the last " : 13" and is trimmed to "A : B". Text
            // without brackets is trimmed, and null gives "".
            Assert.Equal(expected, Tracking.ExtractDisplayName(objectName));
        }

        /// <summary>
        /// Builds a glyph from the fields TryGetFirstLine reads: line, visibility, box corners and
        /// baseline.
        /// </summary>
        private static TMP_CharacterInfo Glyph(int line, bool visible, float left, float bottom, float right, float top, float baseline) =>
            new TMP_CharacterInfo
            {
                lineNumber = line,
                isVisible = visible,
                baseLine = baseline,
                bottomLeft = new Vector3(left, bottom),
                topLeft = new Vector3(left, top),
                topRight = new Vector3(right, top),
                bottomRight = new Vector3(right, bottom),
            };

        [Fact]
        public void FirstLineBoundsCountOnlyVisibleGlyphsOfLineZero()
        {
            var info = new TMP_TextInfo { lineCount = 2, characterCount = 4 };
            info.characterInfo[0] = Glyph(0, false, -90f, -90f, 90f, 90f, -50f);
            info.characterInfo[1] = Glyph(0, true, 0f, 0f, 10f, 20f, 4f);
            info.characterInfo[2] = Glyph(0, true, 12f, -2f, 22f, 18f, 3f);
            info.characterInfo[3] = Glyph(1, true, -40f, -60f, 40f, -30f, -55f);
            // Past characterCount: left over from a longer text.
            info.characterInfo[4] = Glyph(0, true, -99f, -99f, 99f, 99f, 9f);

            Assert.True(LabelGeometry.TryGetFirstLine(info, out Rect bounds, out float baseline));
            Assert.Equal(Rect.MinMaxRect(0f, -2f, 22f, 20f), bounds);
            Assert.Equal(4f, baseline);

            info.characterInfo[1].isVisible = info.characterInfo[2].isVisible = false;
            Assert.False(LabelGeometry.TryGetFirstLine(info, out _, out _));
        }

        [Fact]
        public void CrownIsCentredLeftOfTheNameByTheGapAndRaisedByTheOffset()
        {
            Vector3 p = LabelGeometry.CrownPosition(Rect.MinMaxRect(-50f, 0f, 50f, 20f), new Vector2(20f, 12f), 4f, 1.5f);

            // −50 − 4 − 20 / 2 = −64 for x, and (0 + 20) / 2 + 1.5 = 11.5 for y.
            Assert.Equal(new Vector3(-64f, 11.5f, 0f), p);
        }
    }

    public class DeathTimerSyncRuleTests : HostTest
    {
        private readonly Character _bob;

        /// <summary>
        /// Bob joins, the receiver registers and one frame runs before each test's first sample.
        /// </summary>
        public DeathTimerSyncRuleTests()
        {
            _bob = GameDriver.Join("Bob", new Vector3(0f, 0.6f, 25f));
            DeathTimerSync.Register();
            EngineLoop.Frame();
        }

        /// <summary>
        /// Delivers event 173 from Bob's actor, carrying the timer and then the rate.
        /// </summary>
        private void Receive(float timer, float rate) => PhotonNetwork.Deliver(new EventData
        {
            Code = 173,
            CustomData = new[] { timer, rate },
            Sender = _bob.photonView.Owner.ActorNumber,
        });

        [Theory]
        [InlineData(0.013f, 1f / 60f)]
        [InlineData(0.12f, 0.1f)]
        [InlineData(0.05f, 0.05f)]   // between gears: kept
        [InlineData(0.5f, 0.5f)]     // past every gear: kept
        [InlineData(0.011f, 0f)]     // below every gear
        [InlineData(-1f, 0f)]
        public void ReceivedRateSnapsToTheNearestGear(float sent, float expected)
        {
            Receive(0.3f, sent);

            // 0.013 snaps up to 1/60 and 0.12 down to 0.1. Values between gears or past the top
            // gear stay as sent, and anything below the lowest gear becomes 0.
            Assert.Equal(expected, DeathTimerSync.GetRate(_bob), 0.00001f);
        }

        [Fact]
        public void SampleOlderThanTwoSecondsIsIgnored()
        {
            Receive(0.6f, 0.1f);
            EngineLoop.Run(1.9f);
            Assert.Equal(0.1f, DeathTimerSync.GetRate(_bob), 0.00001f);

            EngineLoop.Run(0.2f);
            Assert.Equal(0f, DeathTimerSync.GetRate(_bob));
            // A stale sample gives back the caller's fallback, 0.3.
            Assert.Equal(0.3f, DeathTimerSync.GetTimer(_bob, 0.3f));
        }

        [Theory]
        [InlineData(0.4f, 0.5f)]    // a small step back: ignored
        [InlineData(0.25f, 0.25f)]  // a reset: kept
        public void BackwardStepUnderTwoTenthsIsIgnored(float second, float expected)
        {
            Receive(0.5f, 0f);
            EngineLoop.Frame();
            Receive(second, 0f);

            // 0.4 is 0.1 below the first sample and is ignored. 0.25 is 0.25 below and is kept as
            // a reset.
            Assert.Equal(expected, DeathTimerSync.GetTimer(_bob, 0f), 0.00001f);
        }

        [Fact]
        public void ExtrapolationStopsHalfASecondPastTheSample()
        {
            Receive(0.6f, 0.1f);
            EngineLoop.Run(0.25f);
            // 0.6 + 0.25 × 0.1 = 0.625. After 1.25 s in all the step is capped at 0.5 s, giving
            // 0.6 + 0.05 = 0.65.
            Assert.Equal(0.625f, DeathTimerSync.GetTimer(_bob, 0f), 0.0001f);

            EngineLoop.Run(1f);
            Assert.Equal(0.65f, DeathTimerSync.GetTimer(_bob, 0f), 0.0001f);
        }
    }

    public class DownedTextRuleTests : HostTest
    {
        [Theory]
        [InlineData("0.25", "0", "75% | 45s")]   // no rate: the bleed-out rate, 1/60 per second
        [InlineData("0.5", "0.1", "49% | 5s")]   // 0.505 after 0.05 s: floored percent, seconds rounded up
        public void CountdownIsRemainingPercentAndSecondsAtTheRate(string timer, string rate, string expected)
        {
            // "recv 2" delivers as Bob, actor 2.
            Run("start", "join Bob 0 0.6 25", "down Bob", "recv 2 " + timer + " " + rate, "wait 0.05");

            Assert.Equal(expected, Assert.Single(Show().On(DownedCanvas)).Text);
        }

        [Fact]
        public void EdgeNameIsCutToTwelveCharactersWithoutRichText()
        {
            Run("start", "join <b>Bartholomew_Longname</b> 30 0.6 5", "down <b>Bartholomew_Longname</b> 0.25", "wait 1");

            // The tags are dropped and the 20 characters are cut to 12. 0.25 plus 1 s at 1/60 per
            // second leaves 73 %.
            Assert.Equal("Bartholomew_ | 73%", Assert.Single(Show().On(DownedCanvas)).Text);
        }
    }
}
