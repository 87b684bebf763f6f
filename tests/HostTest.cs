// The shared fixture: each test gets a fresh stand-in world (through the example Host), its own working folder for
// BepInEx/config, the plug-in's log lines, and a parser for the Host's `show` screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterPlayerDistance.Tests
{
    /// <summary>
    /// Each test builds a new fixture. The constructor changes the process's working folder and
    /// subscribes to a static log event, and Dispose undoes both. These are process-wide, which is
    /// why the assembly attribute turns off parallel tests.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected const string LabelCanvas = "DistanceDisplayCanvas";
        protected const string DownedCanvas = "Canvas_DownedAwareness";

        /// <summary>
        /// This is read by the field initializer, before the constructor changes the folder, so
        /// Dispose can restore the folder the run started in.
        /// </summary>
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        private readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// The GUID in "N" format is 32 hex digits without hyphens, so every test instance gets its
        /// own folder under the temp path.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "bpd-" + Guid.NewGuid().ToString("N"));
        protected readonly List<string> Log = new List<string>();
        protected readonly Host Host;

        protected HostTest()
        {
            Directory.CreateDirectory(Dir);
            // Paths.ConfigPath follows the working folder, as in a game install.
            Directory.SetCurrentDirectory(Dir);
            // The event is static, so Dispose must unsubscribe; otherwise later tests' log lines
            // would also land in this test's list.
            ManualLogSource.LogWritten += OnLog;
            // The Host is created only after the folder switch and the log subscription, so its
            // config goes under Dir and anything it logs during construction is captured.
            Host = new Host(_output);
        }

        protected string ConfigPath => Path.Combine(Dir, "BepInEx", "config", "BetterPlayerDistance.cfg");

        /// <summary>
        /// Each entry is stored as "level:source: text", and tests match on parts of that string.
        /// </summary>
        private void OnLog(string level, string source, string text) => Log.Add(level + ":" + source + ": " + text);

        /// <summary>Runs host commands; a command the host rejects fails the test.</summary>
        protected void Run(params string[] lines)
        {
            foreach (string line in lines)
            {
                // The writer keeps the output of every command, so the length before this call
                // marks where this command's output starts.
                int start = _output.GetStringBuilder().Length;
                Host.Execute(line);
                string said = _output.ToString().Substring(start);
                // This is a plain substring check: any occurrence of "error:" in the command's
                // output fails the test, wherever it appears.
                Assert.DoesNotContain("error:", said);
            }
        }

        protected Shown Show()
        {
            int start = _output.GetStringBuilder().Length;
            Host.Execute("show");
            // Like Run, this parses only what this one `show` command printed, not earlier output.
            return new Shown(_output.ToString().Substring(start));
        }

        /// <summary>The live text of a label (for glyph geometry the screen print does not give).</summary>
        protected static TextMeshProUGUI LiveText(string canvas, string contains) =>
            UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>()
                .Single(t => t.canvas != null && t.canvas.name == canvas && t.text.Contains(contains) && !t.name.Contains("Shadow"));

        /// <summary>Screen bounds of the first line's visible glyphs and its baseline, measured here, not by the plug-in.</summary>
        protected static (Rect Ink, float Baseline) FirstLine(TextMeshProUGUI text)
        {
            // The mesh is rebuilt first so that textInfo reflects the current text and layout
            // before the glyphs are read.
            text.ForceMeshUpdate();
            // Take(characterCount) keeps only the entries in use, because TMP's characterInfo
            // array can be longer than the text. Later lines and hidden characters such as spaces
            // are dropped.
            var chars = text.textInfo.characterInfo.Take(text.textInfo.characterCount)
                .Where(c => c.lineNumber == 0 && c.isVisible).ToList();
            // The bounds are taken in the text's local space and then mapped through its
            // transform. If the first line has no visible glyph, Min throws, and so does chars[0]
            // below.
            Vector3 min = text.rectTransform.TransformPoint(new Vector3(chars.Min(c => c.bottomLeft.x), chars.Min(c => c.bottomLeft.y), 0f));
            Vector3 max = text.rectTransform.TransformPoint(new Vector3(chars.Max(c => c.topRight.x), chars.Max(c => c.topRight.y), 0f));
            // The baseline comes from the first visible glyph of the first line, mapped to world
            // y.
            float baseline = text.rectTransform.TransformPoint(new Vector3(0f, chars[0].baseLine, 0f)).y;
            return (Rect.MinMaxRect(min.x, min.y, max.x, max.y), baseline);
        }

        public void Dispose()
        {
            // The world is static: the plug-in must not outlive its test.
            Host.Execute("stop");
            DeathTimerSync.Unregister();
            ManualLogSource.LogWritten -= OnLog;
            GameDriver.Reset();
            Chainloader.Reset();
            // The old working folder is restored before Dir is deleted, so the folder being
            // deleted is no longer the process's current folder.
            Directory.SetCurrentDirectory(_oldDir);
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>One `show` print, parsed.</summary>
    public sealed class Shown
    {
        /// <summary>
        /// Groups: 1 text, 2–3 position, 4 size, 5 optional lines, 6 font, 7 color, 8 optional
        /// outline, 9 alpha. An absent optional group gives an empty string, not null.
        /// </summary>
        private static readonly Regex TextLine = new Regex(
            "^  text \"(.*)\" at (\\S+),(\\S+) size (\\S+)(?: lines (\\S+))? font (.+) color (\\S+)(?: outline (\\S+))? alpha (\\S+)$");
        /// <summary>
        /// The token between the sprite name and "at" is matched but not captured, so it is not
        /// parsed.
        /// </summary>
        private static readonly Regex ImageLine = new Regex(
            "^  image (\\S+) sprite \"(.*)\" \\S+ at (\\S+),(\\S+) rect (\\S+)x(\\S+) color (\\S+) alpha (\\S+)$");
        /// <summary>
        /// The slot index, crown and speaker tokens are matched but discarded; only name, alpha and
        /// position are kept.
        /// </summary>
        private static readonly Regex SlotLine = new Regex(
            "^slot \\d+: \"(.*)\" alpha (\\S+) crown \\S+ speaker \\S+ at (\\S+),(\\S+)$");
        /// <summary>
        /// Group 5, the receivers, is an empty string when the line has no "to" part.
        /// </summary>
        private static readonly Regex EventLine = new Regex("^event (\\d+) payload (\\S+),(\\S+) (reliable|unreliable)(?: to (\\S+))?$");

        public readonly List<Item> Texts = new List<Item>();
        public readonly List<Item> Images = new List<Item>();
        public readonly List<Item> Slots = new List<Item>();
        public readonly List<string> Console = new List<string>();
        public readonly List<Item> Events = new List<Item>();
        public readonly bool WarningsOff;
        public readonly string Raw;

        public Shown(string raw)
        {
            Raw = raw;
            // This holds the most recent "canvas " header; texts and images take it, and any that
            // come before the first header get null.
            string canvas = null;
            bool console = false;
            // Splitting on '\n' and trimming '\r' handles both LF and CRLF output.
            foreach (string line in raw.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                Match m;
                if (line.StartsWith("canvas "))
                {
                    // Only the first word after "canvas " is kept as the name.
                    canvas = line.Split(' ')[1];
                }
                else if ((m = TextLine.Match(line)).Success)
                {
                    Texts.Add(new Item(canvas, m.Groups[1].Value, F(m, 2), F(m, 3)) { Size = F(m, 4), Lines = m.Groups[5].Value,
                        Font = m.Groups[6].Value, Color = m.Groups[7].Value, Outline = m.Groups[8].Value, Alpha = F(m, 9) });
                }
                else if ((m = ImageLine.Match(line)).Success)
                {
                    Images.Add(new Item(canvas, m.Groups[1].Value, F(m, 3), F(m, 4)) { Sprite = m.Groups[2].Value,
                        Width = F(m, 5), Height = F(m, 6), Color = m.Groups[7].Value, Alpha = F(m, 8) });
                }
                else if ((m = SlotLine.Match(line)).Success)
                {
                    Slots.Add(new Item(null, m.Groups[1].Value, F(m, 3), F(m, 4)) { Alpha = F(m, 2) });
                }
                else if ((m = EventLine.Match(line)).Success)
                {
                    // An event: Text is its code, Canvas its receivers, X the timer sent and Y the rate.
                    Events.Add(new Item(m.Groups[5].Value, m.Groups[1].Value, F(m, 2), F(m, 3)) { Reliable = m.Groups[4].Value == "reliable" });
                }
                else if (line == "console:")
                {
                    // Indented lines after "console:" are collected until the "tmp warnings off:"
                    // line ends the section.
                    console = true;
                }
                else if (console && line.StartsWith("  "))
                {
                    Console.Add(line.Trim());
                }
                else if (line.StartsWith("tmp warnings off: "))
                {
                    console = false;
                    // This is true only when the line ends in "true"; any other value gives false.
                    WarningsOff = line.EndsWith("true");
                }
            }
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same on any machine locale. A token that is
        /// not a number throws FormatException and fails the parse.
        /// </summary>
        private static float F(Match m, int group) => float.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);

        /// <summary>Texts shown on a canvas, with effective alpha above zero.</summary>
        public List<Item> On(string canvas) => Texts.Where(t => t.Canvas == canvas && t.Alpha > 0f).ToList();

        /// <summary>
        /// Single throws when no slot, or more than one slot, has this name.
        /// </summary>
        public Item Slot(string name) => Slots.Single(s => s.Text == name);

        public sealed class Item
        {
            public Item(string canvas, string text, float x, float y)
            {
                Canvas = canvas;
                Text = text;
                X = x;
                Y = y;
            }

            public string Canvas;
            public string Text;
            public float X;
            public float Y;
            public float Size;
            /// <summary>The point size of each line, for texts with size tags.</summary>
            public string Lines;
            public string Font;
            public string Color;
            public string Outline;
            public float Alpha;
            public string Sprite;
            public float Width;
            public float Height;
            public bool Reliable;

            /// <summary>
            /// X and Y are formatted with the current culture here, unlike the invariant parsing
            /// above.
            /// </summary>
            public override string ToString() => Text + " @" + X + "," + Y + " a" + Alpha;
        }
    }
}
