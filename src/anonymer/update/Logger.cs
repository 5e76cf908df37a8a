/*
 * Appends timestamped lines to one log file in the machine-wide application data folder, or in a
 * folder under the user's documents if that folder or file can't be created. Every write goes
 * through LogMessage, which appends UTF-8 text while holding a shared lock. The level helpers and
 * the exception formatter build their text and then pass it to LogMessage. The caller must call
 * checkLogFileDate to roll the log over. When the file was last written on an earlier day, it
 * becomes a dated archive, and archives more than 30 days old are deleted.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Linq;

namespace anonymer.update
{
    internal class Logger
    {
        /// <summary>
        /// Set here but not read again; the other methods rebuild the path from logFolderPath and
        /// logName.
        /// </summary>
        private string logFilePath;
        private string logFolderPath;
        private readonly string logName = "anonymer.update.log";
        /// <summary>
        /// Archives whose file-name date is earlier than this many days before now are deleted by
        /// CleanupOldLogs.
        /// </summary>
        private readonly int maxArchiveDays = 30;
        /// <summary>
        /// Serializes appends and archive moves within this process; the lock is reentrant, so the
        /// LogMessage call made while archiving doesn't deadlock.
        /// </summary>
        private readonly object fileLock = new object();

        public Logger()
        {
            logFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                            + "\\ExampleVendor\\ExampleApp\\logs";
            try
            {
                if (!Directory.Exists(logFolderPath))
                {
                    Directory.CreateDirectory(logFolderPath);
                }
                logFilePath = Path.Combine(logFolderPath, logName);

                if (!File.Exists(logFilePath))
                {
                    // File.Create returns an open stream; disposing it releases the handle so
                    // later appends can open the file.
                    File.Create(logFilePath).Dispose();
                }
            }
            catch (Exception)
            {
                // The fallback folder isn't created here; LogMessage creates it on the first
                // write.
                logFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\exampleapp";
                logFilePath = Path.Combine(logFolderPath, logName);
            }
        }

        public void checkLogFileDate()
        {
            try
            {
                string currentLogPath = Path.Combine(logFolderPath, logName);

                if (!File.Exists(currentLogPath))
                    return;

                DateTime lastModified = File.GetLastWriteTime(currentLogPath);

                // Only calendar dates are compared, so a file last written at 23:59 yesterday is
                // archived at 00:01 today, while one written earlier today is left alone.
                if (lastModified.Date != DateTime.Now.Date)
                {
                    ArchiveLogFile(currentLogPath, lastModified);
                    // Old archives are pruned only when a day change triggers a rollover.
                    CleanupOldLogs();
                }
            }
            catch (Exception)
            {
            }
        }

        public void LogMessage(string message, bool withTime = true)
        {
            try
            {
                if (!Directory.Exists(logFolderPath))
                {
                    Directory.CreateDirectory(logFolderPath);
                }

                string logEntry = (withTime ? $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} " : "") + message + Environment.NewLine;

                lock (fileLock)
                {
                    File.AppendAllText(Path.Combine(logFolderPath, logName), logEntry, Encoding.UTF8);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The parameter hides the field of the same name. The archive is named from logName's base
        /// name and extension with the date between them, giving anonymer.update.yyyy-MM-dd.log.
        /// </summary>
        private void ArchiveLogFile(string logFilePath, DateTime lastModified)
        {
            lock (fileLock)
            {
                try
                {
                    string dateStr = lastModified.ToString("yyyy-MM-dd");
                    string baseName = Path.GetFileNameWithoutExtension(logName);
                    string extension = Path.GetExtension(logName);
                    string archiveName = $"{baseName}.{dateStr}{extension}";
                    string archivePath = Path.Combine(logFolderPath, archiveName);

                    // If an archive for that date already exists, the current contents are
                    // appended to it and the current file is deleted; otherwise the current file
                    // is renamed.
                    if (File.Exists(archivePath))
                    {
                        using (FileStream sourceStream = File.OpenRead(logFilePath))
                        using (FileStream destinationStream = File.Open(archivePath, FileMode.Append))
                        {
                            sourceStream.CopyTo(destinationStream);
                        }
                        File.Delete(logFilePath);
                    }
                    else
                    {
                        File.Move(logFilePath, archivePath);
                    }

                    // Leaves an empty current file behind so the next append starts a fresh day.
                    File.WriteAllText(logFilePath, string.Empty, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Even when archiving fails, the current file is emptied and the warning
                        // becomes its first entry.
                        File.WriteAllText(logFilePath, string.Empty, Encoding.UTF8);
                        LogMessage("Warning: Could not archive log file: " + ex.Message, true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void CleanupOldLogs()
        {
            try
            {
                if (!Directory.Exists(logFolderPath))
                    return;

                string baseName = Path.GetFileNameWithoutExtension(logName);
                string extension = Path.GetExtension(logName);

                // The wildcard only narrows the listing; IsArchivedLogFile keeps just the names
                // whose middle part is a valid date.
                var allFiles = Directory.GetFiles(logFolderPath, $"{baseName}.*{extension}")
                    .Where(f => IsArchivedLogFile(f))
                    .ToList();

                // The cutoff keeps the current time of day, while archive dates fall at midnight.
                // For example, at 10:00 on the 31st the cutoff is 10:00 on the 1st, so an archive
                // dated the 1st is deleted.
                DateTime cutoffDate = DateTime.Now.AddDays(-maxArchiveDays);

                foreach (string file in allFiles)
                {
                    try
                    {
                        // A name that can't be parsed yields DateTime.MinValue, which is earlier
                        // than any cutoff.
                        DateTime fileDate = ExtractDateFromLogFileName(Path.GetFileName(file));
                        if (fileDate < cutoffDate)
                        {
                            File.Delete(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage("Warning: Could not delete old log file '" + file + "': " + ex.Message, true);
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("Warning: CleanupOldLogs failed: " + ex.Message, true);
            }
        }

        private bool IsArchivedLogFile(string fileName)
        {
            try
            {
                fileName = Path.GetFileName(fileName);
                string baseName = Path.GetFileNameWithoutExtension(logName) + ".";
                string extension = Path.GetExtension(logName);

                // The prefix includes the trailing dot, so the current log file itself,
                // anonymer.update.log, is never treated as an archive.
                if (!fileName.StartsWith(baseName) || !fileName.EndsWith(extension))
                    return false;

                // Takes the text between the prefix and the extension, which must be exactly
                // yyyy-MM-dd.
                string datePart = fileName.Substring(baseName.Length, fileName.Length - baseName.Length - extension.Length);
                return DateTime.TryParseExact(datePart, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
            }
            catch
            {
                return false;
            }
        }

        private DateTime ExtractDateFromLogFileName(string fileName)
        {
            try
            {
                string baseName = Path.GetFileNameWithoutExtension(logName) + ".";
                string extension = Path.GetExtension(logName);

                string datePart = fileName.Substring(baseName.Length, fileName.Length - baseName.Length - extension.Length);
                return DateTime.ParseExact(datePart, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Writes a header naming the caller, then any infos lines followed by a blank line, then
        /// one line per exception along the InnerException chain. At most depth exceptions are
        /// written, so the default of 3 gives the outer exception and two inner levels.
        /// </summary>
        public void logException(Exception exception, string callerName, string infos = "", int depth = 3)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Error in [{callerName}] Exception occurred:");

            if (!string.IsNullOrWhiteSpace(infos))
            {
                foreach (var line in infos.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
                {
                    sb.AppendLine(line);
                }
                sb.AppendLine();
            }

            var currentException = exception;
            for (int level = 0; currentException != null && level < depth; currentException = currentException.InnerException, level++)
            {
                string indent = level > 0 ? $"  InnerException [{level}]: " : "  ";
                sb.AppendLine($"{indent}{currentException.GetType().Name}: {currentException.Message}");
            }

            // Trailing newlines are trimmed because LogMessage appends its own line break.
            string output = sb.ToString().TrimEnd('\r', '\n');
            LogMessage(output, true);
        }

        public void LogError(string message)
        {
            // The level helpers only add a tag prefix; all of them are timestamped.
            LogMessage("[ERROR] : " + message, true);
        }

        public void LogWarning(string message)
        {
            LogMessage("[WARNING] : " + message, true);
        }

        public void LogInfo(string message)
        {
            LogMessage("[INFO] : " + message, true);
        }
    }
}
