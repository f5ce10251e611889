using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AsyncLogging;
using Options;
using TestConfigLoader;
using Xunit;

namespace CalleVia.Tests
{
    public class AsyncLoggerTests
    {
        [Fact]
        public void AnEntryWithItsExceptionIsInTheLogFileOnceShutdownReturns()
        {
            string entry = "entry " + Guid.NewGuid().ToString("N");
            string failure = "failure " + Guid.NewGuid().ToString("N");
            AsyncLogger.GetInstance().Log(entry, OptionState.Error, new InvalidOperationException(failure));
            AsyncLogger.GetInstance().Shutdown();

            string[] lines = File.ReadAllLines(ConfigLoader.GetTertiaryDataRoot());
            Regex timePrefix = new Regex(@"^\d{4}/\d{2}/\d{2} \d{1,2}:\d{2}:\d{2}");
            string logged = lines.Single(line => line.EndsWith(entry, StringComparison.Ordinal));
            Assert.Matches(timePrefix, logged);
            Assert.Contains("[ERROR]", logged);
            Assert.Matches(timePrefix, lines.Single(line => line.EndsWith(failure, StringComparison.Ordinal)));
        }
    }
}
