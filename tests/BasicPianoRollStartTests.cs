/*
 * Checks that the boot scene hands over to basicpianoroll, and that startup loads a default
 * instrument and MIDI file given as player arguments, or builds a fallback clip when none are
 * given. The MIDI input is built in memory by Midi.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DAWCito.Tests
{
    public class BasicPianoRollStartTests
    {
        [Fact]
        public void BootHandsOverAndStartLoadsTheDefaultInstrumentAndMidiOrTheFallbackClip()
        {
            string folder = PlayerRun.NewFolder();
            string wav = PlayerRun.WriteWav(Path.Combine(folder, "piano.wav"), 0.1);
            string mid = Path.Combine(folder, "three.mid");
            File.WriteAllBytes(mid, Midi());

            // The three 0.1 s phases end well inside the 1.5 s wait, so the piano roll scene has
            // loaded before the later commands run.
            string output = PlayerRun.Scene("boot", new[] { "fadeInSeconds=0.1", "holdSeconds=0.1", "fadeOutSeconds=0.1", "defaultInstrumentPath=" + wav, "defaultMidiPath=" + mid },
                "wait 1.5", "slide GridVerticalScroll 0.55", "show NoteLayer", "show StatusText", "show LogText");
            // Assertions look only at output after the piano roll scene loaded. The log checks
            // look only at the final show LogText.
            string scene = output.Substring(output.IndexOf("Scene 'basicpianoroll' loaded"));
            string log = scene.Substring(scene.IndexOf("> show LogText"));
            Assert.Contains("basicpianoroll2 listo.", log);
            Assert.Contains("InitEngine OK.", log);
            Assert.Contains("Instrument assigned to layer: Layer 1 -> piano.wav", log);
            Assert.Contains("MIDI loaded in Layer 1: three.mid / notes: 3.", log);
            Assert.Contains("NoteLayer/Note_1_1/Label: D4", scene);
            Assert.Contains("NoteLayer/Note_1_3/Label: A4", scene);
            Assert.Contains("Driver: WASAPI Shared | Device: ", scene);
            // BPM 100 comes from the MIDI file's tempo, and a buffer of 480 samples is 10 ms at
            // 48000 Hz.
            Assert.Contains("BPM: 100 | Latency: 10 ms | Buffer: 480 (10 ms) | SR: 48000", scene);
            Assert.Contains("Instrument: WAV piano.wav", scene);

            // With no default paths given, the scene creates its fallback clip, which has 8 notes
            // on layer 1.
            output = PlayerRun.Scene("basicpianoroll", new string[0], "slide GridVerticalScroll 0.55", "show NoteLayer", "show LogText",
                "pointer enter Quant", "show Tooltip");
            Assert.Contains("Fallback MIDI creado en Layer 1.", output);
            Assert.Contains("Tooltip: Snap selected notes to the current grid.", output);
            Assert.Equal(8, output.Split('\n').Count(line => line.Contains("/NoteLayer/Note_1_")));
        }

        /// <summary>A format-0 MIDI file at 100 BPM with D4, F4 and A4, a quarter note each.</summary>
        private static byte[] Midi()
        {
            byte[] events =
            {
                0x00, 0xFF, 0x51, 0x03, 0x09, 0x27, 0xC0,
                0x00, 0x90, 62, 90, 0x83, 0x60, 0x80, 62, 0,
                0x00, 0x90, 65, 90, 0x83, 0x60, 0x80, 65, 0,
                0x00, 0x90, 69, 90, 0x83, 0x60, 0x80, 69, 0,
                0x00, 0xFF, 0x2F, 0x00
            };
            // The track length is set from the single last byte, so the event list must stay under
            // 256 bytes.
            byte[] header = { (byte)'M', (byte)'T', (byte)'h', (byte)'d', 0, 0, 0, 6, 0, 0, 0, 1, 0x01, 0xE0, (byte)'M', (byte)'T', (byte)'r', (byte)'k', 0, 0, 0, (byte)events.Length };
            return header.Concat(events).ToArray();
        }
    }
}
