/*
 * Runs the boot scene in the player and, while it is held, adds components to it and calls their
 * methods directly. The tests check the echoed return values and the engine's status JSON. They
 * cover the audio manager's engine calls, the scene components that forward to it, saving and
 * loading project files through DawcitoProjectSession, and the static sampler bridge. Each test
 * gets a fresh folder from PlayerRun.NewFolder and its input WAVs from PlayerRun.WriteWav.
 */
using System.IO;
using Xunit;

namespace DAWCito.Tests
{
    /// <summary>The audio manager, the scene-wired components and the project files, run from the player.</summary>
    public class CoreTests
    {
        /// <summary>
        /// A hold of 999 s keeps the boot scene from moving on, so components added to it stay
        /// alive for the whole command list.
        /// </summary>
        private static readonly string[] Hold = { "holdSeconds=999" };

        [Fact]
        public void AudioManagerDrivesTheEngineAndThePrinterShowsItsEvents()
        {
            string folder = PlayerRun.NewFolder();
            string wav = PlayerRun.WriteWav(Path.Combine(folder, "tone.wav"), 0.5);
            Directory.CreateDirectory(Path.Combine(folder, "vst", "Synths", "Foo.vst3"));
            // Commands take the forms add object component, set object component field value
            // (where @name refers to another object), and call object component method arguments.
            // A call's result is echoed after "=>".
            string output = PlayerRun.Scene("boot", Hold,
                "add Engine DawcitoAudioManager", "add StatusText Text", "add MetersText Text", "add Printer AudioStatusPrinter",
                "set Printer AudioStatusPrinter statusText @StatusText", "set Printer AudioStatusPrinter metersText @MetersText",
                "call Engine DawcitoAudioManager SetBpm 90",
                "call Engine DawcitoAudioManager CreateSamplerInstrument 1",
                "call Engine DawcitoAudioManager LoadSample 1 " + wav + " 60",
                "call Engine DawcitoAudioManager ScheduleMidiNoteBeats 1 0 64 0.9 0 8",
                "call Engine DawcitoAudioManager PlayTransport", "wait 0.4", "show",
                "call Engine DawcitoAudioManager StopTransport",
                "call Engine DawcitoAudioManager SeekSamples 100",
                "call Engine DawcitoAudioManager GetTimelinePositionSamples",
                "call Engine DawcitoAudioManager ScanVST3Path " + Path.Combine(folder, "vst"),
                "call Engine DawcitoAudioManager GetVST3PluginsJson",
                "call Engine DawcitoAudioManager LoadVST3 7 " + Path.Combine(folder, "vst", "Synths", "Foo.vst3") + " 2",
                "call Engine DawcitoAudioManager SetVST3Parameter 7 0 0.5",
                "call Engine DawcitoAudioManager OpenVST3Editor 7",
                "call Engine DawcitoAudioManager LoadInstrumentToTrack 5 " + Path.Combine(folder, "missing.sf2") + " 60",
                "call Engine DawcitoAudioManager SetMixerChannel 1 0 0 false false",
                "call Engine DawcitoAudioManager PlayTestTone", "wait 0.3", "show MetersText");

            Assert.Contains("\"bpm\":90", output);
            Assert.Contains("\"playing\":true", output);
            // The printer, wired to the two Text components, writes meter JSON to MetersText.
            // While the scheduled note plays, the master left level starts with 0.9.
            Assert.Matches("MetersText: \\{\"master\":\\{\"left\":0\\.9", output);
            // SeekSamples after StopTransport moves the timeline position to exactly 100.
            Assert.Contains("GetTimelinePositionSamples\n=> 100", output);
            Assert.Contains("\"name\":\"Foo\"", output);
            // OpenVST3Editor on slot 7 returns true after Foo.vst3 was loaded there. Loading the
            // missing .sf2 into track 5 returns false.
            Assert.Contains("OpenVST3Editor 7\n=> true", output);
            Assert.Contains("missing.sf2 60\n=> false", output);
            // After SetMixerChannel gives channel 1 gain 0, the test tone shows 0.1 on master
            // while channel 1 reads 0.
            Assert.Matches("MetersText: \\{\"master\":\\{\"left\":0\\.1,\"right\":0\\.1\\},\"channels\":\\[\\{\"id\":1,\"left\":0,", output);
        }

        /// <summary>
        /// Each component is added to the boot scene after the manager, and its calls must show up
        /// in that manager's engine state.
        /// </summary>
        [Fact]
        public void SceneWiredComponentsReachTheEngine()
        {
            string folder = PlayerRun.NewFolder();
            string wav = PlayerRun.WriteWav(Path.Combine(folder, "kick.wav"), 0.5);
            string output = PlayerRun.Scene("boot", Hold,
                "add Engine DawcitoAudioManager",
                "add Transport TransportController", "call Transport TransportController Play", "wait 0.3",
                "call Engine DawcitoAudioManager IsTransportPlaying", "call Transport TransportController Stop",
                "add Rack ChannelRackController", "call Rack ChannelRackController CreateSamplerChannel 4",
                "call Rack ChannelRackController LoadSampleIntoSelectedChannel " + wav,
                "call Rack ChannelRackController TriggerSelectedChannel 62",
                "add Mixer MixerVisualController",
                "set Mixer MixerVisualController mixerData {\"channels\":[{\"channelId\":4,\"gain\":0.5,\"pan\":0}]}",
                "call Mixer MixerVisualController ApplyMixerData", "wait 0.3", "get Mixer MixerVisualController lastMetersJson",
                "add Editor AudioEditorController",
                "call Editor AudioEditorController AddClipToTimeline {\"clipId\":12,\"trackId\":3,\"filePath\":\"" + wav + "\"}",
                "add Roll PianoRollController",
                "set Roll PianoRollController midiData {\"trackId\":1,\"notes\":[{\"note\":60,\"startBeat\":1,\"durationBeats\":1}]}",
                "call Roll PianoRollController ScheduleAllNotes", "call Roll PianoRollController AuditionNote 67",
                "call Engine DawcitoAudioManager GetStatusJson",
                "add Layers TrackAreaLayerSystem", "call Layers TrackAreaLayerSystem CreateLayer",
                "add Timeline TrackAreaTimeline", "set Timeline TrackAreaTimeline layerSystem @Layers",
                "call Timeline TrackAreaTimeline SnapSecondsToGrid 0.2", "call Timeline TrackAreaTimeline GetEditableLayer");

            Assert.Contains("IsTransportPlaying\n=> true", output);
            // Channel 4 at gain 0.5 gives master levels of 0.5 in the meters JSON.
            Assert.Contains("lastMetersJson = {\"master\":{\"left\":0.5,\"right\":0.5}", output);
            Assert.Contains("\"clips\":[{\"id\":12,\"track\":3", output);
            // The note at beat 1 lasting one beat becomes startSample 24000 with 24000 samples.
            // That is 0.5 s per beat, which is 120 BPM at 48000 Hz.
            Assert.Contains("{\"track\":1,\"channel\":0,\"note\":60,\"velocity\":1,\"startSample\":24000,\"durationSamples\":24000}", output);
            Assert.Contains("{\"track\":1,\"channel\":0,\"note\":67", output);
            // SnapSecondsToGrid moves 0.2 s to 0.25 s. GetEditableLayer returns a JSON object with
            // a layerId.
            Assert.Contains("SnapSecondsToGrid 0.2\n=> 0.25", output);
            Assert.Contains("GetEditableLayer\n=> {\"layerId\"", output);
        }

        /// <summary>
        /// Creates, saves, loads and applies projects, including a missing file and a malformed
        /// one.
        /// </summary>
        [Fact]
        public void ProjectSessionSavesLoadsRefusesAndApplies()
        {
            string folder = PlayerRun.NewFolder();
            string song = Path.Combine(folder, "song.dawcito");
            File.WriteAllText(Path.Combine(folder, "broken.dawcito"), "not a project {");
            string mix = Path.Combine(folder, "mix.dawcito"), wav = PlayerRun.WriteWav(Path.Combine(folder, "tone.wav"), 0.1);
            // A minimal hand-written project that holds only one mixer channel and one audio clip.
            File.WriteAllText(mix, "{\"mixer\":{\"channels\":[{\"channelId\":3,\"gain\":0.5,\"pan\":-1,\"mute\":true}]},\"audioClips\":[{\"clipId\":12,\"trackId\":3,\"filePath\":\"" + wav + "\"}]}");
            string output = PlayerRun.Scene("boot", Hold,
                "add Engine DawcitoAudioManager", "add Session DawcitoProjectSession",
                "call Session DawcitoProjectSession NewProject 'My Song'", "get Session DawcitoProjectSession currentProjectPath",
                "call Session DawcitoProjectSession SaveProjectAs " + song,
                "call Session DawcitoProjectSession NewMotorStableTemplate",
                "call Session DawcitoProjectSession SaveProjectAs " + song,
                "call Session DawcitoProjectSession LoadProject " + song,
                "call Session DawcitoProjectSession LoadProject " + Path.Combine(folder, "missing.dawcito"),
                "call Session DawcitoProjectSession LoadProject " + Path.Combine(folder, "broken.dawcito"),
                "call Session DawcitoProjectSession ApplyCurrentProjectToEngine false",
                "call Engine DawcitoAudioManager GetStatusJson",
                "call Session DawcitoProjectSession ApplyCurrentProjectToEngine true",
                "call Engine DawcitoAudioManager GetStatusJson",
                "call Session DawcitoProjectSession LoadProject " + mix,
                "call Session DawcitoProjectSession ApplyCurrentProjectToEngine true",
                "call Engine DawcitoAudioManager GetStatusJson");

            // NewProject builds the default path from the project name, inside the Projects
            // folder.
            Assert.Contains("currentProjectPath = " + Path.Combine(folder, "unity3d", "DefaultCompany", "DAWCito", "Projects", "My Song.dawcito"), output);
            // Saving to song twice leaves the first save, My Song, in song.dawcito.bak and the
            // Motor Stable template in the file itself.
            Assert.Contains("\"projectName\": \"My Song\"", File.ReadAllText(song + ".bak"));
            Assert.Contains("\"projectName\": \"Motor Stable v1 Session\"", File.ReadAllText(song));
            Assert.Contains("Loaded .dawcito: " + song, output);
            Assert.Contains("Load failed: DAWCito project file was not found.", output);
            Assert.Contains("Load failed: JSON parse error", output);
            // Across the status dumps there must be one with no samplers, one with a single
            // scheduled note, one with sampler 1, and one with the mix file's clip 12 and channel
            // 3 settings.
            Assert.Contains("\"samplers\":[],", output);
            Assert.Contains("\"scheduledNotesCount\":1,", output);
            Assert.Contains("\"samplers\":[{\"id\":1,", output);
            Assert.Contains("\"clips\":[{\"id\":12,\"track\":3,", output);
            Assert.Contains("{\"id\":3,\"gain\":0.5,\"pan\":-1,\"mute\":true,", output);
        }

        /// <summary>
        /// Calls the static bridge with no manager component added: init, sample rate, start,
        /// create sampler, load an existing and a missing file, play a note and read the meters.
        /// </summary>
        [Fact]
        public void NativeSamplerBridgeReachesTheEngine()
        {
            string folder = PlayerRun.NewFolder();
            string wav = PlayerRun.WriteWav(Path.Combine(folder, "kick.wav"), 0.5);
            string output = PlayerRun.Scene("boot", Hold,
                "call static DawcitoNativeSamplerBridge TryInitAudioEngine",
                "call static DawcitoNativeSamplerBridge TrySetSampleRate 44100",
                "call static DawcitoNativeSamplerBridge TryStartAudio",
                "call static DawcitoNativeSamplerBridge TryCreateSamplerInstrument 1",
                "call static DawcitoNativeSamplerBridge TryLoadSampleToInstrument 1 " + wav + " 60",
                "call static DawcitoNativeSamplerBridge TryLoadSampleToInstrument 1 " + Path.Combine(folder, "none.wav") + " 60",
                "call static DawcitoNativeSamplerBridge GetLastError",
                "call static DawcitoNativeSamplerBridge TrySendMidiNoteOn 1 0 60 0.7",
                "call static DawcitoNativeSamplerBridge TrySetTrackVolume 1 0.5",
                "call static DawcitoNativeSamplerBridge GetSampleRate",
                "call static NativeBridge GetMixerMetersJsonString",
                "call static DawcitoNativeSamplerBridge TryShutdownAudioEngine");

            Assert.Contains("kick.wav 60\n=> true", output);
            Assert.Contains("none.wav 60\n=> false", output);
            // After the failed load, GetLastError carries a file not found message.
            Assert.Contains("file not found", output);
            Assert.Contains("GetSampleRate\n=> 44100", output);
            // 0.35 equals the note-on velocity 0.7 times the track volume 0.5.
            Assert.Contains("{\"master\":{\"left\":0.35,\"right\":0.35}", output);
        }
    }
}
