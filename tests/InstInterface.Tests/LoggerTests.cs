/*
 * Checks the log line format: status, padded process id and one line per message.
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstInterface.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WritesOneLinePerMessageWithStatusAndDashes()
        {
            string path = Path.GetTempFileName();
            Logger.LogPath = path;
            Logger.ProcessId = 42;
            // Both kinds of line break become dashes, keeping one line per message; the process id
            // is padded to five digits, so 42 prints as 00042.
            Logger.WriteW("first\r\nsecond\nthird");
            Logger.Write("plain");
            string[] lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("/00042/Warning/first-second-third", lines[0]);
            Assert.EndsWith("/00042/Message/plain", lines[1]);
            File.Delete(path);
        }
    }
}
