/*
 * Checks the Logger's daily rotation in a private temp folder, which is injected through
 * reflection on the private field logFolderPath. A log written today stays in place. Once its last
 * write time is yesterday, the log is archived under yesterday's date and left empty. An archive
 * 31 days old is deleted, while one 29 days old is kept.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace anonymer.update.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogOfEarlierDayIsArchivedAndOldArchivesDeleted()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var logger = new Logger();
            // The reflection depends on the field name, so renaming logFolderPath breaks this
            // test.
            typeof(Logger).GetField("logFolderPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(logger, folder);
            string log = Path.Combine(folder, "anonymer.update.log");
            string ArchiveOf(DateTime day) => Path.Combine(folder, $"anonymer.update.{day:yyyy-MM-dd}.log");
            DateTime yesterday = DateTime.Now.AddDays(-1);
            File.WriteAllText(ArchiveOf(DateTime.Now.AddDays(-31)), "alt");
            File.WriteAllText(ArchiveOf(DateTime.Now.AddDays(-29)), "jung");
            File.WriteAllText(log, "gestern");

            logger.checkLogFileDate(); // heute geschrieben: bleibt
            Assert.Equal("gestern", File.ReadAllText(log));

            // Only the last write time is changed, so the file's date decides the archiving, not
            // its content.
            File.SetLastWriteTime(log, yesterday);
            logger.checkLogFileDate();

            Assert.Equal("gestern", File.ReadAllText(ArchiveOf(yesterday)));
            Assert.Equal("", File.ReadAllText(log));
            Assert.False(File.Exists(ArchiveOf(DateTime.Now.AddDays(-31))));
            Assert.True(File.Exists(ArchiveOf(DateTime.Now.AddDays(-29))));
            Directory.Delete(folder, true);
        }
    }
}
