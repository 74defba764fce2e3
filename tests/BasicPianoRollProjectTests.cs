/*
 * Runs the basicpianoroll scene in the player through scripted UI commands and checks its printed
 * transcript and the files it writes. Each test starts with PlayerRun.NewFolder, may write input
 * files, passes a command list to PlayerRun.Scene and asserts on the returned text, where every
 * command is echoed after "> ". After and Between cut that transcript at echoed commands, so an
 * assertion sees only what one stretch of commands printed. The Status command dumps the audio
 * manager's JSON state at chosen points. Stable and AssertSilentWav check saved project files and
 * exported WAV files on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DAWCito.Tests
{
    /// <summary>basicpianoroll: the track area, the audio layers window, the mixer, projects and WAV export.</summary>
    public class BasicPianoRollProjectTests
    {
        /// <summary>
        /// Player command in the form call object component method: it calls GetStatusJson on the
        /// DawcitoAudioManager component of the object with the same name. Placed in a list, it
        /// prints the engine state as JSON at that point, including clips, scheduled notes, mixer
        /// channels, masterGain and the playing flag.
        /// </summary>
        private const string Status = "call DawcitoAudioManager DawcitoAudioManager GetStatusJson";

        /// <summary>
        /// Drives the track area in a single run: VST3 scan and load, a WAV and a non-WAV file
        /// loaded as clips, pattern and rack clips, stereo edit, clip resizing, playing the area,
        /// one layer and the whole song, and disabling a layer.
        /// </summary>
        [Fact]
        public void TrackAreaLoadsAudioAddsEditsAndPlaysClips()
        {
            string folder = PlayerRun.NewFolder();
            string wav = PlayerRun.WriteWav(Path.Combine(folder, "tone.wav"), 1.0);
            string text = Path.Combine(folder, "notes.txt");
            // A file that is not a WAV, which is still accepted as a clip: clip 2 in the status
            // JSON carries its path.
            File.WriteAllText(text, "not a wav");
            // The browser scans the Windows folder by name, which on Linux is a folder of that name in the working folder.
            Directory.CreateDirectory(Path.Combine(folder, @"C:\Program Files\Common Files\VST3", "Synths", "Lead.vst3"));
            // The scan resolves its folder against the current directory, so the test switches
            // into the test folder. The finally block restores the original, otherwise later tests
            // in the same process would run from the wrong directory.
            string working = Directory.GetCurrentDirectory();
            string output;
            try
            {
                Directory.SetCurrentDirectory(folder);
                // defaultInstrumentPath starts the scene with the tone as its instrument. A path
                // placed right after a LoadAudio click is the answer to the file dialog that click
                // opens.
                output = PlayerRun.Scene("basicpianoroll", new[] { "defaultInstrumentPath=" + wav },
                    "click TrackAreaBlock/PlaySong", "click StopTrackArea", "click StopTrackArea", "click TrackAreaBlock/OpenVST3", "wait 1", "click Plugin_0/LoadVST3", "click TrackAreaBlock/LoadVST3",
                    "click TrackAreaBlock/LoadAudio", wav, "get Clip_1 RectTransform sizeDelta", "get Clip_1/WaveL_0 RectTransform sizeDelta",
                    "click ToolSelect", "pointer click PianoRollShell/Grid 300 100", "click TrackAreaBlock/LoadAudio", text,
                    "get Clip_2 RectTransform anchoredPosition", "get Clip_2 RectTransform sizeDelta", "get Clip_2/WaveL_0 RectTransform sizeDelta",
                    "click Seek", "click TrackAreaBlock/AddClip", "pointer down ChannelHeader_3", "click TrackAreaBlock/AddRackClip",
                    "pointer down StereoEditL", "pointer down Clip_3 right",
                    "pointer begindrag Clip_4 20 50", "pointer drag Clip_4 192 50", "pointer enddrag Clip_4",
                    "pointer begindrag Clip_1 168 50", "pointer drag Clip_1 220 50", "pointer enddrag Clip_1", "get Clip_1 RectTransform sizeDelta",
                    "click PlayTrackArea", Status, "click StopTrackArea", "click StopTrackArea",
                    "click OpenAudioLayers", "click LayersTrackAreaWindow/AddLayer", "click TrackAreaBlock/LoadAudio", wav,
                    "click PlaySelectedTrackAreaLayer", Status, "click StopTrackArea", "click StopTrackArea", "click TrackAreaBlock/PlaySong",
                    "toggle TrackHeader_2_2/Enable off", "pointer down TrackHeader_1_1", "show TrackAreaBlock/StereoEditStatus", "show LayerList/Layer_2/Enabled",
                    "get TrackAreaBlock/StereoEditModeLabel RectTransform anchoredPosition");
            }
            finally
            {
                Directory.SetCurrentDirectory(working);
            }

            // Everything printed from the PlayTrackArea click up to the next StopTrackArea click,
            // which includes the Status dump taken while the track area plays.
            string play = Between(output, "click PlayTrackArea", "click StopTrackArea");
            // The Lead.vst3 folder created above is found by the scan and loaded onto track 2001
            // as plugin 6404.
            Assert.Contains("\"id\":6404,\"track\":2001,\"name\":\"Lead\"", output);
            Assert.DoesNotContain("{\"track\":2001,\"path\"", play);
            // The 1.0 s tone loaded as Clip_1 starts out 172 units wide.
            Assert.Contains("> get Clip_1 RectTransform sizeDelta\nRectTransform.sizeDelta = {\"x\":172.0,", output);
            // The two waveform patterns are matched anywhere in the output: one waveform row is
            // 6.x units tall and another is exactly 5.0. The width is left open.
            Assert.Matches("WaveL_0 RectTransform sizeDelta\nRectTransform.sizeDelta = {\"x\":[0-9.]+,\"y\":6\\.", output);
            // Clip_2 sits at x 301 after the grid click at x 300 and is 344 units wide. No other
            // anchoredPosition read before the end of the run has x 301.
            Assert.Contains("anchoredPosition = {\"x\":301.0,", output);
            Assert.Contains("sizeDelta = {\"x\":344.0,", output);
            Assert.Matches("WaveL_0 RectTransform sizeDelta\nRectTransform.sizeDelta = {\"x\":[0-9.]+,\"y\":5.0}", output);
            Assert.Contains("[Stereo Edit Mode] Audio Layer 1: Editing Left", output);
            Assert.Contains("[Track Area] Clip muted: Layer 1", output);
            // Dragging Clip_1's edge from x 168 to x 220 moves it 52 units and widens the clip
            // from 172 to 215, which is 43 units.
            Assert.Contains("sizeDelta = {\"x\":215.0,", output);
            // Of the 6 events scheduled here, the counts below pin exactly 4 to track 2001, and
            // every one of those is note 42.
            Assert.Contains("Track Area Play: scheduled 6 note event(s) from beat 0.", output);
            // startSample 60000 is 1.25 s at 48000 samples per second.
            Assert.Contains("{\"track\":2001,\"channel\":0,\"note\":42,\"velocity\":0.755906,\"startSample\":60000,", play);
            Assert.Equal(4, PlayerRun.Count(play, "{\"track\":2001,\"channel\":0,\"note\":42,"));
            Assert.Equal(4, PlayerRun.Count(play, "{\"track\":2001,\"channel\""));
            // Clip 1 is the 1.0 s tone: 48000 samples at 48 kHz, starting at the timeline origin.
            // Clip 2, the text file, starts at sample 84000, which is 1.75 s.
            Assert.Contains("{\"id\":1,\"track\":2001,\"path\":\"" + wav + "\",\"timelineStartSample\":0,\"sourceStartSample\":0,\"lengthSamples\":48000,", play);
            Assert.Contains("{\"id\":2,\"track\":2001,\"path\":\"" + text + "\",\"timelineStartSample\":84000,", play);
            // Playing only the selected layer schedules one note and plays clip 5, the tone loaded
            // into the added layer on track 2002. Clip 1 of track 2001 is not played.
            Assert.Contains("Play Only Selected Layer: scheduled 1 note event(s) from beat 0.", output);
            Assert.Contains("{\"id\":5,\"track\":2002,\"path\":\"" + wav + "\",\"timelineStartSample\":0,", output);
            Assert.DoesNotContain("{\"id\":1,\"track\":2001,", Between(output, "click PlaySelectedTrackAreaLayer", "click StopTrackArea"));
            // Play Song schedules 69 events from beat 0, against the 6 of the track area play
            // above.
            Assert.Contains("Play Song: scheduled 69 note event(s) from beat 0.", output);
            Assert.Contains("StereoEditStatus: Editing Left", output);
            // Unchecking TrackHeader_2_2/Enable shows up as an unticked Enabled box on Layer_2 in
            // the layers list.
            Assert.Contains("Layer_2/Enabled: [ ]", output);
            // the label starts after the Load VST3 button (x 1044, width 82)
            Assert.Contains("StereoEditModeLabel RectTransform anchoredPosition\nRectTransform.anchoredPosition = {\"x\":1134.0,", output);
        }

        /// <summary>
        /// A rack clip added to an otherwise empty track area plays 4 note-36 events. Nothing is
        /// scheduled at sample 96000 (2 s at 48 kHz), the step the test name places at the clip's
        /// end.
        /// </summary>
        [Fact]
        public void RackClipStopsBeforeTheStepAtItsEnd()
        {
            PlayerRun.NewFolder();
            string output = PlayerRun.Scene("basicpianoroll", new string[0], "click TrackAreaBlock/AddRackClip", "click PlayTrackArea", Status);
            Assert.Contains("Track Area Play: scheduled 4 note event(s) from beat 0.", output);
            Assert.Equal(4, PlayerRun.Count(output, "\"track\":2001,\"channel\":0,\"note\":36,"));
            Assert.DoesNotContain("\"note\":36,\"velocity\":0.755906,\"startSample\":96000", output);
        }

        /// <summary>
        /// Works the audio layers window: loading audio, adding clips, lock, mute, solo, enable,
        /// rename, duplicate, delete, scrolling the layer list, dragging the window and closing it.
        /// </summary>
        [Fact]
        public void AudioLayersWindowEditsLayersAndReachesTheMixer()
        {
            string folder = PlayerRun.NewFolder();
            string wav = PlayerRun.WriteWav(Path.Combine(folder, "tone.wav"), 0.5);
            // After the first use, AddLayer is clicked seven more times in a row, so the list
            // changes its anchoredPosition when it is scrolled.
            string add = "click LayersTrackAreaWindow/AddLayer";
            string output = PlayerRun.Scene("basicpianoroll", new string[0],
                "click TrackAreaBlock/OpenAudioLayers", add, "click LayersTrackAreaWindow/LoadAudio", wav,
                "click LayersTrackAreaWindow/AddClip", "click LayersTrackAreaWindow/AddRackClip", "click LayersTrackAreaWindow/LoadVST3",
                "pointer click Layer_1", "click Layer_1/Rename", "type Layer_1/Name Drums", "click Layer_2/Select", "click Layer_2/Lock",
                "click LayersTrackAreaWindow/AddClip", "pointer down Clip_1", "click Layer_2/Lock",
                "click Layer_1/Mute", "click Layer_2/Solo", "toggle Layer_1/Enabled off", Status,
                "click Layer_2/Duplicate", "show TrackClips", "click Layer_3/Delete",
                add, add, add, add, add, add, add, "get LayerList RectTransform anchoredPosition", "call LayerListScroll Scrollbar GetHashCode", "slide LayerListScroll 1",
                "call LayerListScroll Scrollbar GetHashCode", "get LayerList RectTransform anchoredPosition", "show LayerList/Layer_1/Name",
                "pointer begindrag LayersTrackAreaWindow/TitleBar 100 10", "pointer drag LayersTrackAreaWindow/TitleBar 160 -30",
                "get LayersTrackAreaWindow RectTransform anchoredPosition", "click LayersTrackAreaWindow/TitleBar/Close", "show LayersTrackAreaWindow");

            // The WAV lands on the layer added just before, Audio Layer 2. LoadVST3 with no plugin
            // selected is refused.
            Assert.Contains("[Audio Layers] Audio loaded to Audio Layer 2 / Audio Track 1: tone.wav", output);
            Assert.Contains("[Track Area] Select a VST3 first.", output);
            // While Layer 2 is locked, adding a clip is refused and Clip_1 takes no pointer press.
            // After unlocking, mute on Layer 1 and solo on Layer 2 reach mixer channels 2001 and
            // 2002.
            Assert.Contains("[Audio Layers] Layer is locked: Audio Layer 2", output);
            Assert.Contains("(nothing under Clip_1 takes PointerDown)", output);
            Assert.Contains("{\"id\":2002,\"gain\":1,\"pan\":0,\"mute\":false,\"solo\":true}", output);
            Assert.Contains("{\"id\":2001,\"gain\":1,\"pan\":0,\"mute\":true,\"solo\":false}", output);
            Assert.Contains("[Audio Layers] Duplicated: Audio Layer 3 Copy", output);
            Assert.Contains("TrackClips/Clip_6/Name: Kick Pattern", output);
            Assert.Contains("[Audio Layers] Deleted: Audio Layer 3 Copy", output);
            // Before scrolling, the list sits at y 38. Sliding the scrollbar to 1 brings it to y
            // 0.
            Assert.Contains("LayerList RectTransform anchoredPosition\nRectTransform.anchoredPosition = {\"x\":0.0,\"y\":38.0}", output);
            Assert.Contains("LayerList RectTransform anchoredPosition\nRectTransform.anchoredPosition = {\"x\":0.0,\"y\":0.0}", output);
            // Both GetHashCode calls must give one and the same value, so the scrollbar read after
            // sliding hashes like the one read before.
            Assert.Single(Regex.Matches(output, "GetHashCode\n=> (.*)").Select(match => match.Groups[1].Value).Distinct());
            Assert.Contains("Layer_1/Name: Drums", output);
            // The window's final position after its title bar is dragged from (100, 10) to (160,
            // -30), a move of (+60, -40).
            Assert.Contains("RectTransform.anchoredPosition = {\"x\":176.0,\"y\":-1716.0}", output);
            // Close removes the window, so show finds no object with that name.
            Assert.Contains("! no object 'LayersTrackAreaWindow'", output);
        }

        /// <summary>
        /// Sets mute, solo, volume and pan on channel rack, piano roll and track area strips and on
        /// master. It then checks the mixer JSON while playing, after stop and after a new project.
        /// </summary>
        [Fact]
        public void MixerStripsReachTheEngineAndPlaySong()
        {
            PlayerRun.NewFolder();
            string output = PlayerRun.Scene("basicpianoroll", new string[0], "show MixerBlock",
                "click Mixer_cr_2/Mute", "click Mixer_cr_4/Solo", "slide Mixer_cr_4/Volume 0.7", "slide Mixer_cr_4/Pan 0",
                "click Mixer_pr_1/Mute", "slide Mixer_pr_1/Volume 0.4", "slide Mixer_pr_1/Pan 1",
                "click Mixer_ta_1/Solo", "slide Mixer_ta_1/Volume 0.9", "slide Mixer_ta_1/Pan 0.75", "slide Mixer_master/Volume 0.6",
                "click MixerBlock/PlaySong", Status, "click MixerBlock/Stop", Status, "click NewProjectTop", "click MixerBlock/PlaySong", Status);

            // The strips listed by show MixerBlock, in order: five channel rack strips, one piano
            // roll strip, one track area strip, then master.
            string strips = Between(output, "show MixerBlock", "click Mixer_cr_2");
            Assert.Equal(new[] { "cr_1", "cr_2", "cr_3", "cr_4", "cr_5", "pr_1", "ta_1", "master" }, Regex.Matches(strips, "Mixer_(\\w+)/Name").Select(m => m.Groups[1].Value));
            string playing = Between(output, "click MixerBlock/PlaySong", "click MixerBlock/Stop");
            // Volume sliders go straight to gain: 0.6 gives masterGain 0.6 and 0.7 gives 0.7. Pan
            // sliders map 0..1 onto -1..1, so 0 gives -1, 1 gives 1, and 0.75 gives 2 × 0.75 − 1 =
            // 0.5.
            Assert.Contains("\"masterGain\":0.6,", playing);
            // Strip names map to engine ids: cr_2 to 1002, cr_4 to 1004, pr_1 to 1 and ta_1 to
            // 2001. Twelve events are scheduled on 1004 while the song plays.
            Assert.Equal(12, PlayerRun.Count(playing, "{\"track\":1004,"));
            Assert.Contains("{\"id\":1002,\"gain\":1,\"pan\":0,\"mute\":true,\"solo\":false}", playing);
            Assert.Contains("{\"id\":1004,\"gain\":0.7,\"pan\":-1,\"mute\":false,\"solo\":true}", playing);
            Assert.Contains("{\"id\":1,\"gain\":0.4,\"pan\":1,\"mute\":true,\"solo\":false}", playing);
            Assert.Contains("{\"id\":2001,\"gain\":0.9,\"pan\":0.5,\"mute\":false,\"solo\":true}", playing);
            // After Stop, the transport is not playing and no notes remain scheduled.
            Assert.Contains("\"playing\":false,", After(output, "click MixerBlock/Stop"));
            Assert.Contains("\"scheduledNotesCount\":0,", After(output, "click MixerBlock/Stop"));
            // A new project puts channel 1004 back to gain 1, pan 0, and no mute or solo.
            Assert.Contains("{\"id\":1004,\"gain\":1,\"pan\":0,\"mute\":false,\"solo\":false}", After(output, "click NewProjectTop"));
        }

        /// <summary>
        /// Saves twice under one name and checks that the first save survives as .bak. It then
        /// opens the file in a new run and saves again with unchanged content.
        /// </summary>
        [Fact]
        public void ProjectSavesTwiceKeepingABackupAndOpensWhatWasSaved()
        {
            string folder = PlayerRun.NewFolder();
            string wav = PlayerRun.WriteWav(Path.Combine(folder, "tone.wav"), 1.0);
            // Where the save puts song.dawcito: under unity3d/DefaultCompany/DAWCito/Projects
            // inside the test folder.
            string project = Path.Combine(folder, "unity3d", "DefaultCompany", "DAWCito", "Projects", "song.dawcito");
            // "song" answers the first save's name prompt. The second save, made after changing
            // BPM to 90, reuses that name.
            string output = PlayerRun.Scene("basicpianoroll", new string[0], "type GlobalBpmInput 140",
                "click OpenLayersMidi", "click LayersMidiWindow/AddLayer", "pointer click PianoRollShell/Grid 300 200", "pointer down Lane_2/Step_1",
                "pointer down ChannelHeader_2", "click TrackAreaBlock/AddRackClip", "pointer down Clip_1 right", "click TrackAreaBlock/LoadAudio", wav,
                "click OpenAudioLayers", "click LayersTrackAreaWindow/AddLayer", "pointer down StereoEditR", "slide Mixer_cr_1/Volume 0.5",
                "slide Mixer_pr_2/Pan 0.25", "click Mixer_ta_1/Mute", "click SaveProjectTop", "song", "type GlobalBpmInput 90", "click SaveProjectTop");
            // Both saves succeed, but the folder line is printed only once.
            Assert.Equal(2, PlayerRun.Count(output, "Save Project OK: song.dawcito"));
            Assert.Equal(1, PlayerRun.Count(output, "[Save Project] folder:"));
            // The second save leaves the first one, at BPM 140, in song.dawcito.bak and writes BPM
            // 90 into the file itself.
            Assert.Contains("\"bpm\": 140.0", File.ReadAllText(project + ".bak"));
            string saved = File.ReadAllText(project);
            Assert.Contains("\"bpm\": 90.0", saved);

            // A second player run opens the saved project and checks that BPM, mixer volume,
            // stereo edit side and the mute on 2001 came back, then saves over it.
            output = PlayerRun.Scene("basicpianoroll", new string[0], "click NewProjectTop", "click OpenProjectTop", "song.dawcito",
                "show StatusText", "show Mixer_cr_1/Volume", "show TrackAreaBlock/StereoEditStatus", Status, "click SaveProjectTop");
            Assert.Contains("Open Project OK: song.dawcito", output);
            Assert.Contains("BPM: 90 |", output);
            Assert.Contains("Mixer_cr_1/Volume: slider 0.5", output);
            Assert.Contains("StereoEditStatus: Editing Right", output);
            Assert.Contains("{\"id\":1001,\"gain\":0.5,\"pan\":0,\"mute\":false,\"solo\":false}", output);
            Assert.Contains("{\"id\":2001,\"gain\":1,\"pan\":0,\"mute\":true,\"solo\":false}", output);
            // Resaving an opened project writes the same JSON, apart from the id and timestamps
            // that Stable strips.
            Assert.Equal(Stable(saved), Stable(File.ReadAllText(project)));
        }

        /// <summary>
        /// Three failing opens in one run: a file that is not JSON, a path that does not exist, and
        /// an empty answer that cancels. BPM stays at 120 throughout.
        /// </summary>
        [Fact]
        public void OpenProjectRefusesAFileThatIsNotAProject()
        {
            string folder = PlayerRun.NewFolder();
            string notProject = Path.Combine(folder, "notes.dawcito");
            File.WriteAllText(notProject, "hello, not a project");
            string output = PlayerRun.Scene("basicpianoroll", new string[0], "click OpenProjectTop", notProject,
                "click OpenProjectTop", Path.Combine(folder, "missing.dawcito"), "click OpenProjectTop", "", "show StatusText");
            Assert.Contains("Open Project FAIL: JSON parse error", output);
            Assert.Contains("Open Project dialog FAIL: File not found: " + Path.Combine(folder, "missing.dawcito"), output);
            Assert.Contains("Open Project canceled.", output);
            Assert.Contains("BPM: 120 |", output);
        }

        [Fact]
        public void ExportWavWritesASilentPlaceholderAsLongAsTheSong()
        {
            string folder = PlayerRun.NewFolder();
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a wav");
            // The first export answers its dialog with an empty string and writes the default
            // DAWCito Render.wav. The second is given "song" and writes song.wav.
            string output = PlayerRun.Scene("basicpianoroll", new string[0], "click ExportWavTop", "",
                "click TrackAreaBlock/LoadAudio", Path.Combine(folder, "notes.txt"), "type GlobalBpmInput 90", "click ExportWavTop", Path.Combine(folder, "song"));
            Assert.Equal(2, PlayerRun.Count(output, "Export WAV structure ready: offline native render is not implemented yet, placeholder WAV written."));
            AssertSilentWav(Path.Combine(folder, "unity3d", "DefaultCompany", "DAWCito", "DAWCito Render.wav"), 94800);
            // 128000 frames equal 4 beats at the 90 BPM set before this export: 4 × 60 / 90 = 2.67
            // s, times 48000.
            AssertSilentWav(Path.Combine(folder, "song.wav"), 128000);
        }

        /// <summary>A 16-bit stereo 48 kHz PCM WAV of silence with the given number of frames.</summary>
        private static void AssertSilentWav(string path, int frames)
        {
            // The header fields are read at the standard WAV offsets: RIFF at 0, WAVEfmt at 8,
            // format tag at 20 (1 is PCM), channels at 22, sample rate at 24, bits per sample at
            // 34, the data tag at 36 and its byte count at 40. Each stereo 16-bit frame is 4
            // bytes, so 94800 frames give a data chunk of 379200 bytes.
            byte[] bytes = File.ReadAllBytes(path);
            Assert.Equal("RIFF WAVEfmt  1 2 48000 16 data " + frames * 4, System.Text.Encoding.ASCII.GetString(bytes, 0, 4) + " " + System.Text.Encoding.ASCII.GetString(bytes, 8, 8) + " " +
                BitConverter.ToInt16(bytes, 20) + " " + BitConverter.ToInt16(bytes, 22) + " " + BitConverter.ToInt32(bytes, 24) + " " + BitConverter.ToInt16(bytes, 34) + " " +
                System.Text.Encoding.ASCII.GetString(bytes, 36, 4) + " " + BitConverter.ToInt32(bytes, 40));
            // The file is exactly the 44-byte header plus the data, with nothing after it, and
            // every data byte is zero.
            Assert.Equal(44 + frames * 4, bytes.Length);
            Assert.True(bytes.Skip(44).All(b => b == 0));
        }

        /// <summary>A saved project without the lines that change on every save (its id and times).</summary>
        private static string Stable(string json)
        {
            // Removes each of the three keys along with its quoted value, in the pretty-printed
            // "key": "value" form, so two saves of the same project compare equal.
            return Regex.Replace(json, "\"(projectId|createdUtc|modifiedUtc)\": \"[^\"]*\"", string.Empty);
        }

        private static string After(string text, string command)
        {
            // Returns the text from the echoed "> command" to the end. If the command was never
            // echoed, IndexOf returns -1 and Substring throws, which fails the test.
            return text.Substring(text.IndexOf("> " + command, StringComparison.Ordinal));
        }

        private static string Between(string text, string from, string to)
        {
            string after = After(text, from);
            // Cuts at the first echo of to that comes after from, so to must appear later in the
            // command list. A missing to throws the same way.
            return after.Substring(0, after.IndexOf("> " + to, StringComparison.Ordinal));
        }
    }
}
