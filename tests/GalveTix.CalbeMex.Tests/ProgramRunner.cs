/*
 * Gives each test a new temporary folder and writes and reads files in it. It runs the built
 * program under mono with that folder as the working directory, so relative file names in the
 * arguments and the log the program writes resolve there. Dispose removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using GalveTix.CalbeMex;

namespace GalveTix.CalbeMex.Tests
{
    /// <summary>
    /// Runs the built program under Mono in a folder of the test's own, as its users run it.
    /// </summary>
    public sealed class ProgramRunner : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "calbemex-" + Guid.NewGuid().ToString("N"));

        public ProgramRunner()
        {
            Directory.CreateDirectory(Folder);
        }

        public string Write(string fileName, string text)
        {
            File.WriteAllText(Path.Combine(Folder, fileName), text);
            return fileName;
        }

        public string Read(string fileName)
        {
            return File.ReadAllText(Path.Combine(Folder, fileName));
        }

        public int Run(string arguments, out string output)
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(DatabaseUpdater).Assembly.Location + "\" " + arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to its end,
                // so a full pipe cannot stall the child. The result is all of stdout followed by
                // all of stderr, not interleaved.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            // An IOException, such as one from a file still held open, leaves the folder behind
            // instead of failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
