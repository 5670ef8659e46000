using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace iboxConsole.Tests
{
    // Runs the built iboxConsole as its own process, as a cash register in Russia does, with a temp folder of the test's own
    public abstract class ConsoleRun
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, shared by
        /// all runs within that test.
        /// </summary>
        private readonly string tempDir = Directory.CreateTempSubdirectory("iboxConsole.Tests").FullName;

        // What the customer display wrote in the last run
        protected string display;

        protected string[] run(string commands)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "iboxConsole"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (commands != null)
                start.ArgumentList.Add(commands);
            // On Unix, Path.GetTempPath reads TMPDIR, so the stored transactions persist from run
            // to run within one test and never leak into another test.
            start.Environment["TMPDIR"] = tempDir;
            // The slip assertions expect Russian number formatting, with 100.10 shown as 100,10.
            start.Environment["LANG"] = "ru_RU.UTF-8";

            using (var process = Process.Start(start))
            {
                // Both streams are drained at once so a full pipe on either cannot block the child
                // process.
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                Assert.True(Task.WaitAll(new Task[] { output, errors }, TimeSpan.FromSeconds(400)), "the run's output did not end");
                display = errors.Result;
                return output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
        }

        protected static string value(string[] lines, string name)
        {
            // Exactly one line must carry the name; "ibox_X:abc" with name "ibox_X" gives "abc".
            return Assert.Single(lines, line => line.StartsWith(name + ":")).Substring(name.Length + 1);
        }
    }
}
