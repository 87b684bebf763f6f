// One test per job of the plug-in (PLAN.md "The jobs"), each loading it through the stand-in chainloader with the
// example Host, playing the game and checking what a player would see: label texts, positions, alphas, fonts,
// colours, events sent, the config file and the log.
using System.IO;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BetterPlayerDistance.Tests
{
    /// <summary>
    /// Each test drives the host game with Run commands and then reads the scene through Show().
    /// On(canvas) keeps the texts of one canvas, Slot(name) gives the vanilla name slot, and Log
    /// holds the plug-in's log lines. Settings are changed through the Configuration entries
    /// between Run calls, and a short wait lets the plug-in apply them before the next check.
    /// </summary>
    public class JobTests : HostTest
    {
        /// <summary>
        /// Expected text and outline colours as comma-separated red, green and blue with three
        /// decimals. This is the form in which Shown items report Color and Outline, and the shadow
        /// check further down builds the same form with "0.000".
        /// </summary>
        private const string Day = "0.875,0.855,0.761";
        private const string Night = "0.651,0.376,0.753";
        private const string VanillaOutline = "0.196,0.180,0.098";

        /// <summary>
        /// Creates the folder first, because the config can be written here before anything else
        /// has made it. It is used to place an old-format file before start.
        /// </summary>
        private void WriteConfig(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, text);
        }

        /// <summary>
        /// Matches a label that shows either the name alone or "name / distance": "Alice" matches
        /// "Alice / 10m" but not "Alice2 / 5m". It returns null when nothing matches, which the
        /// tests read as hidden, and it throws if two labels match.
        /// </summary>
        private Shown.Item Label(string name) => Show().On(LabelCanvas).SingleOrDefault(t => t.Text == name || t.Text.StartsWith(name + " / "));

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Parses with the invariant culture, so the dot is read as a decimal point on any locale.
        /// It is used to check a colour part-way through a blend.
        /// </summary>
        private static float Red(string rgb) => float.Parse(rgb.Split(',')[0], Inv);

        [Fact]
        public void Job01_StartWritesFourSectionsPatchesLogsOnceAndStopUndoesIt()
        {
            // Alice joins before the start and Bob after it, so both the scan at start and the
            // join path are exercised.
            Run("join Alice 0 0.6 6", "start", "join Bob 0 0.6 30", "wait 1");

            string cfg = File.ReadAllText(ConfigPath);
            foreach (string section in new[] { "[1. 基础 (Basic)]", "[2. 界面 (UI)]", "[3. 昏迷指向 (Downed Pointer)]", "[4. 调试 (Debug)]" })
            {
                Assert.Contains(section, cfg);
            }
            // The whole log must be this one load line, so any other message during start fails
            // the test.
            Assert.Equal(new[] { "Info:BetterPlayerDistance: BetterPlayerDistance 1.0.0 loaded." }, Log);
            Shown on = Show();
            // Alice was there before the start, Bob joined after it (the Start patch).
            Assert.Equal(new[] { "Alice", "Bob / 12m" }, on.On(LabelCanvas).Select(t => t.Text).OrderBy(n => n));
            // The UpdateName patch keeps the vanilla name hidden although Alice is close and in view.
            Assert.Equal(0f, on.Slot("Alice").Alpha);

            // Stop must undo everything: both canvases gone, the vanilla name back at full alpha,
            // and no Photon callback target left registered.
            Run("stop", "wait 1");

            Shown off = Show();
            Assert.DoesNotContain("canvas " + LabelCanvas, off.Raw);
            Assert.DoesNotContain("canvas " + DownedCanvas, off.Raw);
            Assert.Equal(1f, off.Slot("Alice").Alpha);
            Assert.Empty(PhotonNetwork.CallbackTargets);
        }

        [Fact]
        public void Job02_OldConfigIsUpgradedOnceAndABadValueStopsTheLoad()
        {
            // The old text has Vanilla Name Mode under Basic, a non-numeric Max Display Distance,
            // a Name Font Size key with the old "0 跟随原版" suffix, and the retired Show Name key.
            const string old = "[1. 基础 (Basic)]\n原版名字处理方式 (Vanilla Name Mode) = Replace\n\n[2. 界面 (UI)]\n" +
                "最大显示距离 (Max Display Distance) = far\n名字字号 (Name Font Size, 0 跟随原版) = 2\n显示名称 (Show Name) = true\n";
            string folder = Path.GetDirectoryName(ConfigPath);
            WriteConfig(old);
            // Near at 480 units and Beyond at 520 units sit on either side of the 500 limit once
            // it is converted.
            Run("join Near 0 0.6 480", "join Beyond 0 0.6 520", "start", "wait 0.5");

            // "far" cannot be read as a number, so the load stops. There is no load line, the file
            // is left as it was, no backup or record file appears in the folder, and no label
            // canvas is made.
            Assert.DoesNotContain(Log, l => l.EndsWith(" loaded."));
            Assert.Equal(old, File.ReadAllText(ConfigPath));
            Assert.Single(Directory.GetFiles(folder));
            Assert.DoesNotContain("canvas " + LabelCanvas, Show().Raw);

            // Fixed by hand, the next start retries; the one after it does not convert again.
            File.WriteAllText(ConfigPath, old.Replace("= far", "= 500"));
            // The first start converts the file and the second finds the marker, so 500 is scaled
            // only once. A second scaling would turn 200 into 80.
            Run("stop", "start", "wait 0.5", "stop", "start", "wait 0.5");

            // All upgrades land together: units become metres, the key loses its suffix, Mode
            // Replace becomes Show Distance Up Close = true, and the old keys are gone.
            string cfg = File.ReadAllText(ConfigPath);
            Assert.Contains("最大显示距离 (Max Display Distance) = 200\n", cfg);
            Assert.Contains("名字字号 (Name Font Size) = 2\n", cfg);
            Assert.Contains("贴近是否显示距离 (Show Distance Up Close) = true\n", cfg);
            Assert.DoesNotContain("Show Name", cfg);
            Assert.DoesNotContain("Vanilla Name Mode", cfg);
            // A single backup, holding the hand-fixed text from before conversion, shows that the
            // conversion ran only once.
            string backup = Assert.Single(Directory.GetFiles(folder, "*.bak"));
            Assert.Equal(old.Replace("= far", "= 500"), File.ReadAllText(backup));
            Assert.Equal(PeakGameMeters.GameMeterMigration.Marker, File.ReadAllText(ConfigPath + ".game-meters-v1"));
            // 500 old units are 200 game metres: 480 units (192 m) shows, 520 units (208 m) does not.
            Shown.Item label = Assert.Single(Show().On(LabelCanvas));
            // The Name Font Size of 2 adds to the vanilla 24, as in Job03, giving 26. The distance
            // size is 26 × 0.85 = 22.1.
            Assert.Equal(("Near / 192m", "26,22.1"), (label.Text, label.Lines));
        }

        [Fact]
        public void Job03_LabelsShowNameAndMetresAtTheVanillaAnchorByTheRules()
        {
            // The set-up covers each exclusion: Robo is a bot, Far is out of range, and the local
            // player never gets a label.
            Run("start", "join Alice 0 0.6 25", "join Robo 0 0.6 20 bot", "join Far 0 0.6 1010", "wait 1");

            // Not the local player, not the bot, not Far (404 m > 400 m); 25 units are 10 game metres.
            Shown.Item label = Assert.Single(Show().On(LabelCanvas));
            // Lines gives the name and distance font sizes: 24 for the name and 24 × 0.85 = 20.4
            // for the distance.
            Assert.Equal(("Alice / 10m", "24,20.4"), (label.Text, label.Lines));
            Assert.Equal(1f, label.Alpha);
            // The label's first line must share the vanilla name's baseline and ink centre, so it
            // stands exactly where the vanilla name would.
            var name = FirstLine(LiveText(LabelCanvas, "Alice"));
            var vanilla = FirstLine(LiveText("GUIManager", "Alice"));
            Assert.Equal(vanilla.Baseline, name.Baseline, 0.01f);
            Assert.Equal(vanilla.Ink.center.x, name.Ink.center.x, 0.01f);

            // Settings: name size, distance size, height, opacity and line gap.
            Configuration.NameFontSizeOffset.Value = 4f;
            Configuration.DistFontSize.Value = 1f;
            Configuration.NameDistanceHeight.Value = 10f;
            Configuration.GlobalOpacity.Value = 0.5f;
            Run("wait 1");
            label = Label("Alice");
            // The name is 24 + 4 = 28 and the distance is 28 × 0.85 + 1 = 24.8.
            Assert.Equal(("Alice / 10m", "28,24.8"), (label.Text, label.Lines));
            Assert.Equal(0.5f, label.Alpha);
            // Height raises the baseline by exactly its value, 10 here.
            Assert.Equal(vanilla.Baseline + 10f, FirstLine(LiveText(LabelCanvas, "Alice")).Baseline, 0.01f);
            TextMeshProUGUI text = LiveText(LabelCanvas, "Alice");
            // gap8 is measured on the same text object before the change, so only Line Gap differs
            // between the two measurements.
            float gap8 = Gap(text);
            Configuration.LineGap.Value = 30f;
            Run("wait 0.1");
            // The baseline distance grows in proportion to the setting, by 0.36 for each unit of
            // Line Gap added.
            Assert.Equal(22f * 0.36f, Gap(text) - gap8, 0.01f);

            // Up close and looked at: the name only, unless Show Distance Up Close.
            Run("move Alice 0 0.6 5", "wait 0.5");
            Assert.Equal(("Alice", "28"), (Label("Alice").Text, Label("Alice").Lines));
            Configuration.ShowDistanceUpClose.Value = true;
            Run("wait 0.5");
            Assert.Equal("Alice / 2m", Label("Alice").Text);
            // While Alice struggles, her label is hidden entirely.
            Run("struggle Alice on", "wait 0.5");
            Assert.Null(Label("Alice"));

            // Leavers lose labels, joiners get them, a scene reload rescans.
            Run("leave Alice", "join Carol 0 0.6 25", "wait 0.5");
            Assert.NotNull(Label("Carol"));
            Assert.Single(Show().On(LabelCanvas));
            // After the scene reload the labels are rebuilt from a rescan, and there is still
            // exactly one.
            Run("scene", "wait 0.5");
            Assert.NotNull(Label("Carol"));
            Assert.Single(Show().On(LabelCanvas));
        }

        /// <summary>The distance between the two lines' baselines.</summary>
        private static float Gap(TextMeshProUGUI text)
        {
            // Rebuilds the mesh so that textInfo reflects the current settings and not an older
            // layout.
            text.ForceMeshUpdate();
            // Only the first characterCount entries are current, because later ones can be left
            // over from a longer text. Invisible glyphs such as spaces are skipped.
            var info = text.textInfo.characterInfo.Take(text.textInfo.characterCount).Where(c => c.isVisible).ToList();
            return info.First(c => c.lineNumber == 0).baseLine - info.First(c => c.lineNumber == 1).baseLine;
        }

        [Fact]
        public void Job04_DisplayModesAlwaysOnToggleAndHold()
        {
            // In the default mode, pressing C turns the labels off and pressing it again turns
            // them back on.
            Run("start", "join Alice 0 0.6 25", "wait 1");
            Assert.NotNull(Label("Alice"));
            Run("press C", "wait 0.5");
            Assert.Null(Label("Alice"));
            Run("press C", "wait 0.5");
            Assert.NotNull(Label("Alice"));

            // Toggle starts hidden. A press shows the labels for a limited time, still there at 9
            // s and gone by 10.5 s, and a press while they are shown hides them at once.
            Configuration.TriggerMode.Value = TriggerModeEnum.Toggle;
            Run("wait 0.5");
            Assert.Null(Label("Alice"));
            Run("press C", "wait 9");
            Assert.NotNull(Label("Alice"));
            Run("wait 1.5");
            Assert.Null(Label("Alice"));
            Run("press C", "wait 0.5");
            Assert.NotNull(Label("Alice"));
            Run("press C", "wait 0.5");
            Assert.Null(Label("Alice"));

            // In Hold mode the labels stay while C is held and linger after release: still there
            // 0.8 s after it and gone by 1.6 s.
            Configuration.TriggerMode.Value = TriggerModeEnum.Hold;
            Run("hold C", "wait 2");
            Assert.NotNull(Label("Alice"));
            Run("release C", "wait 0.8");
            Assert.NotNull(Label("Alice"));
            Run("wait 0.8");
            Assert.Null(Label("Alice"));
        }

        [Fact]
        public void Job05_CompatibilityModeCrossfadesWithVanillaNamesResizedAndCrownAligned()
        {
            // At 6 units (2.4 m) Alice is within the vanilla name range, and the label still takes
            // over with the vanilla name hidden.
            Run("start", "join Alice 0 0.6 6 host", "wait 1");
            Assert.Equal(0f, Show().Slot("Alice").Alpha);
            Assert.Equal(1f, Label("Alice").Alpha);

            // Compatibility mode fades the vanilla name in and the label out. At 0.05 s both are
            // part-way through and their alphas sum to 1.
            Configuration.CompatibilityMode.Value = true;
            Configuration.NameFontSizeOffset.Value = 6f;
            Run("wait 0.05");
            Shown mid = Show();
            float vanillaAlpha = mid.Slot("Alice").Alpha;
            Assert.InRange(vanillaAlpha, 0.2f, 0.8f);
            Assert.Equal(1f - vanillaAlpha, mid.On(LabelCanvas).Single().Alpha, 0.02f);

            Run("wait 1");
            Shown near = Show();
            // After the fade the vanilla name shows alone, at 24 + 6 = 30 from the offset.
            Assert.Equal(1f, near.Slot("Alice").Alpha);
            Assert.Empty(near.On(LabelCanvas));
            Assert.Equal(30f, near.Texts.Single(t => t.Canvas == "GUIManager" && t.Text == "Alice").Size);
            // The crown, scaled with the name (30/24), sits left of the glyphs at the configured gap and offset.
            PlayerName slot = GUIManager.instance.playerNames.playerNameText[0];
            var ink = FirstLine(slot.text).Ink;
            var corners = new Vector3[4];
            slot.hostStar.GetComponent<Image>().rectTransform.GetWorldCorners(corners);
            // A crown height of 40 at a scale of 30/24 = 1.25 means 32 at size 24.
            Assert.Equal(40f, corners[2].y - corners[0].y, 0.01f);
            // The gap and the offset scale by the same 1.25. Corner 2, the crown's right edge,
            // sits the scaled gap to the left of the ink.
            Assert.Equal(ink.xMin - Configuration.DefaultHostCrownGap * 1.25f, corners[2].x, 0.01f);
            Assert.Equal(ink.center.y + Configuration.DefaultHostCrownOffsetY * 1.25f, (corners[0].y + corners[2].y) / 2f, 0.01f);

            // Out of vanilla's range the label takes over, with the distance.
            Run("move Alice 0 0.6 20", "wait 1");
            Shown far = Show();
            Assert.Equal(0f, far.Slot("Alice").Alpha);
            Shown.Item label = Assert.Single(far.On(LabelCanvas));
            Assert.Equal(1f, label.Alpha);
            Assert.Equal(("Alice / 8m", "30,25.5"), (label.Text, label.Lines));
        }

        [Fact]
        public void Job06_HostCrownLeftOfTheNameAndSpeakerIcons()
        {
            // Alice and Bob stand 4 units on either side of centre so their labels do not overlap.
            // Only Alice joins as host.
            Run("start", "join Alice -4 0.6 25 host", "join Bob 4 0.6 25", "talk Alice 1", "talk Bob 2", "wait 1");

            Shown s = Show();
            Shown.Item crown = Assert.Single(s.Images, i => i.Canvas == LabelCanvas && i.Text == "HostCrown");
            Assert.Equal("Crown", crown.Sprite);
            var alice = FirstLine(LiveText(LabelCanvas, "Alice"));
            // Right edge overlapping the glyphs by the default gap, centred on them plus the offset.
            Assert.Equal(alice.Ink.xMin + 4.4f, crown.X + crown.Width / 2f, 0.05f);
            Assert.Equal(alice.Ink.center.y + 0.9f, crown.Y, 0.05f);
            // Sorted by X, so Alice's speaker on the left comes first.
            var speakers = s.Images.Where(i => i.Canvas == LabelCanvas && i.Text == "SpeakerIcon").OrderBy(i => i.X).ToList();
            Assert.Equal(2, speakers.Count);
            Assert.Equal("Speaker 2", speakers[0].Sprite);
            // With a crown in place, the speaker icon moves further out so the two do not overlap.
            Assert.True(speakers[0].X + speakers[0].Width / 2f <= crown.X - crown.Width / 2f, "Alice's speaker sits left of her crown");
            Assert.Equal("Speaker 4", speakers[1].Sprite);
            // Bob has no crown, so his speaker takes the crown's place against the name, at the
            // same 4.4 overlap.
            Assert.Equal(FirstLine(LiveText(LabelCanvas, "Bob")).Ink.xMin + 4.4f, speakers[1].X + speakers[1].Width / 2f, 0.05f);

            // A muted player gets the muted sprite, and a player whose talk level drops to 0 loses
            // the icon.
            Run("mute Bob", "talk Alice 0", "wait 0.2");
            Shown.Item muted = Assert.Single(Show().Images, i => i.Canvas == LabelCanvas && i.Text == "SpeakerIcon");
            Assert.Equal("Speaker Muted", muted.Sprite);
        }

        [Fact]
        public void Job07_DownedLabelCountdownStatusTextsDeadMarkerAndNearNamePlacement()
        {
            // Bob is downed at 0.25 in front of the camera, so the label sits over him.
            Run("start", "join Bob 0 0.6 25", "down Bob 0.25", "wait 0.1");

            Shown s = Show();
            // 0.25 plus about 0.1 s at 1/60 per second is about 0.2517. That leaves 74.8 %,
            // floored to 74, and 44.9 s, rounded up to 45.
            Assert.Equal("74% | 45s", Assert.Single(s.Texts, t => t.Canvas == DownedCanvas).Text);
            Assert.Contains(s.Images, i => i.Canvas == DownedCanvas && i.Text == "Face");

            // Kaomoji styles put their face text before the countdown and drop the Face image.
            // Text mode uses the localized word, Chinese after "lang zh".
            Configuration.DownedDisplay.Value = DownedDisplayEnum.KaomojiClassic;
            Run("wait 0.1");
            s = Show();
            Assert.Matches("^\\(@_@'\\) 7\\d% \\| 4\\ds$", s.Texts.Single(t => t.Canvas == DownedCanvas).Text);
            Assert.DoesNotContain(s.Images, i => i.Canvas == DownedCanvas && i.Text == "Face");
            Configuration.DownedDisplay.Value = DownedDisplayEnum.Text;
            Run("lang zh", "wait 0.1");
            Assert.Matches("^昏迷 7\\d% \\| 4\\ds$", Show().Texts.Single(t => t.Canvas == DownedCanvas).Text);

            // Close by, with his name shown, the label sits Near Label Gap plus half its size above the name.
            Run("move Bob 0 0.6 6", "wait 0.5");
            s = Show();
            Assert.Equal(s.Slot("Bob").Y + 28f + 9f, s.Texts.Single(t => t.Canvas == DownedCanvas).Y, 0.05f);

            Run("move Bob 0 0.6 25", "wait 0.5");
            // Kept so the test can show that the dead marker stays put when Bob moves 3 units
            // after dying.
            float aliveX = Show().Texts.Single(t => t.Canvas == DownedCanvas).X;
            Run("dead Bob", "move Bob 3 0.6 25", "wait 9");
            Shown.Item dead = Show().Texts.Single(t => t.Canvas == DownedCanvas);
            // The language is still Chinese from above, so the dead marker reads 死亡.
            Assert.Equal("死亡", dead.Text);
            Assert.Equal(aliveX, dead.X, 0.05f);
            // The marker, still shown 9 s after death, is gone by 10.8 s.
            Run("wait 1.8");
            Assert.DoesNotContain(Show().Texts, t => t.Canvas == DownedCanvas);
        }

        [Fact]
        public void Job08_EdgeIndicatorForOffScreenDownedAndDeadPlayers()
        {
            // Bob stands at x 30, z 5, well off to the side and out of the camera's view.
            Run("start", "join Bob 30 0.6 5", "down Bob 0.25", "wait 1");

            Shown s = Show();
            Shown.Item edge = Assert.Single(s.Texts, t => t.Canvas == DownedCanvas);
            // 0.25 plus 1 s at 1/60 per second is about 0.267, so 73 % remains.
            Assert.Equal("Bob | 73%", edge.Text);
            // Off to the right: the right edge less the 60 px inset, at the height of the camera.
            Assert.Equal(1860f, edge.X, 0.05f);
            Shown.Item face = s.Images.Single(i => i.Canvas == DownedCanvas && i.Text == "Face");
            // The face icon shares the text's point on the screen edge.
            Assert.Equal(new[] { 1860f, 540f }, new[] { face.X, face.Y });

            // The edge text mode picks what is shown: name and percent, percent only, or nothing.
            // With nothing, the face icon still shows.
            Configuration.DownedEdgeText.Value = EdgeTextModeEnum.Percent;
            Run("wait 0.1");
            Assert.Equal("73%", Show().On(DownedCanvas).Single().Text);
            Configuration.DownedEdgeText.Value = EdgeTextModeEnum.None;
            Run("wait 0.1");
            Assert.Empty(Show().On(DownedCanvas));
            Assert.Contains(Show().Images, i => i.Canvas == DownedCanvas && i.Text == "Face");

            Configuration.DownedEdgeText.Value = EdgeTextModeEnum.NamePercent;
            // While Bob is carried there is no indicator at all. Once dead, the indicator shows
            // only his name, with no percent.
            Run("carry Bob on", "wait 0.1");
            Assert.DoesNotContain(Show().Images, i => i.Canvas == DownedCanvas);
            Run("carry Bob off", "dead Bob", "wait 0.1");
            Assert.Equal("Bob", Show().On(DownedCanvas).Single().Text);
            // Turning the indicator off removes it, even for a dead player.
            Configuration.EnableDownedEdgeIndicator.Value = false;
            Run("wait 0.1");
            Assert.DoesNotContain(Show().Images, i => i.Canvas == DownedCanvas);
        }

        [Fact]
        public void Job09_DeathTimerIsSentWhileDownedAndReceivedTimersDriveTheCountdown()
        {
            // Show() here and below is called only to drop what it returns; the Events checks that
            // follow count only sends made after these calls.
            Run("start", "join Bob 0 0.6 25", "wait 0.1");
            Show();
            Run("me down", "wait 2");

            // Six sends in 2 s: one at once, then at 0.4, 0.8, 1.2, 1.6 and 2.0 s.
            var sent = Show().Events;
            // Every send is event 173 to the other players. The first goes out reliable with rate
            // 0, as no rate has been measured yet.
            Assert.All(sent, e => Assert.Equal(("173", "Others"), (e.Text, e.Canvas)));
            Assert.True(sent[0].Reliable);
            Assert.Equal(0f, sent[0].Y);
            // After the first send: every 0.4 s, unreliable, the measured 1/60 per second snapped to its gear.
            Assert.Equal(6, sent.Count);
            Assert.All(sent.Skip(1), e => Assert.Equal((false, 0.017f), (e.Reliable, e.Y)));

            // Starting an interaction sends at once, reliable and with rate 0.
            Run("me interact on", "wait 0.05");
            Shown.Item change = Show().Events.First();
            Assert.Equal((true, 0f), (change.Reliable, change.Y));
            // After the revive the sending stops, and nothing goes out in the next second.
            Run("me revive", "wait 0.05");
            Show();
            Run("wait 1");
            Assert.Empty(Show().Events);

            // Bob (actor 2) reports his timer: it drives his countdown until it goes stale after 2 s.
            Run("down Bob 0.1", "recv 2 0.5 0.1", "wait 0.05");
            // 0.5 plus 0.05 s at 0.1 is 0.505. That leaves 49.5 %, floored to 49, and 4.95 s,
            // rounded up to 5.
            Assert.Equal("49% | 5s", Show().On(DownedCanvas).Single().Text);
            Run("wait 2.5");
            // Once the sample is stale, the countdown no longer follows it. It reads between 80
            // and 89 % and between 50 and 59 s.
            Assert.Matches("^8\\d% \\| 5\\ds$", Show().On(DownedCanvas).Single().Text);
        }

        [Fact]
        public void Job10_FontsPreferDarumaThenNotoAndWarningsGoOff()
        {
            // Arial is the game font before the start, and the warnings are not yet off.
            Run("font Arial SDF");
            Assert.False(Show().WarningsOff);
            Run("start", "join Alice 0 0.6 25", "join Bob 0 0.6 30", "down Bob", "wait 0.5");

            Shown s = Show();
            // Starting turns the warnings off and picks NotoSans, since Daruma is not available
            // yet.
            Assert.True(s.WarningsOff);
            Assert.Equal("NotoSans SDF", Label("Alice").Font);
            Assert.Equal("NotoSans SDF", s.On(DownedCanvas).Single().Font);

            // Name labels copy the vanilla name's style, font included; the chosen font shows on the downed texts.
            Run("font Daruma Drop One SDF", "wait 1.1");
            // Within 1.1 s of Daruma becoming the game font, the downed text uses it.
            Assert.Equal("Daruma Drop One SDF", Show().On(DownedCanvas).Single().Font);
        }

        [Fact]
        public void Job11_DebugConsoleOnlyWithDebugToolsAndItsButtons()
        {
            // Without Debug Mode, Insert opens no console.
            Run("start", "join Alice 0 0.6 25", "press Insert");
            Assert.Empty(Show().Console);
            Configuration.TriggerMode.Value = TriggerModeEnum.Hold;
            Run("wait 0.1");

            Configuration.DebugMode.Value = true;
            Configuration.TriggerMode.Value = TriggerModeEnum.AlwaysOn;
            Run("press Insert");
            // Only the change made with Debug Mode on is logged; the earlier switch to Hold is
            // not.
            Assert.Equal(new[] { "Info:BetterPlayerDistance: Mode changed to AlwaysOn, state reset." }, Log.Where(l => l.Contains("Mode changed")));
            // "Labels: 1" is Alice's label.
            Assert.Equal(new[] { "== BetterPlayerDistance Debug ==", "Labels: 1", "Font: NotoSans SDF", "Vanilla slots: 1",
                "[Spawn fake player]", "[Toggle fake crown]", "[Previous font]", "[Next font]", "[Mark fakes dead]", "[Clear fakes]" },
                Show().Console);

            // The fake adds a label, the crown toggle gives it the only crown, and Next font moves
            // the downed text from NotoSans to LiberationSans. The fake is downed and shows a
            // countdown.
            Run("click Spawn fake player", "click Toggle fake crown", "click Next font", "wait 0.5");
            Shown s = Show();
            Assert.Contains("Labels: 2", s.Console);
            Assert.Contains("Font: LiberationSans SDF", s.Console);
            Assert.Equal("LiberationSans SDF", s.On(DownedCanvas).Single().Font);
            Assert.Single(s.Images, i => i.Canvas == LabelCanvas && i.Text == "HostCrown");
            Assert.Matches("^\\d+% \\| \\d+s$", s.On(DownedCanvas).Single().Text);
            // Previous font returns to NotoSans, and Mark fakes dead turns the countdown into the
            // English "Dead".
            Run("click Previous font", "click Mark fakes dead", "wait 0.1");
            s = Show();
            Assert.Contains("Font: NotoSans SDF", s.Console);
            Assert.Equal("NotoSans SDF", s.On(DownedCanvas).Single().Font);
            Assert.Equal("Dead", s.On(DownedCanvas).Single().Text);

            // Clearing removes the fake's label and its downed text together.
            Run("click Clear fakes", "wait 0.1");
            s = Show();
            Assert.Contains("Labels: 1", s.Console);
            Assert.Null(Label("Fake 1"));
            Assert.Empty(s.On(DownedCanvas));

            // A new fake bleeds out in 60 s and then shows the dead marker.
            Run("click Spawn fake player", "wait 59");
            // At 59 s, between 0 and 2 % and under 10 s remain.
            Assert.Matches("^[0-2]% \\| \\ds$", Show().On(DownedCanvas).Single().Text);
            Run("wait 1.5");
            Assert.Equal("Dead", Show().On(DownedCanvas).Single().Text);

            // A fake spawned before the HUD exists gets its downed text once the HUD is there.
            GameObject hud = GameObject.Find("GAME/GUIManager");
            // GameObject.Find skips inactive objects, so the HUD is looked up while it is still
            // active and kept for turning it back on after the fake is spawned.
            Run("click Clear fakes", "stop");
            hud.SetActive(false);
            Run("start", "press Insert", "click Spawn fake player");
            hud.SetActive(true);
            Run("wait 0.5");
            Assert.Matches("^\\d+% \\| \\d+s$", Show().On(DownedCanvas).Single().Text);
        }

        [Fact]
        public void Job12_TimeThemeNightColoursBlendInAndOut()
        {
            // Night falls before anybody is in view; the labels made later still take the night colours.
            Run("timetheme", "start", "wait 0.5", "night", "wait 1", "join Alice 0 0.6 25", "join Bob 0 0.6 30", "down Bob", "wait 1");
            Shown s = Show();
            // Night colours reach the label, the downed text and the vanilla slot. With the
            // default night outline the label keeps the vanilla outline.
            Assert.Equal((Night, VanillaOutline), (Label("Alice").Color, Label("Alice").Outline));
            Assert.Equal(Night, s.On(DownedCanvas).Single().Color);
            Assert.Equal(Night, s.Texts.Single(t => t.Canvas == "GUIManager" && t.Text == "Bob").Color);

            // DeepPurple sets a fixed outline, both on the label and on the downed text's shadow
            // copies.
            Configuration.NightOutline.Value = NightOutlineEnum.DeepPurple;
            Run("wait 0.1");
            Assert.Equal("0.180,0.060,0.260", Label("Alice").Outline);
            // The shadow copy is found by its object name among all TextMeshProUGUI objects in the
            // scene.
            var shadow = Object.FindObjectsOfType<TextMeshProUGUI>().First(t => t.name == "DownedTextShadow0");
            // The downed text's outline is drawn by its shadow copies.
            Assert.Equal("0.180,0.060,0.260", string.Join(",", new[] { shadow.color.r, shadow.color.g, shadow.color.b }.Select(v => v.ToString("0.000", Inv))));

            // 0.1 s after day comes, the red part lies between night's 0.651 and day's 0.875, so
            // the colour blends rather than switches.
            Run("day", "wait 0.1");
            Assert.InRange(Red(Label("Alice").Color), 0.66f, 0.86f);
            // By 0.3 s the blend has finished.
            Run("wait 0.2");
            s = Show();
            // By day a custom night outline leaves the label on the vanilla slot's outline.
            Shown.Item slot = s.Texts.Single(t => t.Canvas == "GUIManager" && t.Text == "Bob");
            Assert.Equal((Day, VanillaOutline), (Label("Alice").Color, Label("Alice").Outline));
            Assert.Equal(VanillaOutline, slot.Outline);
            Assert.Equal(Day, s.On(DownedCanvas).Single().Color);
            Assert.Equal(Day, slot.Color);
        }
    }
}
