// Job 23 (PreloaderPatcher.Initialize) and the rules it rests on: the config audit and the log lines.
extern alias Patcher;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Patcher::ZensaTo.Patcher;
using Patcher::ZensaTo.Shared;
using Xunit;

namespace Tests
{
    public class PatcherTests
    {
        /// <summary>
        /// Seen records every log event as "source: data". It locks the list so that log calls from
        /// several threads cannot add to it at the same time.
        /// </summary>
        sealed class Seen : ILogListener
        {
            public readonly List<string> Lines = new List<string>();
            public void LogEvent(object sender, LogEventArgs e) { lock (Lines) Lines.Add(e.Source.SourceName + ": " + e.Data); }
            public void Dispose() { }
        }

        /// <summary>
        /// These are the three process-wide AppDomain slots the patcher fills. The test reads them
        /// as an event queue of string arrays, a config snapshot dictionary, and an int array whose
        /// first item counts dropped errors.
        /// </summary>
        static readonly string[] Slots = { Names.SlotEvents, Names.SlotCfgSnapshot, Names.SlotDropped };

        // Slots, listeners and Paths are process-wide: the test keeps what was there and puts it back.
        [Fact]
        public void Initialize_RotatesAuditsTapsAndRunsOnce()
        {
            // Each run gets its own temporary game root, so files left by earlier runs cannot
            // affect the results.
            string root = Path.Combine(Path.GetTempPath(), "zensato-" + Guid.NewGuid().ToString("N"));
            string before = Paths.GameRootPath;
            // The old slot values are saved in the same order as Slots, so the finally block can
            // put each one back by its index.
            object[] kept = Slots.Select(AppDomain.CurrentDomain.GetData).ToArray();
            var listeners = Logger.Listeners.ToList();
            var seen = new Seen();
            try
            {
                Paths.SetRoot(root);
                Directory.CreateDirectory(Paths.ConfigPath);
                string log = Path.Combine(Paths.BepInExRootPath, Names.LogFile);
                // This earlier content is used to check that Initialize moves the old log aside
                // rather than adding to it.
                File.WriteAllText(log, "last session\r\n");
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "broken.cfg"), "[General]\nGood = 1\nbad\"name = 2\n");
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "twice.cfg"), "[General]\nA = 1\nA = 2\n");
                // The slots are emptied and Seen is made the only listener, so the listener count
                // after Initialize shows exactly what Initialize added.
                foreach (string slot in Slots) AppDomain.CurrentDomain.SetData(slot, null);
                Logger.Listeners.Clear();
                Logger.Listeners.Add(seen);

                PreloaderPatcher.Initialize();

                Assert.Equal("last session\r\n", File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "obladex.prev.log")));
                // Every line of the new log must parse in the fixed layout. There are three: the
                // session line, the CFG line for broken.cfg, and the stage line. The duplicate in
                // twice.cfg writes no log line.
                var lines = File.ReadAllLines(log).Select(l => { RsLine p; Assert.True(RsLine.TryParse(l, out p)); return p.Tag + " " + p.Text; }).ToList();
                Assert.Equal(3, lines.Count);
                Assert.StartsWith("SESSION Game started - ZensaTo " + Names.Version + ", BepInEx ", lines[0]);
                Assert.Equal("CFG broken.cfg line 3: setting name 'bad\"name' contains the character '\"', which BepInEx does not allow"
                    + " - BepInEx cannot read this file, so its mod will not load. Fix the line or delete the file.", lines[1]);
                Assert.Equal("STAGE Loading mods", lines[2]);
                var snapshot = (Dictionary<string, string>)AppDomain.CurrentDomain.GetData(Names.SlotCfgSnapshot);
                Assert.True(CfgText.Parse(snapshot[Path.Combine(Paths.ConfigPath, "twice.cfg").ToLowerInvariant()]).Problems
                    .Exists(p => p.Kind == CfgProblemKind.Duplicate && p.Line == 3));
                Assert.Equal(2, snapshot.Count);

                // The tap: errors from any source, BepInEx load decisions and markers, one line per game cause.
                var bepinex = Logger.CreateLogSource("BepInEx");
                // Only some lines pass the tap. BepInEx Loading lines become L events and Skipping
                // warnings become W; other BepInEx lines are dropped. The Unity missing-prefab
                // line is kept once, with and without its trailing space counting as the same
                // cause. An error from any source becomes an E event.
                var unity = Logger.CreateLogSource("Unity Log");
                bepinex.LogInfo("Loading [Alpha 1.0.0]");
                bepinex.LogInfo("Some other line");
                bepinex.LogWarning("Skipping [Beta 1.0] because of a missing dependency");
                bepinex.LogWarning("Some other warning");
                unity.LogInfo("Missing prefab hash: 42 ");
                unity.LogInfo("Missing prefab hash: 42");
                Logger.CreateLogSource("SomeMod").LogError("boom");
                var queue = (ConcurrentQueue<string[]>)AppDomain.CurrentDomain.GetData(Names.SlotEvents);
                // The second field of an event parses as a long. That is why the L events are
                // compared by their third field only.
                Assert.True(long.TryParse(queue.First()[1], out _));
                Assert.Equal(new[] { "L|Loading [Alpha 1.0.0]", "W|BepInEx|Skipping [Beta 1.0] because of a missing dependency",
                    "G|Unity Log|Missing prefab hash: 42", "E|SomeMod|boom" },
                    queue.Select(e => e[0] == "L" ? "L|" + e[2] : string.Join("|", e)));

                // A full queue counts dropped errors but not load markers.
                while (queue.Count < Names.EventQueueCap) queue.Enqueue(new[] { "E", "x", "x" });
                Logger.CreateLogSource("SomeMod").LogError("late");
                bepinex.LogInfo("Chainloader startup complete");
                Assert.Equal(1, ((int[])AppDomain.CurrentDomain.GetData(Names.SlotDropped))[0]);

                // A second copy only says so: no rotation, no lines, no second tap.
                seen.Lines.Clear();
                // A second Initialize only logs one line through Seen. The log keeps its three
                // lines, and there are still two listeners: Seen plus the single tap added by the
                // first call.
                PreloaderPatcher.Initialize();
                Assert.StartsWith("ZensaTo: Another copy of ZensaTo already runs", Assert.Single(seen.Lines));
                Assert.Equal(3, File.ReadAllLines(log).Length);
                Assert.Equal(2, Logger.Listeners.Count);
            }
            finally
            {
                // Paths, slots and listeners are restored even when an assert failed. An
                // IOException while deleting the temporary root is ignored.
                Paths.SetRoot(before);
                for (int i = 0; i < Slots.Length; i++) AppDomain.CurrentDomain.SetData(Slots[i], kept[i]);
                Logger.Listeners.Clear();
                foreach (var listener in listeners) Logger.Listeners.Add(listener);
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        // Problems as Kind@line, then the last value per section/key.
        [Theory]
        [InlineData("[S]\r\nK = v\r\n", "", "S/K=v")]
        [InlineData("a=b=c", "", "/a=b=c")]
        [InlineData("[S]\nA = 1\nA = 2", "Duplicate@3", "S/A=2")]
        [InlineData("loose line\n= 5\n# note", "NotASetting@1 NoName@2", "")]
        [InlineData("[ S ]\nK = v", "Unreadable@1", "")]
        [InlineData("[S]\nK = 1\nke\"y = 1\nloose", "Unreadable@3", "S/K=1")]
        [InlineData("t\tab = 1", "Unreadable@1", "")]
        public void CfgAudit_FindsProblemsAndStopsAtUnreadable(string text, string problems, string last)
        {
            CfgText parsed = CfgText.Parse(text);
            Assert.Equal(problems, string.Join(" ", parsed.Problems.Select(p => p.Kind + "@" + p.Line)));
            Assert.Equal(problems.Contains("Unreadable"), parsed.Fatal);
            Assert.Equal(last, string.Join(" ", parsed.Last.Values.Select(e => e.Section + "/" + e.Key + "=" + e.Value)));
        }

        [Fact]
        public void CfgAudit_NamesTabAndPointsDuplicateBack()
        {
            // A tab in a name is written out as the word TAB. A duplicate's detail points back to
            // the line where the key was first set.
            Assert.Equal("contains the character TAB, which BepInEx does not allow", CfgText.NameProblem("a\tb"));
            Assert.Equal("also on line 1", CfgText.Parse("A=1\nA=2").Problems[0].Detail);
        }

        [Theory]
        [InlineData(null, "a\r\n\t\nb ", "13:05:09 [INFO   ] a b")]
        [InlineData("warning", "\nx  \ty", "13:05:09 [WARNING] x  y")]
        [InlineData("information", "", "13:05:09 [INFORMA] ")]
        public void LogLine_FormatsTagAndFlattensText(string tag, string text, string expected)
        {
            // A null tag prints as INFO. Tags are padded or cut to seven characters, so
            // "information" becomes INFORMA. The text is flattened to one line: "a\r\n\t\nb "
            // becomes "a b".
            Assert.Equal(expected, RsLine.Format(new DateTime(2024, 1, 1, 13, 5, 9), tag, text));
        }

        [Fact]
        public void LogLine_KeepsItsColonsUnderACultureWithAnotherTimeSeparator()
        {
            // This culture writes times with dots. The log line must still use colons, or TryParse
            // would refuse its own output.
            CultureInfo culture = CultureInfo.CurrentCulture, dots = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            dots.DateTimeFormat.TimeSeparator = ".";
            try
            {
                CultureInfo.CurrentCulture = dots;
                var time = new DateTime(2024, 1, 1, 13, 5, 9);
                RsLine parsed;
                Assert.True(RsLine.TryParse(RsLine.Format(time, "cfg", "x"), out parsed));
                Assert.Equal("13:05:09", parsed.Time);
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void LogLine_CutsLongTextAt300()
        {
            // 400 characters are cut to 300, ending in "...", which leaves 297 x's.
            string line = RsLine.OneLine(new string('x', 400));
            Assert.Equal(300, line.Length);
            Assert.EndsWith("x...", line);
        }

        [Theory]
        [InlineData("13:05:09 [CFG    ] a ] b", "CFG", "a ] b")]
        [InlineData("13:05:09 [SESSION] x", "SESSION", "x")]
        [InlineData("13:05:09 [       ] x", null, null)]
        [InlineData("13:05:09 [TOOLONGTAG] x", null, null)]
        [InlineData("13-05-09 [CFG    ] x", null, null)]
        [InlineData("short", null, null)]
        public void LogLine_ParsesOnlyTheFixedLayout(string line, string tag, string text)
        {
            // A line parses only as "HH:mm:ss [TAG    ] text". A blank tag, a tag over seven
            // characters, dashes in the time, and short lines are all refused. A "]" inside the
            // text is fine, because the bracket is read at a fixed place.
            RsLine parsed;
            Assert.Equal(tag != null, RsLine.TryParse(line, out parsed));
            if (tag != null) { Assert.Equal(tag, parsed.Tag); Assert.Equal(text, parsed.Text); }
        }

        [Fact]
        public void LogWriter_RotatesWritesOnceAndStopsAtCap()
        {
            string folder = Path.Combine(Path.GetTempPath(), "zensato-" + Guid.NewGuid().ToString("N"));
            string log = Path.Combine(folder, "obladex.log"), previous = Path.Combine(folder, "obladex.prev.log");
            try
            {
                // WriteOnce writes a given key only the first time and returns false for every
                // later attempt.
                using (var writer = new RsLogWriter(log))
                {
                    Assert.True(writer.WriteOnce("k", "CFG", "first"));
                    Assert.False(writer.WriteOnce("k", "CFG", "again"));
                }
                // Rotating twice leaves the previous log holding the first file's single line. The
                // second call, made with no log present, neither empties it nor fails.
                RsLogWriter.Rotate(log);
                RsLogWriter.Rotate(log);
                Assert.False(File.Exists(log));
                Assert.EndsWith("[CFG    ] first", File.ReadAllLines(previous).Single());

                // The file starts exactly at SizeCap. The writer adds only the one notice that the
                // log is full, and both ERROR lines are left out.
                using (var stream = new FileStream(log, FileMode.Create)) stream.SetLength(RsLogWriter.SizeCap);
                using (var writer = new RsLogWriter(log))
                {
                    writer.Write("ERROR", "dropped");
                    writer.Write("ERROR", "dropped too");
                }
                // The text from SizeCap on is exactly what this writer added.
                string tail = File.ReadAllText(log).Substring((int)RsLogWriter.SizeCap);
                Assert.EndsWith("[INFO   ] obladex.log is full (5 MB); later lines are only in the BepInEx log\r\n", tail);
                Assert.DoesNotContain("dropped", tail);
            }
            finally { try { Directory.Delete(folder, true); } catch (IOException) { } }
        }
    }
}
