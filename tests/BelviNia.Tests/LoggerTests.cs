/*
 * Checks Logger's level filter and LoggerWriter's size cap. The second test writes 400 lines of
 * about 60 characters, roughly 24,000 in all, and expects the kept text to be at most 16384
 * characters, to start on a whole line and to end with the last line.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BelviNia.Tests
{
    [Collection(UiCollection.Name)]
    public class LoggerTests
    {
        [Fact]
        public void LevelFilterPassesLevelsAtOrBelowErrorLevel()
        {
            var output = new StringWriter();
            var errors = new StringWriter();
            var logger = new Logger(output) { ErrorLevel = Logger.ERRORLEVEL.WARNING, Err = errors };

            logger.LogDebug("debug {0}", 1);
            logger.LogInfo("info {0}", 2);
            logger.LogWarning("warning {0}", 3);
            logger.LogError("error {0}", 4);

            Assert.Equal(new[] { "warning 3", "error 4" }, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            // The error line is expected to end with the message after some prefix, and Err gets
            // only the error, not the warning.
            Assert.EndsWith(" error 4" + Environment.NewLine, errors.ToString());
            Assert.DoesNotContain("warning", errors.ToString());
        }

        [Fact]
        public void LoggerWriterTrimsToWholeLines()
        {
            var writer = new LoggerWriter();
            var logger = new Logger(writer);
            string lastLine = null;
            writer.OnDataChanged += (sender, line) => lastLine = line;

            for (int i = 0; i < 400; i++)
                logger.LogInfo("line {0} {1}", i, new string('x', 50));

            string text = writer.ToString();
            Assert.True(text.Length <= 16384);
            Assert.StartsWith("line ", text);
            Assert.EndsWith("line 399 " + new string('x', 50) + Environment.NewLine, text);
            // The event's line ends in a literal "\r\n", while the text above is checked with
            // Environment.NewLine.
            Assert.Equal("line 399 " + new string('x', 50) + "\r\n", lastLine);
        }
    }
}
