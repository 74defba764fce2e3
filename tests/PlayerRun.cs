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
            lines.CompleteAdding();
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                new DAWCito.Player.Player(lines, fields).Run(scene);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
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
