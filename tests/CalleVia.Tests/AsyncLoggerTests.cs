/*
 * Logs three entries: one under the error level with an exception, one from a source, and one with
 * no level. It waits for the logger to shut down, then reads the log file back and checks each
 * entry's line, time prefix and tag.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AsyncLogging;
using Options;
using TestConfigLoader;
using Xunit;

namespace CalleVia.Tests
{
    public class AsyncLoggerTests
    {
        // The logger is one per process, so one test covers it.
        [Fact]
        public void EntriesUnderALevelAndASourceAreInTheLogFileOnceShutdownReturns()
        {
            // A fresh GUID in each text makes the line it ends unique, even in a log file that
            // holds earlier runs.
            string entry = "entry " + Guid.NewGuid().ToString("N");
            string failure = "failure " + Guid.NewGuid().ToString("N");
            string fromSource = "from the window " + Guid.NewGuid().ToString("N");
            string last = "last " + Guid.NewGuid().ToString("N");
            AsyncLogger.GetInstance().Log(entry, OptionState.Error, new InvalidOperationException(failure));
            AsyncLogger.GetInstance().Log(fromSource, OptionState.Main, null);
            AsyncLogger.GetInstance().Log(last, OptionState.None, null);
            // Shutdown runs on a pool task, so a hang fails the test after ten seconds instead of
            // blocking it, and the file is read only after it returns.
            Assert.True(Task.Run(() => AsyncLogger.GetInstance().Shutdown()).Wait(TimeSpan.FromSeconds(10)));

            string[] lines = File.ReadAllLines(ConfigLoader.GetTertiaryDataRoot());
            Regex timePrefix = new Regex(@"^\d{4}/\d{2}/\d{2} \d{1,2}:\d{2}:\d{2}");
            string logged = lines.Single(line => line.EndsWith(entry, StringComparison.Ordinal));
            Assert.Matches(timePrefix, logged);
            Assert.Contains("[ERROR]", logged);
            // The exception's message ends a line of its own, which also carries the time prefix.
            Assert.Matches(timePrefix, lines.Single(line => line.EndsWith(failure, StringComparison.Ordinal)));
            Assert.Contains("[Main]", lines.Single(line => line.EndsWith(fromSource, StringComparison.Ordinal)));
            Assert.Single(lines, line => line.EndsWith(last, StringComparison.Ordinal));
        }
    }
}
