/*
 * Drives the basicpianoroll scene through PlayerRun with scripted commands and checks the printed
 * log for tools, grid clicks, note edits, clipboard and undo, transforms, per-note sliders,
 * scrolling, MIDI import and export, transport and error messages. Run splits a ';'-separated
 * script into the player's command list, so a file path or dialog answer stands as its own command
 * after the click that opens the dialog. The assertions all read the one output string: InOrder
 * checks that messages come in sequence, From cuts out what one command printed, and
 * PlayerRun.Count counts matches. Midi builds the small MIDI file that the import test loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DAWCito.Tests
{
    /// <summary>Editing, MIDI files and transport in basicpianoroll through the player; the clip at start is C4 E4 G4 C5 B4 A4 G4 E4 (notes 1-8, 0.45 beat, every 0.5).</summary>
    public class BasicPianoRollEditingTests
    {
        /// <summary>
        /// Ends with a space so the x and y pixel coordinates of the click can be appended
        /// directly, as in Grid + "354 346".
        /// </summary>
        private const string Grid = "pointer click PianoRollShell/Grid ";
        /// <summary>
        /// Reads the controller's zoom field, which the player prints as "horizontalZoom = value".
        /// </summary>
        private const string Zoom = "get BasicPianoRollController BasicPianoRollController horizontalZoom";
        /// <summary>
        /// Each use prints the engine status as a JSON line, whose fields such as
        /// scheduledNotesCount and bpm the transport test matches.
        /// </summary>
        private const string Status = "call DawcitoAudioManager DawcitoAudioManager GetStatusJson";

        /// <summary>Runs the scene on a script of commands separated by ';'.</summary>
        private static string Run(string script)
        {
            // Each piece is trimmed, so spaces around ';' don't matter; an empty piece, as after
            // ExportMidi, is passed on as an empty command.
            return PlayerRun.Scene("basicpianoroll", new string[0], script.Split(';').Select(command => command.Trim()).ToArray());
        }

        /// <summary>Each part appears in the output after the one before it.</summary>
        private static void InOrder(string output, params string[] parts)
        {
            // Each search starts just past the end of the previous match, so a part must come
            // after the earlier one and can't reuse its text: for output "abcabc" and parts "c",
            // "a", "c" is found at 2, the next search starts at 3 and finds "a" at 3.
            int at = 0;
            foreach (string part in parts)
            {
                int found = output.IndexOf(part, at, StringComparison.Ordinal);
                // On a miss the message shows only the output after the last match, which is where
                // the missing part was expected.
                Assert.True(found >= 0, "missing, in this order: " + part + "\n--- after:\n" + output.Substring(at));
                at = found + part.Length;
            }
        }

        /// <summary>
        /// Returns the output from the last run of "&gt; command" to the end, or up to the first
        /// "&gt; to" after it; the last run is used because a command such as show NoteLayer can
        /// appear more than once. A command or stop command that never ran gives -1 and makes
        /// Substring throw, which fails the test.
        /// </summary>
        private static string From(string output, string command, string to = null)
        {
            string rest = output.Substring(output.LastIndexOf("> " + command, StringComparison.Ordinal));
            return to == null ? rest : rest.Substring(0, rest.IndexOf("> " + to, StringComparison.Ordinal));
        }

        [Fact]
        public void ToolsKeysAndTheLogButton()
        {
            // Each tool button logs "Tool: X." when clicked, while the shown status text reads
            // "Tool: X |", which lets the asserts below tell the log line from the status.
            string[] tools = { "Select", "Pencil", "Erase", "Move", "Resize", "Slice", "Mute", "Paint", "Zoom" };
            string output = Run(string.Concat(tools.Select(tool => "click Tool" + tool + ";")) + "show StatusText; show PianoRollShell/Velocity; click ToolVelocity; show PianoRollShell/Velocity; pointer down Velocity_1; key 1; show StatusText; key 2; show StatusText;" +
                "click ToggleLog; show VisibleLogPanel; click ToggleLog; show VisibleLogPanel");
            InOrder(output, tools.Select(tool => "Tool: " + tool + ".").ToArray());
            // "> pointer down Velocity_1\n> key 1" checks that pressing a velocity bar printed
            // nothing, and "> show VisibleLogPanel\n> click ToggleLog" that showing the hidden
            // panel printed nothing. Keys 1 and 2 then switch to the Select and Pencil tools.
            InOrder(output, "Tool: Zoom |", "Velocity editor hidden.", "Tool: Velocity.", "Velocity editor enabled.", "> pointer down Velocity_1\n> key 1", "Tool: Select |", "Tool: Pencil |",
                "Visible log disabled.", "> show VisibleLogPanel\n> click ToggleLog", "Visible log enabled.", "VisibleLogPanel/LogText: LOG / Engine");
            // Only the first show of the velocity panel, before the Velocity tool is chosen,
            // reports it hidden.
            Assert.Equal(1, PlayerRun.Count(output, "Velocity editor hidden."));
        }

        [Fact]
        public void GridClicksDrawPaintMoveThePlayheadZoomAndRefuseADisabledLayer()
        {
            // The first click, before any tool is chosen, creates a note; Paint, Select, Move and
            // Resize clicks follow, then a left and a right click with the Zoom tool, and last a
            // Pencil click after every layer row's Enable toggle is turned off.
            string output = Run(Grid + "354 346; show Selection; click ToolPaint;" + Grid + "526 333; show NoteLayer; click ToolSelect;" + Grid + "440 100; show Selection;" +
                "click ToolMove;" + Grid + "180 100; click ToolResize;" + Grid + "700 100; click ToolZoom;" + Grid + "100 100;" + Zoom + ";" + Grid + "100 100 right;" + Zoom + ";" +
                "click ToolPencil; click OpenLayersMidi; toggle LayerRow_*/Enable off;" + Grid + "354 346");
            // Clicks on empty grid with Select, Move and Resize only move the playhead, to beats
            // 5, 2 and 8.25, and the Select click also clears the selection. "horizontalZoom =
            // 1\n" keeps its newline so it can't match the 1.2 printed before. The last part
            // requires the disabled-layer message right after the click.
            InOrder(output, "Note created: C6 beat 4", "active C6\n    beat 4 len 0.25 vel 100", "Note created: C#6 beat 6", "Paint created a repeated note.",
                "Playhead beat 5", "Selection: none", "Playhead beat 2", "Playhead beat 8.25", "Zoom in.", "horizontalZoom = 1.2", "Zoom out.", "horizontalZoom = 1\n",
                Grid + "354 346\n[DAWCITO BASICPIANOROLL] [MIDI Layers] Layer disabled: Layer 1");
            // Paint repeated the C#6 it created, so the label appears twice.
            Assert.Equal(2, PlayerRun.Count(output, "/Label: C#6"));
        }

        [Fact]
        public void NotesAreSelectedErasedSlicedMutedMovedResizedAndDuplicatedByTool()
        {
            // Each block picks a tool and acts on the clip's notes Note_1_1 to Note_1_8, C4 to E4
            // in clip order; notes made here take the next numbers, Note_1_9 and Note_1_10.
            string output = Run("slide GridVerticalScroll 0.55; click ToolSelect; pointer down Note_1_1; pointer down Note_1_2 shift; show Selection;" +
                "pointer begindrag Note_1_2 5 5; pointer drag Note_1_2 91 -21; pointer enddrag Note_1_2 91 -21; show Selection;" +
                "pointer begindrag Note_1_3 35 5; pointer drag Note_1_3 78 5; pointer enddrag Note_1_3 78 5; show Selection; click ToolResize;" +
                "pointer begindrag Note_1_4 2 5; pointer drag Note_1_4 -41 5; pointer enddrag Note_1_4 -41 5; show Selection;" +
                "pointer begindrag Note_1_5 20 5; pointer drag Note_1_5 63 5; pointer enddrag Note_1_5 63 5; show Selection; click ToolMove;" +
                "pointer begindrag Note_1_6 20 5 alt; pointer drag Note_1_6 106 5; pointer enddrag Note_1_6 106 5; show NoteLayer;" +
                "click ToolErase; pointer down Note_1_6; click ToolSlice; pointer down Note_1_7; show Selection; click ToolMute; pointer down Note_1_8; show Selection;" +
                "click ToolVelocity; slide ScreenVerticalScroll 0.5; pointer down Note_1_1 10 5; pointer down Velocity_2 4 0; pointer drag Velocity_2 4 40; pointer up Velocity_2 4 40;" +
                "show Selection; show NoteLayer");
            // Dragging the two selected notes moves E4 at beat 0.5 to F#4 at 1.5. A Select-tool
            // drag on Note_1_3 edits its duration to 1 instead of moving it. The Resize drag on
            // Note_1_4 (C5, beat 1.5, length 0.45) moves its start to 1 and keeps its end at 1.95,
            // so length 0.95. Slicing Note_1_7 (G4, beat 3) leaves a second half at 3.25 of length
            // 0.2. The final F#4 with velocity 33 is the moved E4.
            InOrder(output, "Selection: 2 note(s), active E4", "Note dragged.", "2 note(s), active F#4\n    beat 1.5 len 0.45",
                "Duration edited.", "1 note(s), active G4\n    beat 1 len 1 ", "Duration edited.", "active C5\n    beat 1 len 0.95 ", "active B4\n    beat 2 len 1 ",
                "Alt+Drag duplicate.", "Note dragged.", "Note_1_6/Label: A4", "Note_1_9/Label: A4", "Note erased.", "Note sliced in two.", "active G4\n    beat 3.25 len 0.2 ",
                "Mute toggled", "active E4\n    beat 3.5 len 0.45 vel 96 muted True", "Velocity edited: 59.", "Velocity resized: 33.", "active F#4\n    beat 1.5 len 0.45 vel 33");
            // Note_1_6 was erased, while its Alt+Drag copy Note_1_9 stays.
            Assert.DoesNotContain("Note_1_6/", From(output, "show NoteLayer"));
            // Note_1_10 is the G4 half made by the slice.
            Assert.Contains("Note_1_10/Label: G4", From(output, "show NoteLayer"));
        }

        [Fact]
        public void EditButtonsAndHotkeys()
        {
            // Copies Note_1_1, pastes it at beat 8.25 and runs the edit buttons, then repeats the
            // edits with their hotkeys.
            string output = Run("slide GridVerticalScroll 0.55; click ToolSelect; pointer down Note_1_1; click CopySelection;" + Grid + "700 100; click PasteClipboard; show Selection;" +
                "click Duplicate; show Selection; click Delete; click Undo; click Undo; click Redo; click SelectAll; click InvertSelection; pointer down Note_1_2; click CutSelection;" +
                "key ctrl+a; key ctrl+c; key ctrl+z; key ctrl+z; key ctrl+z; key ctrl+y;" + Grid + "180 100; key ctrl+v; key ctrl+d; key delete; key ctrl+x; show NoteLayer");
            // Cut logs a copy and a delete before "Cut.". The counts follow the history: paste and
            // duplicate give 10 notes, Delete takes one, two undos and a redo leave 10, and
            // cutting Note_1_2 leaves 9. Three ctrl+z undo the cut, the duplicate and the paste,
            // leaving 8, and ctrl+y restores the paste, giving 9.
            InOrder(output, "Copy: 1 note(s).", "Playhead beat 8.25", "Paste: 1 note(s).", "active C4\n    beat 8.25 ", "Duplicate: 1 note(s).", "active C4\n    beat 8.5 ",
                "Delete: removed 1 note(s).", "Undo.", "Undo.", "Redo.", "Select All: 10 note(s).", "Invert Selection: 0 note(s).", "Copy: 1 note(s).", "Delete: removed 1 note(s).", "Cut.",
                "Select All: 9 note(s).", "Copy: 9 note(s).", "Undo.", "Undo.", "Undo.", "Redo.", "Playhead beat 2", "Paste: 9 note(s).", "Duplicate: 9 note(s).",
                "Delete: removed 9 note(s).", "Copy: 0 note(s).");
            // Pasting the nine copied notes at beat 2 gives 18, ctrl+d makes 27, delete removes
            // the nine duplicates back to 18, and ctrl+x with nothing selected copies 0 notes and
            // removes none.
            Assert.Equal(18, PlayerRun.Count(From(output, "show NoteLayer"), "/Label: "));
        }

        [Fact]
        public void TransformsGeneratorsTogglesAndView()
        {
            string output = Run("slide GridVerticalScroll 0.55; click ToolSelect; pointer down Note_1_1; click Quant; show Selection; click TransposeUp; click OctaveUp; show Selection;" +
                "click TransposeDown; click OctaveDown; click Groove; click Probability; show Selection; show EditPanel; click TransposeUp; click ScaleSnap; show Selection;" +
                "click TransposeUp; show Selection; click TransposeDown; click ScaleSnap;" +
                "click Chord; show NoteLayer; click Strum; show Selection; click Arpeggiator; click Legato; click Glue; show Selection; click Split; show Selection;" +
                "click Duplicate; click Swing; show Selection; click Flam; click Repeat; click Echo; click Ratchet; click Humanize; click Randomize; show NoteLayer;" +
                "click Snap; show StatusText; click Snap; click Grid; click ZoomIn;" + Zoom + "; click ZoomOut;" + Zoom + "; click Microtiming; click ToolPencil;" + Grid + "100 320;" +
                "click OpenLayersMidi; click AddLayer; show NoteLayer; click GhostNotes; show NoteLayer");
            // Quantize rounds C4's length 0.45 to 0.5. Transpose Up plus Octave Up gives C#5, and
            // the two Down buttons bring it back to C4. Chord adds E4 and G4 as Note_1_9 and
            // Note_1_10; after Strum, Arpeggiator and Legato, Glue leaves one C4 of length 0.75.
            // With Microtiming on, the Pencil note lands at beat 1.163, off the 0.125 grid. The
            // last show prints nothing before quit, as Ghost Notes are off and the new layer is
            // empty.
            InOrder(output, "Quantize applied to 1 note(s).", "active C4\n    beat 0 len 0.5 ", "Transpose Up: 1 note(s).", "Octave Up: 1 note(s).", "active C#5\n",
                "Groove applied.", "Probability toggled for 1 note(s).", "active C4\n    beat 0 len 0.5 vel 104", "Probability 50%",
                "Scale Snap enabled.", "active C4\n", "active D4\n", "Transpose Down: 1 note(s).", "Scale Snap disabled.", "Chord: major triads generated.",
                "Note_1_9/Label: E4", "Note_1_10/Label: G4",
                "Strum applied.", "3 note(s), active G4\n    beat 0.05 ", "Arpeggiator applied.", "Legato applied.", "Glue: merged selected notes.", "1 note(s), active C4\n    beat 0 len 0.75 ",
                "Note sliced in two.", "active C4\n    beat 0.5 len 0.25 ", "Swing applied.", "active C4\n    beat 0.795 ", "Flam generated.", "Repeat generated.", "Echo generated.",
                "Ratchet generated.", "Humanize applied.", "Randomize applied.", "Snap disabled.", "Snap: Off 0.25", "Snap enabled.", "Grid: 0.125 beat(s).", "horizontalZoom = 1.2",
                "horizontalZoom = 1\n", "Microtiming enabled.", "Note created: C4 beat 1.163", "New layer created: Layer 2", "GhostNote_1_2/Label: 1:E4", "Ghost Notes disabled.",
                "> show NoteLayer\n> quit");
            // 7 of the clip + the two halves, Duplicate's copy and what Flam (1), Repeat (3), Echo (4) and Ratchet (2) made of it
            Assert.Equal(7 + 2 + 1 + 1 + 3 + 4 + 2, PlayerRun.Count(From(output, "click Randomize", "click Snap"), "/Label: "));
        }

        [Fact]
        public void PerNoteSlidersEditTheSelection()
        {
            // Nine sliders are moved with two notes selected, so each logs an edit for 2 notes;
            // clicking Note_1_1 again then shows its values.
            string output = Run("slide GridVerticalScroll 0.55; click ToolSelect; pointer down Note_1_1; pointer down Note_1_2 shift; slide VelocitySlider 1; slide ProbabilitySlider 0.25;" +
                "slide PanSlider 0; slide VolumeSlider 0.5; slide PitchBendSlider 1; slide FineTuneSlider 0.25; slide ModulationSlider 0.75; slide ExpressionSlider 0.4; slide ReleaseSlider 0.9;" +
                "pointer down Note_1_1; show EditPanel");
            Assert.Equal(9, PlayerRun.Count(output, " edited for 2 note(s)."));
            // Slider positions run 0 to 1: velocity 1 gives 127 and probability 0.25 gives 25%,
            // Pan and Fine Tune map as -1 + 2 × position (0 gives -1, 0.25 gives -0.5), and
            // volume, pitch bend, modulation, expression and release show the position itself.
            InOrder(output, "Velocity 127 | Probability 25% | Pan -1 | Volume 0.5\n    Pitch Bend 1 | Fine Tune -0.5 | Mod 0.75 | Expr 0.4 | Release 0.9");
        }

        [Fact]
        public void ScrollbarsMoveTheViewAndThePitchRange()
        {
            string output = Run("slide GridVerticalScroll 1; show Keyboard; slide GridHorizontalScroll 0.5; get BasicPianoRollController BasicPianoRollController viewStartBeat;" +
                "show GridBack/BeatLabel_8; slide ScreenHorizontalScroll 1; slide ScreenVerticalScroll 0.5; get ScrollableContent RectTransform anchoredPosition");
            // Cuts out only what show Keyboard printed.
            string keys = From(output, "show Keyboard", "slide GridHorizontalScroll");
            // 37 labels are listed with C4 (60) before C1 (24), from high pitch to low; 60 − 24 +
            // 1 = 37 matches that count.
            Assert.Equal(37, PlayerRun.Count(keys, "/KeyLabel_"));
            InOrder(keys, "KeyLabel_60: C4", "KeyLabel_24: C1");
            // Half the horizontal scrollbar starts the view at beat 7.93, and a label for beat 8
            // is shown.
            InOrder(output, "viewStartBeat = 7.93", "BeatLabel_8: 8", "anchoredPosition = {\"x\":-500.0,\"y\":770.0}");
        }

        [Fact]
        public void MidiFilesNewImportAndExport()
        {
            // The song goes into a new folder, and the export is expected under that same folder
            // at the path below.
            string folder = PlayerRun.NewFolder();
            string song = Path.Combine(folder, "song.mid");
            File.WriteAllBytes(song, Midi());
            string export = Path.Combine(folder, "unity3d", "DefaultCompany", "DAWCito", "DAWCito Piano Roll.mid");
            // The song loads into the new Layer 2 and its tempo sets the BPM input; ExportMidi
            // writes both layers, NewMidi empties Layer 2, and the BPM is set to 60 before the
            // export is loaded again, so the import must bring back 90.
            string output = Run("click OpenLayersMidi; click AddLayer; click LoadMidi;" + song + "; show GlobalBpmInput; slide GridVerticalScroll 0.55; show NoteLayer;" +
                "click ExportMidi; ; click NewMidi; show NoteLayer; type GlobalBpmInput 60; click LoadMidi;" + export);
            // Layer 2's four notes appear as Note_2_9 to Note_2_12, with channel 2's A3 among
            // them.
            InOrder(output, "MIDI tempo imported: 90 BPM.", "MIDI loaded in Layer 2: song.mid / notes: 4.", "GlobalBpmInput/Text: 90",
                "Note_2_9/Label: C4", "Label: A3", "Note_2_12/Label: G4", "Export MIDI OK: DAWCito Piano Roll.mid", "New MIDI: empty clip created in selected layer.",
                "MIDI tempo imported: 90 BPM.", "MIDI loaded in Layer 2: DAWCito Piano Roll.mid / notes: 12."); // both layers' notes
            // From takes the last show NoteLayer, the one after NewMidi, up to the type command,
            // so no Layer 2 note may be listed there.
            Assert.DoesNotContain("/Note_2_", From(output, "show NoteLayer", "type"));

            // Skip(8) passes the header chunk's id and length fields, so the check starts at the
            // format field and runs into the first track chunk.
            byte[] file = File.ReadAllBytes(export);
            Assert.Equal(new byte[] { 0, 1, 0, 3, 3, 0xC0, 0x4D, 0x54, 0x72, 0x6B, 0, 0, 0, 11, 0, 0xFF, 0x51, 3, 0x0A, 0x2C, 0x2A }, file.Skip(8).Take(21)); // format 1, 3 tracks, 960 PPQ; the tempo track
        }

        [Fact]
        public void TransportPlaysStopsSeeksAndTakesTheBpm()
        {
            // Starts the engine and audio, plays the song and the piano roll, presses Play twice
            // to reach the duplicate guard, lets one second play before Stop and resumes; then
            // Stop twice, space, Seek and two BPM entries.
            string output = Run("click Init; click Audio; click PlaySong;" + Status + "; click PlayPianoRoll;" + Status + "; click PlayPianoRoll; wait 1; click Stop; click PlayPianoRoll;" +
                "click Stop; click Stop; call DawcitoAudioManager DawcitoAudioManager GetTimelinePositionSamples; key space; click Seek; type GlobalBpmInput 300;" + Status + ";" +
                "type GlobalBpmInput 20; show GlobalBpmInput");
            // Play Song schedules 62 events on tracks 1001 and 1, the piano roll alone the clip's
            // 8. After the Stops the log has "Seek 0." and the timeline position reads 0; space
            // then plays again from beat 0. BPM 300 reaches the engine status, and 20 is accepted
            // too.
            InOrder(output, "InitEngine OK.", "Audio backend started: WASAPI Shared.", "Play Song: scheduled 62 note event(s) from beat 0.", "\"scheduledNotesCount\":62,",
                "\"track\":1001,", "\"track\":1,", "Piano Roll Play: scheduled 8 note event(s) from beat 0.", "\"scheduledNotesCount\":8,",
                "Piano Roll Play: already playing; duplicate Play ignored.", "Stop transport.", "Piano Roll Play: scheduled ", "Stop transport.", "Seek 0.", "=> 0\n",
                "Piano Roll Play: scheduled 8 note event(s) from beat 0.", "Seek 0.", "BPM changed from UI: 300 BPM.", "\"bpm\":300,", "BPM changed from UI: 20 BPM.", "GlobalBpmInput/Text: 20");
            // after 1 s at 120 BPM the playhead followed the engine to beat 2: the notes up to C5 have passed
            Match resumed = Regex.Matches(output, @"scheduled (\d) note event\(s\) from beat (\d+)")[1];
            // The pattern takes a one-digit count, so the Play Song line with 62 events doesn't
            // match; match [1] is the Play after the one-second wait, and only the digits before
            // any decimal point of its start beat are captured.
            Assert.InRange(int.Parse(resumed.Groups[2].Value), 1, 6);
            // Resuming past the start leaves fewer of the 8 events, 0 to 5.
            Assert.InRange(int.Parse(resumed.Groups[1].Value), 0, 5);
        }

        [Fact]
        public void ErrorsNoSelectionBpmOutOfRangeAndAFileThatIsNotMidi()
        {
            // A text file with a .mid name, which fails the MIDI header check.
            string text = Path.Combine(PlayerRun.NewFolder(), "notes.mid");
            File.WriteAllText(text, "this is not a MIDI file\n");
            // Runs the note commands with nothing selected, two BPM entries that are refused, and
            // the text file as a MIDI import.
            string output = Run("click Glue; click Split; click Chord; click Flam; click Repeat; click Echo; click Ratchet; slide ReleaseSlider 0.2; type GlobalBpmInput 301;" +
                "type GlobalBpmInput abc; show GlobalBpmInput; click LoadMidi;" + text + "; slide GridVerticalScroll 0.55; show NoteLayer");
            // Glue asks for two notes, the others for one; Release is the slider's name in its
            // message.
            InOrder(output, new[] { "Glue: select at least two notes" }.Concat("Split Chord Flam Repeat Echo Ratchet Release".Split(' ').Select(name => name + ": select a note first.")).ToArray());
            // Both bad entries are ignored and the input shows 120 again. The failed import
            // restores the BPM and then creates a fallback clip in Layer 1.
            InOrder(output, "BPM edit ignored: enter a numeric value between 20 and 300.", "BPM edit ignored", "GlobalBpmInput/Text: 120",
                "MIDI import failed; restored previous BPM: 120 BPM.", "MIDI import FAIL: MIDI header MThd missing.", "Fallback MIDI creado en Layer 1.");
            // After the fallback the last listing has eight Note_1_ lines again, and a Note_1_9
            // with C4 appears in the output.
            Assert.Equal(8, PlayerRun.Count(From(output, "show NoteLayer"), "/NoteLayer/Note_1_"));
            Assert.Contains("Note_1_9/Label: C4", output);
        }

        /// <summary>Format 1 at 480 PPQ: a tempo track (90 BPM), C4 E4 G4 in quarters on channel 1, and A3 (beats 1-3) on channel 2 ending with running status.</summary>
        private static byte[] Midi()
        {
            // One event list per track chunk, each event led by its delta time; the chunk header
            // and end-of-track event are added below.
            byte[][] tracks =
            {
                new byte[] { 0, 0xFF, 0x51, 3, 0x0A, 0x2C, 0x2A },
                new byte[] { 0, 0x90, 60, 100, 0x83, 0x60, 0x80, 60, 0, 0, 0x90, 64, 90, 0x83, 0x60, 0x80, 64, 0, 0, 0x90, 67, 80, 0x83, 0x60, 0x80, 67, 0 },
                new byte[] { 0x83, 0x60, 0x91, 57, 70, 0x87, 0x40, 57, 0 },
            };
            IEnumerable<byte> file = new byte[] { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 1, 0, 3, 1, 0xE0 };
            foreach (byte[] events in tracks)
            {
                // Each track chunk gets its id, a length counting the events plus the four bytes
                // of the end-of-track event appended after them, the events, and that event. Only
                // the last of the four length bytes is set, so each list must be shorter than 252
                // bytes.
                file = file.Concat(new byte[] { 0x4D, 0x54, 0x72, 0x6B, 0, 0, 0, (byte)(events.Length + 4) }).Concat(events).Concat(new byte[] { 0, 0xFF, 0x2F, 0 });
            }
            return file.ToArray();
        }
    }
}
