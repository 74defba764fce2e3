/*
 * Runs the pianorollfase4 scene through PlayerRun and checks its transcript. At turns a beat and
 * pitch into a pointer click on NoteGridRoot, and AssertSteps walks the transcript in command
 * order, pairing each command with text it printed. Chunk and Ascii build RIFF-style chunks for
 * the small SF2 bank file. Status reads the engine status JSON, so tests can check live notes,
 * scheduled notes and loaded instruments. Each test starts from PlayerRun.NewFolder and writes any
 * files its scene fields point to.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace DAWCito.Tests
{
    /// <summary>The pianorollfase4 scene (PianoRollFase4TestController) run through the player.</summary>
    public class PianoRollFase4Tests
    {
        /// <summary>
        /// Static call whose printed JSON shows engine state at that point in the script.
        /// </summary>
        private const string Status = "call static NativeBridge GetEngineStatusJsonString";

        private static readonly string[] None = new string[0];

        private static string Run(string[] fields, params string[] commands)
        {
            return PlayerRun.Scene("pianorollfase4", fields, commands);
        }

        /// <summary>A click on NoteGridRoot at a beat and pitch of the default view: 64.125 units a beat, 52 rows of
        /// 382/52 from C8 down under the 28-unit ruler.</summary>
        private static string At(double beat, int pitch, string keys = "")
        {
            // x is beat * 64.125; y is the 28-unit ruler plus the rows above the pitch, with +0.5
            // aiming at a row's centre. For beat 2.5 and pitch 67: x = 160.3125 and y = 28 + 41.5
            // * 382 / 52 ≈ 332.87. InvariantCulture keeps a decimal point, and Trim drops the
            // trailing space when no keys are given.
            return string.Format(CultureInfo.InvariantCulture, "pointer click NoteGridRoot {0} {1} {2}", beat * 64.125, 28 + (108 - pitch + 0.5) * 382.0 / 52, keys).Trim();
        }

        /// <summary>Pairs of a command and a text it printed (up to the next command), the commands in the order run;
        /// an empty command checks the same command's output again.</summary>
        private static void AssertSteps(string output, params string[] steps)
        {
            // Starting at -1 makes the first search begin at 0. Each later search starts past the
            // previous hit, so commands must appear in the order given.
            int at = -1;
            string printed = string.Empty;
            for (int i = 0; i < steps.Length; i += 2)
            {
                // An empty command keeps the previous slice, so one command's output can be
                // checked for several texts.
                if (steps[i].Length > 0)
                {
                    at = output.IndexOf("> " + steps[i], at + 1, StringComparison.Ordinal);
                    Assert.True(at >= 0, steps[i] + " not run\n" + output);
                    // The slice ends at the next echoed command ("\n> ") or at the end of the
                    // output. Searching from at + 2 skips this command's own "> ".
                    int next = output.IndexOf("\n> ", at + 2, StringComparison.Ordinal);
                    printed = output.Substring(at, (next < 0 ? output.Length : next) - at);
                }
                Assert.True(printed.Contains(steps[i + 1]), "'" + steps[i + 1] + "' not after " + steps[i] + "\n" + output);
            }
        }

        private static void AssertAll(string output, params string[] texts)
        {
            foreach (string text in texts) Assert.Contains(text, output);
        }

        private static string Write(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private static byte[] Chunk(string id, params byte[][] parts)
        {
            byte[] data = parts.SelectMany(p => p).ToArray();
            // Layout: a 4-byte id, the data length in the host's byte order (little-endian on
            // usual platforms), the data, then one zero pad byte when the length is odd. For 3
            // data bytes that is 4 + 4 + 3 + 1 = 12 bytes, with 3 in the length field.
            return Ascii(id).Concat(BitConverter.GetBytes(data.Length)).Concat(data).Concat(new byte[data.Length & 1]).ToArray();
        }

        private static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        [Fact]
        public void StartDrawsTheDemoRollWithKeyboardGridNotesAndVelocityLane()
        {
            PlayerRun.NewFolder();
            // One color call for each of the eight velocity bars, ids 4000 to 4007.
            string[] bars = Enumerable.Range(4000, 8).Select(id => "call Velocity_" + id + " Image get_color").ToArray();
            string output = Run(None, new[] { "show KeyboardRoot", "call PitchRow_60 Image get_color", "call Note_4000 Image get_color", "call Note_4007 Image get_color", "show ChecklistText" }.Concat(bars).ToArray());

            AssertSteps(output, "show KeyboardRoot", "KeyLabel_60: C4", "call Note_4000", "\"a\":1.0}", "call Note_4007", "\"a\":0.32}", "show ChecklistText", "[OK] Piano roll visual");
            // Eleven results: three color calls plus eight bars, one "=>" each.
            Assert.Equal(11, Regex.Matches(output, "\n=> ").Count);
        }

        [Fact]
        public void NoteEditingButtonsEditTheRoll()
        {
            PlayerRun.NewFolder();
            string[] steps =
            {
                "click CreateButton", "note from button at beat 0.5.", "click DeleteButton", "1 removed.", "click MoveButton", "Move selected",
                "click DuplicateButton", "4 copied", "click ResizeButton", "Duration edit", "click PitchButton", "Pitch edit",
                "show SelectedNoteText", "note: C#4 beat 1.5 len 1.25", "click SelectButton", "Multi-select: 7 notes", "click CopyButton", "Copy: 7 notes",
                "click CutButton", "7 removed.", "click PasteButton", "Paste: 7 notes", "click UndoButton", "Undo applied.", "click RedoButton", "Redo applied.",
                "click QuantButton", "Quantize applied at 1/4 beat.", "key F7", "Quantize", "click HumanButton", "Humanize", "click SwingButton", "Swing",
                "click SnapButton", "Snap mode: 1/16 beat.", "click VelocityButton", "Velocity curve", "click ExpressionButton", "expression edited",
                "show SelectedNoteText", "pan: 0.2 volume: 1 expr: 1",
                "click GhostButton", "Ghost notes disabled.", "key F8", "Ghost notes enabled.", "click LayerButton", "Active layer: Bass.",
                "click AllLayersButton", "active layer only.", "click ScaleButton", "C Minor.", "click ChordButton", "major seventh chord generated at beat 1.",
                "click ArpButton", "arpeggiator", "click MicroButton", "19 TET.", "key F9", "24 TET.", "click ProbabilityButton", "Probability edited",
                "click ColorButton", "Zoom/scroll: H 1.25x, V 1.15x, view beat 0, pitch scroll 6", "click AudioToMidiButton", "Audio -> MIDI",
                "key F10", "Audio -> MIDI", "click ModularButton", "+ Nuevo Piano Roll", "click ToolButton", "Tool selected: Select.", "key F6", "Erase.",
            };
            // Only the even entries (the commands) are run, then the whole list is checked as
            // command and text pairs.
            AssertSteps(Run(None, steps.Where((s, i) => i % 2 == 0).ToArray()), steps);
        }

        [Fact]
        public void GridClicksActByToolAndAPianoKeyAuditionsThroughTheEngine()
        {
            PlayerRun.NewFolder();
            // What a grid click does depends on the tool that ToolButton and F6 select. The
            // assertions name the effect of each click, and two Key clicks with Status reads test
            // audition.
            string output = Run(None,
                At(8.25, 72), "click ToolButton", At(1.5, 64), At(2.5, 67, "shift"), "click CopyButton", At(3.5, 72), "click CopyButton",
                "key F6", At(3.5, 72), "key F6", At(2.5, 67), At(2.5, 67), "key F6", "key F6", At(10, 84), "key F6", At(12, 60),
                "key F6", "key F6", At(10.8, 84), At(13.6, 67), "click Key_64", Status, "click Key_67", "wait 1", Status);

            AssertAll(output, "Click created note: C5 at beat 8.25.", "Selected note: E4 beat 1.", "Erased note: C5.", "G4 muted.", "G4 active.",
                "Selected note: C6 beat 10.75.", "Selected note: G4 beat 13.5.");
            // 160.3125 is 2.5 * 64.125, the shift-click at beat 2.5. The "wait 1" step with empty
            // text only moves the search past the wait, so the next Status must be the later one
            // with no live notes.
            AssertSteps(output, "pointer click NoteGridRoot 160.3125", "Selected note: G4 beat 2.", "click CopyButton", "Copy: 2 notes", "click CopyButton", "Copy: 1 notes",
                "click Key_64", "Piano key audition: E4.", Status, "\"liveNotes\":[{\"track\":2,\"channel\":0,\"note\":64,\"velocity\":0.85}]", "click Key_67", "Piano key audition: G4.",
                "wait 1", "", Status, "\"liveNotesCount\":0,");
        }

        [Fact]
        public void SliceSplitsAtOneSnappedPointAndTheRightHalfEndsWhereTheNoteDid()
        {
            PlayerRun.NewFolder();
            // Four F6 presses reach the slice tool; the click at 0.6 snaps to a split at 0.5. The
            // second round of presses and the click at 0.9 precede the second read of the selected
            // note.
            string output = Run(None, "key F6", "key F6", "key F6", "key F6", At(0.6, 60), "show SelectedNoteText",
                "key F6", "key F6", "key F6", "key F6", At(0.9, 60), "show SelectedNoteText");

            // Left half is beat 0 with length 0.5, and the right half starts at 0.5 and runs 0.5,
            // ending at beat 1.
            AssertSteps(output, "pointer", "Slice tool: note split at beat 0.5.", "show SelectedNoteText", "note: C4 beat 0 len 0.5", "show SelectedNoteText", "note: C4 beat 0.5 len 0.5");
        }

        [Fact]
        public void EngineInitLoadsTheVst3AndPlayMovesThePlayheadWithTheEngine()
        {
            string folder = PlayerRun.NewFolder();
            // A 4-byte file with a .vst3 name is enough for the scan to list it.
            string[] fields = { "vst3ScanPath=" + Path.GetDirectoryName(Write(Path.Combine(folder, "vst3", "Only.vst3"), new byte[4])) };
            string output = Run(fields, "click InitButton", "click StartButton", "click ScheduleButton", Status, "click PlayButton", "wait 1.2", "show EngineText",
                "call Playhead RectTransform get_anchoredPosition", "click StopButton", "click SeekTimelineStartButton", "wait 0.3", "show EngineText");

            AssertSteps(output, "click InitButton", "Instrument loaded for Piano Roll: Only.vst3 -> track 2.", "", "InitEngine OK", "click StartButton", "StartAudio OK",
                "click ScheduleButton", "Scheduler send: 1 ", Status, "\"note\":60,\"velocity\":0.826772,\"startSample\":0,\"durationSamples\":24000}",
                "click PlayButton", "scheduled 8 note(s), beat 0 -> sample 0.", "click StopButton", "Stopped transport and audio.",
                "show EngineText", "positionSamples: 0 / playheadBeat: 0\n    status: {\"initialized\":true,\"audioRunning\":false,\"playing\":false");
            // Regex.Match takes the first EngineText line, the one shown while playing and before
            // the stop.
            Match playing = Regex.Match(output, @"positionSamples: (\d+) / playheadBeat: ([\d.]+)");
            double beat = double.Parse(playing.Groups[2].Value, CultureInfo.InvariantCulture);
            // After 1.2 s the playhead is past beat 0.5 and matches the sample position at 24000
            // samples per beat within 0.01.
            Assert.True(beat > 0.5 && Math.Abs(beat - long.Parse(playing.Groups[1].Value) / 24000.0) < 0.01, playing.Value);
            // The first "x" in the output is the playhead's anchoredPosition, which must have
            // moved past 10.
            Assert.True(double.Parse(Regex.Match(output, "\"x\":([\\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture) > 10, output);

            string chosen = Write(Path.Combine(folder, "other", "Chosen.vst3"), new byte[4]);
            // A defaultVst3Path outside the scan root is what F2 loads.
            Assert.Contains("Instrument loaded for Piano Roll: Chosen.vst3", Run(fields.Append("defaultVst3Path=" + chosen).ToArray(), "key F2"));
        }

        [Fact]
        public void MidiAndFormatsWritesTheMidiFileReadsItBackAndShowsTheGuideWhenNoInstrumentIsFound()
        {
            string midi = Path.Combine(PlayerRun.NewFolder(), "unity3d", "DefaultCompany", "DAWCito", "dawcito_testfase4.mid");
            string output = Run(None, "click MidiIoButton", "show ChecklistText");

            AssertAll(output, "MIDI I/O: exported and re-imported 8 note(s) from " + midi, "No .wav/.sf2/.sfz/.pat file found.",
                "[OK] MIDI import/export", "[OK] WAV/SF2/SFZ/PAT visible");
            // The first 14 bytes of the written file must equal this fixed header.
            Assert.Equal(new byte[] { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 0, 0, 1, 0x03, 0xC0 }, File.ReadAllBytes(midi).Take(14).ToArray());
        }

        [Fact]
        public void LoadInstrumentReadsWavSfzSf2AndPatThenLoadsTheFirst()
        {
            string folder = PlayerRun.NewFolder();
            PlayerRun.WriteWav(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "samples")).FullName, "piano.wav"), 0.05);
            // One group with two regions split by hikey and lokey, both pointing at piano.wav
            // under default_path.
            string sfz = Write(Path.Combine(folder, "strings.sfz"), Ascii("<group>\n<control> default_path=samples/\n<region> sample=piano.wav hikey=71\n<region> sample=piano.wav lokey=72\n"));
            // Zero-filled pdta sub-chunks, each sized as whole records: three phdr, two inst and
            // two shdr. The expected counts are one fewer, because each list closes with a
            // terminal record.
            byte[] pdta = new[] { ("phdr", 38 * 3), ("pbag", 8), ("pmod", 10), ("pgen", 4), ("inst", 22 * 2), ("ibag", 8), ("imod", 10), ("igen", 4), ("shdr", 46 * 2) }
                .SelectMany(c => Chunk(c.Item1, new byte[c.Item2])).ToArray();
            // INAM gives the bank name, "Run Bank", padded with zero bytes.
            string sf2 = Write(Path.Combine(folder, "bank.sf2"), Chunk("RIFF", Ascii("sfbk"), Chunk("LIST", Ascii("INFO"), Chunk("ifil", new byte[] { 2, 0, 1, 0 }), Chunk("INAM", Ascii("Run Bank\0\0"))),
                Chunk("LIST", Ascii("sdta"), Chunk("smpl", new byte[128])), Chunk("LIST", Ascii("pdta"), pdta)));
            string pat = Write(Path.Combine(folder, "guitar.pat"), Ascii("GF1PATCH110\0ID#000002\0Run Guitar").Concat(new byte[50]).Concat(new byte[] { 1, 14, 0, 1 }).Concat(new byte[281]).ToArray());
            string output = Run(new[] { "sampleInstrumentSearchPath=" + Path.Combine(folder, "samples"), "sf2Path=" + sf2, "sfzPath=" + sfz, "patPath=" + pat },
                "click LoadInstrumentButton", Status);

            // Every format reads its own file, and Load Instrument puts the SF2 on track 2, as the
            // trackInstruments entry confirms.
            AssertAll(output, "Format SF2: Run Bank | presets=2, instruments=1, samples=1, bank=Run Bank",
                "Format SFZ: strings | regions=2, groups=1, samples=2, default_path=samples/, first sample=piano.wav",
                "Format PAT: Run Guitar | GF1PATCH version=110, instruments=1, voices=14, waveforms=1",
                "Format WAV: piano | channels=2, sampleRate=48000, bits=16, frames=2400", "Load Instrument OK: SF2 -> track 2.",
                "\"trackInstruments\":[{\"track\":2,\"path\":\"" + sf2 + "\",\"rootNote\":60,\"format\":\"sf2\"}]");
        }

        [Fact]
        public void ScanVst3FillsTheWindowWritesTheCacheAndLoadsTheSelectedPlugin()
        {
            string folder = PlayerRun.NewFolder();
            // Alpha is a bundle directory and Beta a plain file under the primary root, while
            // Gamma sits two levels down in the secondary root. So the roots list 2 and 1 plugins.
            string primary = Path.Combine(folder, "vst3"), secondary = Path.Combine(folder, "vst3b"), gamma = Path.Combine(secondary, "Vendor", "Gamma.vst3");
            Directory.CreateDirectory(Path.Combine(primary, "Alpha.vst3", "Contents"));
            Write(Path.Combine(primary, "Beta.vst3"), new byte[4]);
            Write(gamma, new byte[4]);
            string output = Run(new[] { "vst3ScanPath=" + primary, "vst3SecondaryScanPath=" + secondary },
                "key F2", "click ScanVST3Button", "wait 0.5", "show VST3ScannerWindow", "click Root_0", "show PluginListContent", "click Root_0",
                "click Select_2", "click LoadVST", "show VST3ScannerWindow/Status", Status, "click VST3ScannerWindow/Close", "show VST3ScannerWindow");

            // Root_0 starts expanded; the first click collapses it and the second expands it
            // again. Select_2 is the third plugin across both roots, Gamma.
            AssertSteps(output, "show VST3ScannerWindow", "Root_0/Text: Collapse - " + primary + " (2)", "", "PluginName_0: Alpha",
                "", "Root_1/Text: Collapse - " + secondary + " (1)", "", "PluginName_2: Gamma", "show PluginListContent", "Root_0/Text: Expand - " + primary + " (2)",
                "click Select_2", "VST3 selected: Gamma", "click LoadVST", "ClearTrackInstrument=True, UnloadVST3ForTrack=True.", "", "Load VST replaced current VST3: Gamma",
                "show VST3ScannerWindow/Status", "Selected: Gamma | Loaded: Gamma", Status, "\"vst3\":[{\"id\":4404,\"track\":2,\"name\":\"Gamma\"",
                "show VST3ScannerWindow", "! no object 'VST3ScannerWindow'");
            // PluginName_0 appears only in the first listing, so the collapsed list leaves it out.
            Assert.Single(Regex.Matches(output, "PluginName_0"));
            // The cache path is read from the scene's log, not assumed.
            string cachePath = Regex.Match(output, "Cache saved to (.*VST3Cache.json)").Groups[1].Value;
            AssertAll(File.ReadAllText(cachePath), "\"roots\": \"" + primary + ";" + secondary + "\"", "\"path\": \"" + gamma + "\"");

            // a cache that cannot be written does not leave the scan running
            File.Delete(cachePath);
            // A directory at the cache path makes the write fail; the second click must still
            // start a new scan, giving two start messages.
            Directory.CreateDirectory(cachePath);
            try
            {
                output = Run(new[] { "vst3ScanPath=" + primary }, "click ScanVST3Button", "wait 0.5", "click ScanVST3Button", "wait 0.5");
                Assert.Equal(2, PlayerRun.Count(output, "VST3 scan started."));
            }
            finally
            {
                // Removes the directory even if the assertion fails, so the folder is left without
                // it.
                Directory.Delete(cachePath);
            }
        }

        [Fact]
        public void RunFase4RunsToItsEndWithEveryCheckOk()
        {
            string folder = PlayerRun.NewFolder();
            Write(Path.Combine(folder, "vst3", "Only.vst3"), new byte[4]);
            PlayerRun.WriteWav(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "samples")).FullName, "tone.wav"), 0.01);
            string output = Run(new[] { "vst3ScanPath=" + Path.Combine(folder, "vst3"), "sampleInstrumentSearchPath=" + Path.Combine(folder, "samples") },
                "key F1", "wait 3", "show ChecklistText");

            string checklist = output.Substring(output.IndexOf("> show ChecklistText"));
            Assert.Contains("FULL FASE 4 TEST finished.", output);
            // Seventeen passing checks and no "[--]" anywhere in the checklist text.
            Assert.Equal(17, Regex.Matches(checklist, @"\[OK\]").Count);
            Assert.DoesNotContain("[--]", checklist);
        }
    }
}
