/*
 * Tests the basicpianoroll scene's instrument handling: loading WAV, SF2, SFZ and PAT files into
 * layers, refusing bad files and plug-ins, the VST3 browser, the MIDI layers window, the sampler
 * envelope and the channel rack. Instruments and Vst3Folders build fixture folders; each test
 * passes their paths to the scene as name=value settings, or runs it from the VST3 folder through
 * InFolder. Dialog answers follow the click that opens the dialog as separate commands. Engine
 * parses the n-th engine status line as JSON, which Tracks and Instrument reduce to short strings,
 * while After and Values cut out and pick from what a show or get command printed.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DAWCito.Tests
{
    /// <summary>basicpianoroll: instruments, the VST3 browser, the MIDI layers window, the sampler envelope and the channel rack.</summary>
    public class BasicPianoRollInstrumentsTests
    {
        /// <summary>
        /// Each call prints a status line starting "=&gt; {"initialized"", which Engine picks by
        /// its order in the output.
        /// </summary>
        private const string Status = "call DawcitoAudioManager DawcitoAudioManager GetStatusJson";
        /// <summary>
        /// Joined under the test folder by Vst3Folders and the bad plug-in test, so the expected
        /// messages read folder + "/" + Vst3Root.
        /// </summary>
        private const string Vst3Root = @"C:\Program Files\Common Files\VST3";

        [Fact]
        public void LoadInstrumentTakesWavSf2SfzAndPatIntoTheSelectedLayerAndStartCountsThem()
        {
            string inst = Instruments();
            // Each LoadInst click is followed by the file to open, relative to the instruments
            // root; Status is read after the first and the last load.
            string output = PlayerRun.Scene("basicpianoroll", new[] { "instrumentsRootPath=" + inst },
                "click LoadInst", "keys/piano.wav", Status, "click LoadInst", "keys/grand.sf2", "click LoadInst", "keys/strings.sfz",
                "click LoadInst", "drums/snare.pat", Status, "wait 0.3", "show StatusText");
            Assert.Contains("[Load Instrument - open a WAV, SF2, SFZ or PAT instrument] folder: " + inst, output);
            // The root holds five instrument files, piano.wav, kick.wav, grand.sf2, strings.sfz
            // and snare.pat; readme.txt is not counted.
            Assert.Contains("[BasicPianoRoll] Installed instruments: 5", output);
            foreach (string file in new[] { "piano.wav", "grand.sf2", "strings.sfz", "snare.pat" })
                Assert.Contains("Instrument assigned to layer: Layer 1 -> " + file, output);
            // Every load goes to Layer 1, whose engine track is 1, so by the last status track 1
            // holds snare.pat instead of piano.wav.
            Assert.Equal("1 piano.wav wav", Instrument(Engine(output, 0), 1));
            Assert.Equal("1 snare.pat pat", Instrument(Engine(output, 1), 1));
            Assert.Contains("Instrument: PAT snare.pat | Installed: 5", output);
        }

        [Fact]
        public void BadInstrumentsAndPlugInsAreRefusedWithTheirMessages()
        {
            // folder is the new test folder, the parent of the instruments root.
            string inst = Instruments(), folder = Path.GetDirectoryName(inst);
            File.WriteAllText(Path.Combine(inst, "broken.wav"), "not a wave");
            Directory.CreateDirectory(Path.Combine(folder, Vst3Root, "Synths"));
            // A symbolic link to a bundle that doesn't exist: Plugin_0 shows up in the browser,
            // but loading it reports the plug-in not found.
            File.CreateSymbolicLink(Path.Combine(folder, Vst3Root, "Synths", "Gone.vst3"), Path.Combine(folder, "nowhere.vst3"));
            // The four dialog answers are a text file, a missing file, the broken WAV and an empty
            // answer, which cancels; then the VST buttons are pressed with no plug-in chosen, and
            // the linked plug-in is loaded.
            string output = InFolder(folder, new[] { "instrumentsRootPath=" + inst }, "click LoadInst", "readme.txt", "click LoadInst", "missing.sf2",
                "click LoadInst", "broken.wav", "click LoadInst", "", "click ChannelHeader_1/VST", "wait 0.5", "click TitleBar/OpenVST",
                "show NativeGuiMessage", "click Plugin_0/LoadVST3", Status);
            Assert.Contains("Load Instrument FAIL: LoadInstrumentToTrack: unsupported instrument format (need .wav, .sf2, .sfz or .pat): " + inst, output);
            Assert.Contains("Load Instrument dialog FAIL: File not found: " + inst + "/missing.sf2", output);
            Assert.Contains("Load Instrument FAIL: LoadSampleToInstrument: not a RIFF/WAVE file: " + inst + "/broken.wav", output);
            Assert.Contains("Load Instrument canceled.", output);
            Assert.Contains("[Channel Rack] Select a VST3 first.", output);
            Assert.Contains("NativeGuiMessage: No VST3 selected or loaded.", output);
            Assert.Contains("Load VST To Layer FAIL: LoadVST3: plug-in not found: " + folder + "/" + Vst3Root + "/Synths/Gone.vst3", output);
            // None of the failures left an instrument or a plug-in in the engine.
            Assert.Empty(Engine(output, 0)["trackInstruments"]);
            Assert.Empty(Engine(output, 0)["vst3"]);
        }

        [Fact]
        public void Vst3BrowserListsTheWindowsFoldersByCategoryAndLoadsAPlugInIntoTheSelectedLayer()
        {
            string folder = Vst3Folders();
            // Runs from the VST3 fixture folder with a default WAV instrument. Category_2 is
            // clicked twice to fold and unfold Synths, the scrollbar is dragged with its hash read
            // before and after, Kicker is loaded, and the browser is rescanned, dragged by its
            // title bar and closed.
            string output = InFolder(folder, new[] { "defaultInstrumentPath=" + PlayerRun.WriteWav(Path.Combine(folder, "piano.wav"), 0.2) },
                "click OpenVST3Browser", "wait 0.5", "show VST3Browser", "click Category_2", "show VST3Browser/Viewport", "click Category_2",
                "call VST3BrowserScroll Scrollbar GetHashCode", "pointer begindrag VST3BrowserScroll 7 2", "pointer drag VST3BrowserScroll 7 497",
                "call VST3BrowserScroll Scrollbar GetHashCode", "get VST3Browser/Viewport/PluginList RectTransform anchoredPosition",
                "click Plugin_*/LoadVST3#1", "show NativeGuiMessage", Status, "click TitleBar/OpenVST", "click TitleBar/Rescan", "wait 0.5",
                "pointer begindrag VST3Browser/TitleBar 100 10", "pointer drag VST3Browser/TitleBar 160 50", "get VST3Browser RectTransform anchoredPosition",
                "click VST3Browser/TitleBar/Close", "wait 0.2", "show MidiText", "show VST3Browser");
            // After stops at the next command line, so list holds only what the first, plain show
            // VST3Browser printed; the Viewport show is a later command.
            string list = After(output, "show VST3Browser");
            // Six plug-ins: Kicker, Reverb and the four synth bundles, each bundle counted once
            // without listing its Contents folder.
            Assert.Contains("Status: Scan complete: 6 VST3 plugin(s).", list);
            Assert.Equal("- Drums (1)|- Effects (1)|- Synths (4)", Values(list, "/Text", "Category_"));
            // Names follow their category order, so Drums' Kicker comes first and Effects' Reverb
            // second.
            Assert.Equal("Kicker|Reverb", string.Join("|", Values(list, "/Name").Split('|').Take(2)));
            Assert.DoesNotContain("Contents", list);
            string folded = After(output, "show VST3Browser/Viewport");
            Assert.Contains("Category_2/Text: + Synths (4)", folded);
            // With Synths folded, only the two other plug-ins keep a load button.
            Assert.Equal(2, Regex.Matches(folded, "/LoadVST3/Text").Count);
            // After the scrollbar drag the list's y lies between 55 and 60.
            Assert.Matches("\"y\":5[5-9]\\.", After(output, "get VST3Browser/Viewport/PluginList"));
            // the drag moves the list and keeps the scroll bar it drags
            Assert.Equal(After(output, "call VST3BrowserScroll"), After(output, "call VST3BrowserScroll", 1));
            Assert.Contains("NativeGuiMessage: Native VST3 GUI opened: Kicker", output);
            JToken plugin = Engine(output, 0)["vst3"].Single();
            // The first status follows loading Kicker into Layer 1 (track 1) with its editor open;
            // the default WAV is no longer a track instrument.
            Assert.Equal("4404 1 Kicker True", plugin["id"] + " " + plugin["track"] + " " + plugin["name"] + " " + plugin["editorOpen"]);
            Assert.Empty(Engine(output, 0)["trackInstruments"]);
            // The GUI opens once on load and once through OpenVST.
            Assert.Equal(2, Regex.Matches(output, "Native VST3 GUI opened for layer: Layer 1").Count);
            // Once at the opening scan and once after Rescan.
            Assert.Equal(2, Regex.Matches(output, "Scan complete: 6 plugin").Count);
            Assert.Contains("{\"x\":84.0,\"y\":-230.0}", output);
            Assert.Contains("Loaded VST: Kicker\n    VST scan: {\"plugins\":[{\"name\":\"", output);
            // Closing removes the browser object, so the last show finds nothing.
            Assert.Contains("! no object 'VST3Browser'", output);
        }

        [Fact]
        public void MidiLayersWindowEditsLayersThatPlayOnTheirOwnTracks()
        {
            string inst = Instruments();
            // Adds Layer 2 with grand.sf2 and a note drawn on the grid, clones it, renames and
            // disables the clone, turns one Ghost toggle off, and plays with the clone off and
            // then on; then it deletes layers and moves and closes the window.
            string output = PlayerRun.Scene("basicpianoroll", new[] { "instrumentsRootPath=" + inst, "defaultInstrumentPath=" + inst + "/keys/piano.wav" },
                "click OpenLayersMidi", "click LayersMidiWindow/AddLayer", "click LoadInst", "keys/grand.sf2", "pointer click PianoRollShell/Grid 300 200",
                "click LayersMidiWindow/CloneLayer", "type LayerRow_*/Name#3 'Pad copy'", "toggle LayerRow_*/Ghost#1 off", "toggle LayerRow_*/Enable#3 off",
                "pointer click LayerRow_*#1", "show LayersMidiWindow", "click PlayPianoRoll", Status, "click ScrollableContent/Stop",
                "toggle LayerRow_*/Enable#3 on", "click PlayPianoRoll", Status, "click ScrollableContent/Stop", "pointer click LayerRow_*#2",
                "click LayersMidiWindow/DeleteLayer", Status, "click LayersMidiWindow/DeleteLayer", "click LayersMidiWindow/DeleteLayer", "show LayersMidiWindow",
                "pointer begindrag LayersMidiWindow/TitleBar 100 10", "pointer drag LayersMidiWindow/TitleBar 40 110", "get LayersMidiWindow RectTransform anchoredPosition",
                "click OpenLayerVSTBrowser", "click LayersMidiWindow/TitleBar/Close", "show LayersMidiWindow");
            string rows = After(output, "show LayersMidiWindow");
            // The Enable and Ghost toggles of the three rows, in the order they are printed.
            Assert.Equal("[x]|[ ]|[x]|[ ]|[ ]|[ ]", Values(rows, "/(?:Enable|Ghost)"));
            Assert.Equal("Layer 1|Layer 2|Pad copy", Values(rows, "Name/Text"));
            // The clone kept Layer 2's grand.sf2.
            Assert.Equal("VST: piano.wav|VST: grand.sf2|VST: grand.sf2", Values(rows, "/VST"));
            Assert.Contains("[MIDI Layers] Layer cloned: Layer 2 -> Layer 3 Copy", output);
            // With the clone disabled only Layer 1's eight clip notes (track 1) and the drawn note
            // (track 2) are scheduled; enabling it adds the clone's copy on track 3.
            Assert.Equal("1:8 2:1", Tracks(Engine(output, 0)));
            Assert.Equal("1:8 2:1 3:1", Tracks(Engine(output, 1)));
            Assert.Equal("2 grand.sf2 sf2", Instrument(Engine(output, 1), 2));
            // After the first delete track 2 has no instrument, while track 1 keeps piano.wav.
            Assert.Null(Instrument(Engine(output, 2), 2));
            Assert.Equal("1 piano.wav wav", Instrument(Engine(output, 2), 1));
            Assert.Contains("[MIDI Layers] Layer deleted: Layer 1\n", output);
            // After the three deletes the second listing shows one row, named Layer 4.
            Assert.Equal("Layer 4", Values(After(output, "show LayersMidiWindow", 1), "Name/Text"));
            Assert.Contains("{\"x\":1102.0,\"y\":-218.0}", output);
            // OpenLayerVSTBrowser starts a VST3 scan.
            Assert.Contains("[VST3 Browser] Scan started.", output);
            Assert.Contains("! no object 'LayersMidiWindow'", output);
        }

        [Fact]
        public void SamplerEnvelopeSlidersSetTheSelectedLayersEnvelopeInTheEngine()
        {
            string inst = Instruments();
            // The four sliders set Layer 1's envelope; Layer 2 is then added with strings.sfz and
            // only its release is moved, and selecting the first row shows Layer 1's values again.
            string output = PlayerRun.Scene("basicpianoroll", new[] { "instrumentsRootPath=" + inst, "defaultInstrumentPath=" + inst + "/keys/piano.wav" },
                "slide SamplerAttackSlider 0.3", "slide SamplerDecaySlider 0.1", "slide SamplerSustainSlider 0.6", "slide SamplerReleaseSlider 0.5",
                "show SamplerEnvelopeText", "click OpenLayersMidi", "click LayersMidiWindow/AddLayer", "click LoadInst", "keys/strings.sfz",
                "slide SamplerReleaseSlider 1", "show SamplerEnvelopeText", "pointer click LayerRow_*#1", "show SamplerEnvelopeText", Status);
            // Times are slider position × 5 s: 0.3 gives 1.5 s, 0.1 gives 0.5 s and 0.5 gives 2.5
            // s; sustain 0.6 shows as 60%.
            string layer1 = "Attack 1.5 s | Decay 0.5 s | Sustain 60% | Release 2.5 s\n    Instrument: piano.wav";
            Assert.Contains(layer1, After(output, "show SamplerEnvelopeText"));
            // A new layer starts at attack 0, decay 0 and sustain 100%; release slider 1 gives 5
            // s.
            Assert.Contains("Attack 0 s | Decay 0 s | Sustain 100% | Release 5 s\n    Instrument: strings.sfz", After(output, "show SamplerEnvelopeText", 1));
            Assert.Contains(layer1, After(output, "show SamplerEnvelopeText", 2));
            // Each envelope's values are read in JSON order, track first, with sustain as a
            // fraction: 0.6 for 60%, 1 for 100%.
            Assert.Equal("1 1.5 0.5 0.6 2.5|2 0 0 1 5", string.Join("|", Engine(output, 0)["envelopes"].Select(e => string.Join(" ", e.Values()))));
        }

        [Fact]
        public void ChannelRackPlaysTheActiveStepsOfTheEnabledChannelsAsMuteAndSoloSay()
        {
            string folder = Vst3Folders();
            string inst = Instruments();
            // Plays the rack, mutes channel 2, disables channel 3, toggles two lane 1 steps, adds
            // a sixth channel named Clap with snare.pat, presses lane 4 and plays; then solos
            // channels 4 and 6, plays the song, and gives channel 5 the Kicker plug-in and after
            // that an SF2.
            string output = InFolder(folder, new[] { "instrumentsRootPath=" + inst, "defaultInstrumentPath=" + inst + "/keys/piano.wav" },
                "click PlayChannelRack", Status, "click StopChannelRack", "click ChannelHeader_2/Mute", "toggle ChannelHeader_3/Enable off",
                "pointer down Lane_1/Step_1", "pointer down Lane_1/Step_0", "click AddChannel", "type ChannelHeader_6/Name Clap", "click ChannelHeader_6/Load",
                "drums/snare.pat", "pointer down Lane_4", "get ChannelHeader_4 Image color", "click PlayChannelRack", Status, "click StopChannelRack",
                "click ChannelHeader_4/Solo", "click ChannelHeader_6/Solo", "show ChannelRackBlock", "click ChannelRackBlock/PlaySong", Status,
                "click StopChannelRack", "click ChannelRackBlock/OpenVST3", "wait 0.5", "click Plugin_*/LoadVST3#1", "click ChannelHeader_5/VST", Status,
                "click ChannelHeader_5/Load", "keys/grand.sf2", Status);
            // The five starting channels play on tracks 1001 to 1005, channel 2 with 6 steps and
            // the rest with 12.
            Assert.Equal("1001:12 1002:6 1003:12 1004:12 1005:12", Tracks(Engine(output, 0)));
            // Muted channel 2 and disabled channel 3 drop out and the new channel plays on 1006;
            // lane 1 keeps 12 notes after its two step toggles.
            Assert.Equal("1001:12 1004:12 1005:12 1006:12", Tracks(Engine(output, 1)));
            // The first four start samples of track 1001 after the toggles; the first is no longer
            // at 0.
            long[] kick = Engine(output, 1)["scheduledNotes"].Where(n => (int)n["track"] == 1001).Select(n => (long)n["startSample"]).Take(4).ToArray();
            Assert.Equal(new long[] { 6000, 24000, 48000, 72000 }, kick);
            Assert.Equal("1006 snare.pat pat", Instrument(Engine(output, 1), 1006));
            Assert.Contains("\"r\":0.09,\"g\":0.13", After(output, "get ChannelHeader_4"));
            string rack = After(output, "show ChannelRackBlock");
            // Each toggle and button is listed per channel, 1 to 6; an asterisk marks an active
            // Mute or Solo: channel 2 muted, 4 and 6 soloed, channel 3 disabled.
            Assert.Equal("[x]|[x]|[ ]|[x]|[x]|[x] M|M*|M|M|M|M S|S|S|S*|S|S*", Values(rack, "/Enable") + " " + Values(rack, "Mute/Text") + " " + Values(rack, "Solo/Text"));
            Assert.Equal("Clap snare.pat", Values(rack, "6/Name/Text") + " " + Values(rack, "6/Instrument"));
            // With solos set, the song plays only the soloed channels 4 and 6 beside the piano
            // roll's track 1.
            Assert.Equal("1:8 1004:12 1006:12", Tracks(Engine(output, 2)));
            // Only channels with mute or solo set are listed: 1002 and 1003 muted, 1004 and 1006
            // soloed.
            JToken[] mixer = Engine(output, 2)["mixer"].Where(m => (bool)m["mute"] || (bool)m["solo"]).ToArray();
            Assert.Equal("1002 M|1003 M|1004 S|1006 S", string.Join("|", mixer.Select(m => m["id"] + ((bool)m["mute"] ? " M" : " S"))));
            // Loading Kicker through channel 5's VST button puts it on track 1005 with no file
            // instrument; loading grand.sf2 afterwards takes the plug-in's place.
            Assert.Equal("5408 Kicker", string.Join("|", Engine(output, 3)["vst3"].Where(p => (int)p["track"] == 1005).Select(p => p["id"] + " " + p["name"])));
            Assert.Null(Instrument(Engine(output, 3), 1005));
            Assert.Equal("1005 grand.sf2 sf2", Instrument(Engine(output, 4), 1005));
            Assert.DoesNotContain(Engine(output, 4)["vst3"], p => (int)p["track"] == 1005);
        }

        /// <summary>WAV, SF2, SFZ and PAT instruments in two folders, and a text file.</summary>
        private static string Instruments()
        {
            string inst = Path.Combine(PlayerRun.NewFolder(), "inst");
            Directory.CreateDirectory(Path.Combine(inst, "keys"));
            Directory.CreateDirectory(Path.Combine(inst, "drums"));
            PlayerRun.WriteWav(Path.Combine(inst, "keys", "piano.wav"), 0.2);
            PlayerRun.WriteWav(Path.Combine(inst, "drums", "kick.wav"), 0.1);
            // The SF2, SFZ and PAT files hold only a few bytes of text; the SFZ region uses
            // piano.wav beside it.
            File.WriteAllText(Path.Combine(inst, "keys", "grand.sf2"), "RIFF\x0c\0\0\0sfbkLIST");
            File.WriteAllText(Path.Combine(inst, "keys", "strings.sfz"), "<region> sample=piano.wav pitch_keycenter=60\n");
            File.WriteAllText(Path.Combine(inst, "drums", "snare.pat"), "GF1PATCH110\0ID#000002\0");
            // readme.txt sits in the root and has no instrument extension.
            File.WriteAllText(Path.Combine(inst, "readme.txt"), "not an instrument");
            return inst;
        }

        /// <summary>The two Windows VST3 folders by their names in a new folder: Drums/Kicker (x86), Effects/Reverb and four synth bundles.</summary>
        private static string Vst3Folders()
        {
            // The x86 folder holds Drums/Kicker as a plain file, and Effects/Reverb is a file too,
            // while the four synths are bundle directories with a Contents/x86_64-win folder
            // inside.
            string folder = PlayerRun.NewFolder(), x86 = Path.Combine(folder, @"C:\Program Files (x86)\Common Files\VST3", "Drums");
            Directory.CreateDirectory(x86);
            File.WriteAllText(Path.Combine(x86, "Kicker.vst3"), "plug-in");
            Directory.CreateDirectory(Path.Combine(folder, Vst3Root, "Effects"));
            File.WriteAllText(Path.Combine(folder, Vst3Root, "Effects", "Reverb.vst3"), "plug-in");
            foreach (string synth in new[] { "Diva", "Podolski(x64)", "Serum", "Zebra" })
                Directory.CreateDirectory(Path.Combine(folder, Vst3Root, "Synths", synth + ".vst3", "Contents", "x86_64-win"));
            return folder;
        }

        /// <summary>Runs in the folder, where the relative Windows VST3 paths resolve.</summary>
        private static string InFolder(string folder, string[] fields, params string[] commands)
        {
            // The current directory is shared by the whole process; it is restored in finally even
            // when the scene run throws.
            string previous = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try { return PlayerRun.Scene("basicpianoroll", fields, commands); }
            finally { Directory.SetCurrentDirectory(previous); }
        }

        /// <summary>
        /// Picks the n-th status line, counting from 0, and drops its leading "=&gt; " (3
        /// characters) before parsing; fewer than n + 1 status lines make ElementAt throw.
        /// </summary>
        private static JObject Engine(string output, int n)
        {
            return JObject.Parse(output.Split('\n').Where(line => line.StartsWith("=> {\"initialized\"")).ElementAt(n).Substring(3));
        }

        /// <summary>Scheduled notes per native track: "track:count ...".</summary>
        private static string Tracks(JObject status)
        {
            // Groups scheduled notes by track and sorts by track number; eight notes on track 1
            // and one on track 2 give "1:8 2:1".
            return string.Join(" ", status["scheduledNotes"].GroupBy(n => (int)n["track"]).OrderBy(g => g.Key).Select(g => g.Key + ":" + g.Count()));
        }

        /// <summary>"track file format" of a track's instrument in the engine, or null.</summary>
        private static string Instrument(JObject status, int track)
        {
            // Entries are matched by track number, and only the file name of path is kept.
            JToken t = status["trackInstruments"].FirstOrDefault(i => (int)i["track"] == track);
            return t == null ? null : track + " " + Path.GetFileName((string)t["path"]) + " " + t["format"];
        }

        private static string After(string output, string command, int n = 0)
        {
            // Finds the n-th run of "> command", counting from 0, each search starting one past
            // the last match; the result runs from that command line to the next line starting
            // with "> ", or to the end.
            int at = -1;
            for (int i = 0; i <= n; i++) at = output.IndexOf("> " + command, at + 1, System.StringComparison.Ordinal);
            int end = output.IndexOf("\n> ", at + 1, System.StringComparison.Ordinal);
            return output.Substring(at, (end < 0 ? output.Length : end) - at);
        }

        /// <summary>The values shown after "[PREFIX...]LABEL: ", joined with '|'.</summary>
        private static string Values(string text, string label, string prefix = "")
        {
            // The pattern is prefix, any non-space characters, then label and ": ", and the
            // captured value is the rest of that line, since . stops at a newline; with prefix
            // "Category_" and label "/Text", a line "Category_0/Text: - Drums (1)" yields "- Drums
            // (1)".
            return string.Join("|", Regex.Matches(text, prefix + "[^ ]*" + label + ": (.*)").Select(m => m.Groups[1].Value));
        }
    }
}
