/*
 * Drives the motorstable, datalayer, timeline and nativesampler scenes through PlayerRun.Scene,
 * which takes a scene name, field assignments and a command script and returns a transcript in
 * which each command is echoed after "> ". Input builds a fresh data folder holding one VST3
 * bundle directory and a short WAV. Vst3 turns that folder into the scan-path and default-plugin
 * fields, and After trims the transcript so an assertion sees only what followed a command's last
 * run. Most tests run a scene several times over one folder, changing files between runs to reach
 * failure paths. The last test also calls RuntimeFileDialog directly, with Console.In swapped for
 * an empty reader.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using DAWCito.Diagnostics;
using Xunit;

namespace DAWCito.Tests
{
    public class DiagnosticsScenesTests
    {
        /// <summary>
        /// Command prefix for calling a method on DawcitoAudioManager; tests append the method
        /// name. Because After matches a prefix, After(output, Manager) returns the output of the
        /// last manager call, whatever its method.
        /// </summary>
        private const string Manager = "call DawcitoAudioManager DawcitoAudioManager ";
        /// <summary>
        /// The same prefix scheme for the sampler test controller; the method name, and any
        /// argument, follows it.
        /// </summary>
        private const string Sampler = "call DawcitoSamplerTestController DawcitoSamplerTestController ";

        /// <summary>A fresh data folder holding vst3/Synth.vst3 (a bundle folder) and tone.wav (0.1 s).</summary>
        private static string Input()
        {
            string folder = PlayerRun.NewFolder();
            // The plugin is a directory, not a file, so a scan of vst3 counts one entry.
            // MotorStable later deletes this folder to reach the no-plugin path.
            Directory.CreateDirectory(Path.Combine(folder, "vst3", "Synth.vst3"));
            PlayerRun.WriteWav(Path.Combine(folder, "tone.wav"), 0.1);
            return folder;
        }

        /// <summary>
        /// A plugin name that is not on disk, such as Missing.vst3, leaves the default path
        /// pointing nowhere while the scan root still holds Synth.vst3.
        /// </summary>
        private static string[] Vst3(string folder, string plugin)
        {
            return new[] { "vst3ScanPath=" + Path.Combine(folder, "vst3"), "defaultVst3Path=" + Path.Combine(folder, "vst3", plugin) };
        }

        /// <summary>The output from the last run of the command on.</summary>
        private static string After(string output, string command)
        {
            // LastIndexOf picks the last run, so a repeated command is judged only by its final
            // output. The substring runs to the end of the transcript, so it also holds the output
            // of later commands. If the command never ran, LastIndexOf gives -1 and Substring
            // throws, which fails the test.
            return output.Substring(output.LastIndexOf("> " + command, StringComparison.Ordinal));
        }

        [Fact]
        public void MotorStableButtonsAndFullTestReachTheChecklist()
        {
            string folder = Input();
            // First run with a missing default plugin: each diagnostic button is clicked in turn,
            // with keys F6 and F7 between them and F8 last, after the checklist is shown.
            string output = PlayerRun.Scene("motorstable", Vst3(folder, "Missing.vst3"), "click InitButton", "click StartAudioButton",
                "click PlayButton", "wait 0.3", "click StopTransportButton", "click SeekButton", "show StatusText", "key F6", "key F7", "wait 1.2",
                "click AudioClipButton", "show MetersText", "click LoopButton", "click RTButton", "show ChecklistText", "key F8");
            // Status is shown after StopTransportButton and SeekButton, so it must report
            // transport stopped at sample 0.
            Assert.Contains("\"playing\":false,\"positionSamples\":0,", After(output, "show StatusText"));
            // Count is 1 because Synth.vst3 is the only bundle under the scan root, even though
            // the default path names Missing.vst3.
            Assert.Contains("Scan result: True {\"scanPath\":\"" + Path.Combine(folder, "vst3") + "\",\"count\":1", output);
            Assert.Contains("Live MIDI: Note Off 60.", output);
            Assert.Contains("METERS JSON\n    {\"master\":{\"left\":", output);
            Assert.Contains("Loop: pending native API", output);
            // Six checks pass while the loop line stays "[--]", as the next assertion shows.
            Assert.Equal(6, PlayerRun.Count(After(output, "show ChecklistText"), "[OK]"));
            Assert.Contains("[--] Loop SetLoop API pending", output);
            Assert.Contains("Stop: transport and WASAPI audio stopped.", After(output, "key F8"));

            // Second run with the real plugin as default: F1 starts the full test, and the 2.6 s
            // wait comes before the checklist is read.
            output = PlayerRun.Scene("motorstable", Vst3(folder, "Synth.vst3"), "key F1", "wait 2.6", "show ChecklistText");
            Assert.Contains("FULL TEST finished.", output);
            Assert.Equal(6, PlayerRun.Count(After(output, "show ChecklistText"), "[OK]"));

            // With the only bundle gone, the F7 scan finds nothing and the VST3Host line stays
            // unchecked.
            Directory.Delete(Path.Combine(folder, "vst3", "Synth.vst3"));
            output = PlayerRun.Scene("motorstable", Vst3(folder, "Synth.vst3"), "key F7", "show ChecklistText");
            Assert.Contains("FAIL VST3: no .vst3 found under " + Path.Combine(folder, "vst3"), output);
            Assert.Contains("[--] VST3Host loaded", output);
        }

        [Fact]
        public void DataLayerSavedProjectLoadsBackEqualAppliesAssetsAndABrokenFileIsRefused()
        {
            string folder = Input();
            // Only the defaultVst3Path entry is passed; this scene gets no scan root.
            string[] plugin = { Vst3(folder, "Synth.vst3")[1] };
            string output = PlayerRun.Scene("datalayer", plugin, "click TemplateButton", "click BlankButton", "click MidiButton", "click MidiButton",
                "click AudioButton", "click PluginButton", "click AutomationButton", "key F2", "click MidiButton", "key F3", "key F5", "key F2",
                "click ApplyAssetsButton", Manager + "GetStatusJson", "show ChecklistText");
            Assert.Contains("Motor Stable v1 template loaded", output);
            // The scene writes under folder/unity3d/DefaultCompany/DAWCito, and the project file
            // name is fixed by the scene.
            string data = Path.Combine(folder, "unity3d", "DefaultCompany", "DAWCito");
            string project = Path.Combine(data, "Projects", "DAWCito Fase 2 Data Layer Test.dawcito");
            Assert.True(File.Exists(Path.Combine(data, "dawcito_fase2_fixture.wav")));
            // Drops the modifiedUtc field so that two saves made at different times compare equal;
            // "\"modifiedUtc\": \"x\"" becomes "".
            Func<string, string> unstamped = path => Regex.Replace(File.ReadAllText(path), "\"modifiedUtc\": \"[^\"]*\"", "");
            // The second save left a .bak beside the project, and apart from its stamp it must
            // equal the current file.
            Assert.Equal(unstamped(project + ".bak"), unstamped(project));
            Assert.Equal(2, PlayerRun.Count(File.ReadAllText(project), "\"durationBeats\""));
            // With no method name, After lands on the last manager call, which is GetStatusJson.
            string status = After(output, Manager);
            Assert.Contains("\"scheduledNotesCount\":2,", status);
            Assert.Contains("\"clips\":[{\"id\":9001,\"track\":3,", status);
            Assert.Contains("\"vst3\":[{\"id\":3001,\"track\":2,\"name\":\"Synth\"", status);
            // Eight checklist items pass after the manual steps, the same count the F1 full run
            // must reach below.
            Assert.Equal(8, PlayerRun.Count(After(output, "show ChecklistText"), "[OK]"));

            output = PlayerRun.Scene("datalayer", plugin, "key F1", "wait 0.5", "show ChecklistText");
            Assert.Contains("FULL FASE 2 TEST finished.", output);
            Assert.Equal(8, PlayerRun.Count(After(output, "show ChecklistText"), "[OK]"));

            // Truncated JSON replaces the saved project, so the F3 load must fail.
            File.WriteAllText(project, "{\"tracks\": [");
            output = PlayerRun.Scene("datalayer", plugin, "key F3", "show ChecklistText");
            Assert.Contains("Load failed: JSON parse error", output);
            Assert.Contains("[--] .dawcito loaded", output);
            // A refused load must leave the broken file byte for byte as it was.
            Assert.Equal("{\"tracks\": [", File.ReadAllText(project));
        }

        [Fact]
        public void TimelineEditsAndMovesTheEngineTransportOnlyWhenInitialised()
        {
            // The timeline scene needs only a fresh folder and no fields.
            PlayerRun.NewFolder();
            // Everything before "add" runs with no DawcitoAudioManager in the scene. The add puts
            // one in, so the F9 seek, the F10 play and the F1 full run can reach the engine and
            // its answers can be read back.
            string output = PlayerRun.Scene("timeline", new string[0], "click ResetButton", "click MoveButton", "click CutButton", "click TrimButton",
                "click FadeButton", "click SnapButton", "click SnapButton", "click LoopButton", "click ZoomButton", "click SeekButton",
                "click PlayPosButton", "show StatusText", "show TimelineRoot", "show ChecklistText", "add DawcitoAudioManager DawcitoAudioManager",
                "key F9", Manager + "GetTimelinePositionSamples", "key F10", "wait 0.3", Manager + "IsTransportPlaying", "key F1", "wait 0.3");
            // Exactly two requests fall back to visual edits, both before the manager exists.
            Assert.Equal(2, PlayerRun.Count(output, "Native transport not initialized; keeping Fase 3 as visual edit request."));
            string shown = After(output, "show StatusText");
            // Each fragment of the edited timeline, such as the loop range, zoom and clip spans,
            // must appear in the status shown.
            foreach (string part in new[] { "playhead sample: 96000", "loop: on 2 -> 10", "zoom: H 1.25x / V 1.12x", "MIDI Chords  1.25-3.25",
                "MIDI Chords B  3.25-5.25", "Audio Loop  1.5-6.25" }) Assert.Contains(part, shown);
            Assert.Equal(11, PlayerRun.Count(After(output, "show ChecklistText"), "[OK]"));
            Assert.Contains("Sent seek to DawcitoAudioManager at sample 96000.", After(output, "key F9"));
            // A call's return value is printed on the next line after "=> ".
            Assert.Contains("GetTimelinePositionSamples\n=> 96000", output);
            Assert.Contains("IsTransportPlaying\n=> true", output);
            Assert.Contains("Sent seek/play to DawcitoAudioManager at sample 96000.", After(output, "key F1"));
        }

        [Fact]
        public void NativeSamplerLoadsAWavPlaysNotesAndRunsTheVst3Flow()
        {
            string folder = Input();
            // A file with a .wav name but text inside, for the parse-failure path.
            File.WriteAllText(Path.Combine(folder, "broken.wav"), "not a wav");
            // The line after each LoadWav is the path the dialog reads from input: an empty line
            // cancels, then a missing file, then the broken file, and finally tone.wav. Volume,
            // chord, C4 and test-tone calls are each followed by a manager status or meters read.
            string output = PlayerRun.Scene("nativesampler", Vst3(folder, "Missing.vst3"), "show", "add SampleText Text",
                "set DawcitoSamplerTestController DawcitoSamplerTestController sampleText @SampleText", Sampler + "InitializeEngine",
                Sampler + "LoadWav", "", Sampler + "LoadWav", Path.Combine(folder, "missing.wav"), Sampler + "LoadWav", Path.Combine(folder, "broken.wav"),
                Sampler + "PlayC4", Sampler + "LoadWav", Path.Combine(folder, "tone.wav"), "show SampleText", Sampler + "PlayChord", Manager + "GetStatusJson",
                Sampler + "StopChord", Sampler + "SetVolume 0.5", Sampler + "PlayC4", Manager + "GetMetersJson", Sampler + "StopC4", Sampler + "PlayTestTone",
                Manager + "GetMetersJson", Sampler + "StopTestTone", "click StartVSTFlowButton", "click VSTNoteButton", "wait 1", "show VisibleLogText", "key F8");
            Assert.Contains("STATUS: {\"ready\":false,\"driver\":\"WASAPI Shared\"}", output);
            // Two canceled loads are expected, matched by their closing "] Load canceled." text.
            Assert.Equal(2, PlayerRun.Count(output, "] Load canceled."));
            Assert.Contains("File not found: " + Path.Combine(folder, "missing.wav"), output);
            Assert.Contains("Sample load failed: LoadSampleToInstrument: not a RIFF/WAVE file", output);
            Assert.Contains("Load a WAV first, then play notes.", output);
            Assert.Contains("SampleText: Sample: tone.wav", output);
            Assert.Contains("\"liveNotesCount\":3,", output);
            // The level after SetVolume 0.5 and PlayC4, while 0.12 comes from the test tone.
            Assert.Contains("\"master\":{\"left\":0.5,\"right\":0.5}", output);
            Assert.Contains("\"master\":{\"left\":0.12,\"right\":0.12}", output);
            Assert.Contains("VST3 scan result: True", output);
            Assert.Contains("VST: Synth.vst3", After(output, "show VisibleLogText"));
            Assert.Contains("Live VST MIDI Note On 60 sent through NativeBridge.", output);
            Assert.Contains("VST MIDI Note Off 60.", After(output, "show VisibleLogText"));
            // F8 must also stop the VST3 flow started by StartVSTFlowButton.
            Assert.Contains("VST3 flow stopped.", After(output, "key F8"));
        }

        [Fact]
        public void FileDialogTellsCancelMissingFileAndEndOfInputApart()
        {
            string folder = Input();
            string dialog = "call static RuntimeFileDialog ";
            // Each line after a dialog call is the answer it reads: tone.wav, an empty line
            // (cancel), none.mid (missing), and an empty line that takes the suggested Render.wav
            // name.
            string output = PlayerRun.Scene("timeline", new string[0], dialog + "OpenAudioFile Load " + folder, "tone.wav",
                dialog + "OpenAudioFile Load " + folder, "", dialog + "get_LastError", dialog + "OpenMidiFile Import " + folder, "none.mid",
                dialog + "get_LastError", dialog + "SaveWavFile Export " + folder + " Render.wav", "");
            Assert.Contains("=> " + Path.Combine(folder, "tone.wav"), output);
            // The echoed empty answer is followed by an empty result and an empty LastError, so a
            // cancel is not recorded as an error.
            Assert.Contains("> \n=> \n> " + dialog + "get_LastError\n=> \n", output);
            Assert.Contains("=> File not found: " + Path.Combine(folder, "none.mid"), output);
            Assert.Contains("=> " + Path.Combine(folder, "Render.wav"), output);

            // The real Console.In is kept and restored in finally, so other code reading the
            // console gets it back even if an assertion throws.
            TextReader input = Console.In;
            try
            {
                // An empty reader ends at once, which the dialog must tell apart from an empty
                // answer line.
                Console.SetIn(new StringReader(string.Empty));
                Assert.Equal(string.Empty, RuntimeFileDialog.SaveProjectFile("Save", folder, "Song.dawcito"));
                Assert.Equal("The dialog got no answer: its input ended.", RuntimeFileDialog.LastError);
            }
            finally
            {
                Console.SetIn(input);
            }
        }
    }
}
