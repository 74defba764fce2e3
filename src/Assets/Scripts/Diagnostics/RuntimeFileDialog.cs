using System;
using System.IO;

namespace DAWCito.Diagnostics
{
    /// <summary>
    /// Runtime file dialogs. There is no OS file dialog here: a dialog asks on the console that runs the program
    /// (in the player, the line after the command that opened it). It prints its title and folder (and the default
    /// name), then reads one line: a path, taken in the folder when relative. An empty line cancels an open dialog
    /// and takes the default name in a save dialog. Each returns the chosen path, or empty; LastError says why when
    /// it is not a plain cancel.
    /// </summary>
    public static class RuntimeFileDialog
    {
        public static string LastError { get; private set; } = string.Empty;

        public static string OpenInstrumentFile(string title, string initialDirectory)
        {
            return Open(title, initialDirectory, "a WAV, SF2, SFZ or PAT instrument");
        }

        public static string OpenMidiFile(string title, string initialDirectory)
        {
            return Open(title, initialDirectory, "a MIDI file (.mid)");
        }

        public static string OpenAudioFile(string title, string initialDirectory)
        {
            return Open(title, initialDirectory, "an audio file (.wav)");
        }

        public static string OpenProjectFile(string title, string initialDirectory)
        {
            return Open(title, initialDirectory, "a DAWCito project (.dawcito)");
        }

        public static string SaveMidiFile(string title, string initialDirectory, string defaultFileName)
        {
            // A cancel, an ended input or a bad path gives null here, and the caller gets empty
            // instead.
            return Ask(title, initialDirectory, defaultFileName) ?? string.Empty;
        }

        public static string SaveWavFile(string title, string initialDirectory, string defaultFileName)
        {
            return Ask(title, initialDirectory, defaultFileName) ?? string.Empty;
        }

        public static string SaveProjectFile(string title, string initialDirectory, string defaultFileName)
        {
            return Ask(title, initialDirectory, defaultFileName) ?? string.Empty;
        }

        private static string Open(string title, string initialDirectory, string kind)
        {
            string path = Ask(title + " - open " + kind, initialDirectory, null);
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            // Only open dialogs require the file to exist. A save dialog returns a path that may
            // not exist yet.
            if (!File.Exists(path))
            {
                LastError = "File not found: " + path;
                return string.Empty;
            }

            return path;
        }

        private static string Ask(string title, string initialDirectory, string defaultFileName)
        {
            // Cleared first, so after a plain cancel LastError is empty, not left over from an
            // earlier dialog.
            LastError = string.Empty;
            string folder = string.IsNullOrWhiteSpace(initialDirectory) ? Directory.GetCurrentDirectory() : initialDirectory;
            Console.WriteLine("[" + title + "] folder: " + folder + (defaultFileName != null ? " | name: " + defaultFileName : string.Empty));
            Console.WriteLine(defaultFileName == null ? "Path (an empty line cancels):" : "Path (an empty line takes the name):");
            string line = Console.In.ReadLine();
            // ReadLine gives null once the console input has ended. LastError is set so this is
            // not mistaken for a cancel.
            if (line == null)
            {
                LastError = "The dialog got no answer: its input ended.";
                return null;
            }

            // A line of only spaces counts as empty.
            line = line.Trim();
            if (line.Length == 0)
            {
                if (defaultFileName == null)
                {
                    return null;
                }

                line = defaultFileName;
            }

            try
            {
                // A rooted path replaces the folder: with folder /home/u, "a.mid" gives
                // /home/u/a.mid, but "/tmp/a.mid" stays /tmp/a.mid. GetFullPath also resolves
                // "..".
                return Path.GetFullPath(Path.Combine(folder, line));
            }
            catch (Exception exception)
            {
                LastError = "Not a valid path: " + line + " (" + exception.Message + ")";
                return null;
            }
        }
    }
}
