using System;
using System.Diagnostics;
using System.IO;

namespace LastReliquary.Tests
{
    /// <summary>
    /// Plays the game as README's start command does: the host program in its own process, fed a
    /// script of commands, with a temporary data folder of its own.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        public string DataHome { get; } = Path.Combine(Path.GetTempPath(), "reliquary-test-" + Guid.NewGuid().ToString("N"));
        public string SaveFolder => Path.Combine(DataHome, "The Last Reliquary");

        /// <summary>The save file of a local slot, numbered from 1.</summary>
        public string SlotFile(int slot = 1) => Path.Combine(SaveFolder, "last-reliquary-save-" + slot + ".json");

        public GameHost() { Directory.CreateDirectory(SaveFolder); }

        /// <summary>Runs one session of the host on the script; returns what it printed.</summary>
        public string Play(params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Player.dll") + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            start.Environment["XDG_DATA_HOME"] = DataHome;
            // With no Documents folder in HOME, the game keeps its saves in the data folder too.
            start.Environment["HOME"] = DataHome;
            using (var process = Process.Start(start))
            {
                var errors = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(string.Join("\n", commands) + "\n");
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(120000)) process.Kill(true);
                Errors = errors.Result;
                return output;
            }
        }

        /// <summary>What the last session wrote to standard error (the game's log).</summary>
        public string Errors { get; private set; }

        public void Dispose()
        {
            try { Directory.Delete(DataHome, true); } catch (IOException) { }
        }
    }
}
