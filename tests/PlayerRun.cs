using System;
using System.Collections.Concurrent;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DAWCito.Tests
{
    /// <summary>Runs a scene through the player with a script of commands, in a fresh data folder, and returns what it printed.</summary>
    public static class PlayerRun
    {
        public static string Scene(string scene, string[] fields, params string[] commands)
        {
            BlockingCollection<string> lines = new BlockingCollection<string>();
            foreach (string command in commands) lines.Add(command);
            lines.Add("quit");
            // "quit" is always the last command, and completing the collection lets a read past it
            // end rather than block forever.
            lines.CompleteAdding();
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console.Out is process-wide, so this capture relies on the assembly turning off
            // parallel test runs.
            Console.SetOut(output);
            try
            {
                new DAWCito.Player.Player(lines, fields).Run(scene);
            }
            finally
            {
                // Restored even when Run throws, so later tests do not print into this writer.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>How many times a part stands in a text.</summary>
        public static int Count(string text, string part)
        {
            // For example, "abab" and "ab" give (4 - 0) / 2 = 2. An empty part throws.
            return (text.Length - text.Replace(part, string.Empty).Length) / part.Length;
        }

        /// <summary>Writes a 16-bit stereo PCM WAV of a sine tone.</summary>
        public static string WriteWav(string path, double seconds, int sampleRate = 48000)
        {
            int frames = (int)(seconds * sampleRate);
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                // Each frame is 4 bytes (2 channels × 16 bits), so 1 s at 48000 Hz gives 192000
                // data bytes and a RIFF size of 192036.
                writer.Write(36 + frames * 4);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)2);
                writer.Write(sampleRate);
                writer.Write(sampleRate * 4);
                writer.Write((short)4);
                writer.Write((short)16);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                writer.Write(frames * 4);
                for (int i = 0; i < frames; i++)
                {
                    // A 440 Hz tone at amplitude 8000 stays well inside the short range.
                    short value = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / sampleRate));
                    writer.Write(value);
                    writer.Write(value);
                }
            }
            return path;
        }

        /// <summary>A new empty folder, also used as $XDG_CONFIG_HOME so that persistentDataPath lies inside it.</summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dawcito-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            return folder;
        }
    }
}
