/*
 * Downloads the update from the configured address into the temp folder, resuming a partial file
 * left by an earlier run, and shows progress in the progress bar. Once the download is complete,
 * it hashes the file with SHA-256 and starts it as setup only if the hash matches the configured
 * value, then waits for the setup to exit. Failures are logged and shown in message boxes.
 * Whatever the result, the window then asks the App to open the browser and closes itself.
 */
using HttpClientProgress;

using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;

namespace anonymer.update
{
    /// <summary>
    /// Update-Dialog: laedt das Update (UpdateUrl aus App.config), fuehrt das Setup aus, wenn es UpdateSha256 entspricht,
    /// und oeffnet danach den Browser (App.BackendRunningOpenBrowser).
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly Logger logger = new Logger();

        public MainWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This default outcome is kept when UpdateUrl is invalid, and the check at the end
            // then picks the message from it.
            DownloadOutcome outcome = new DownloadOutcome();
            // A missing setting yields null, which Uri.TryCreate rejects, so that case also goes
            // to the else branch.
            if (Uri.TryCreate(ConfigurationManager.AppSettings["UpdateUrl"], UriKind.Absolute, out Uri updateUri))
            {
                // Teil-Download eines frueheren Starts im Temp-Ordner wird fortgesetzt
                string setupPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(updateUri.LocalPath));
                // Example: 1000 bytes left over from an earlier run give resumeFrom 1000. No file
                // gives 0, which means a full download.
                long resumeFrom = File.Exists(setupPath) ? new FileInfo(setupPath).Length : 0;
                using (HttpClient client = new HttpClient())
                {
                    // The Progress is created on the UI thread and captures its synchronization
                    // context, so the callback may set the progress bar directly.
                    outcome = await client.DownloadDataAsync(updateUri.AbsoluteUri, setupPath, resumeFrom,
                        new Progress<float>(percent => DownloadProgress.Value = percent));
                }

                if (outcome.Complete)
                {
                    // Setup nur ausfuehren, wenn seine SHA-256-Pruefsumme der Einstellung 'UpdateSha256' entspricht
                    string hash;
                    // The file on disk is hashed, including any resumed part. Convert.ToHexString
                    // returns uppercase hex, which is why the comparison ignores case.
                    using (FileStream file = File.OpenRead(setupPath))
                        hash = Convert.ToHexString(await SHA256.HashDataAsync(file));
                    // A missing UpdateSha256 setting gives null, which never equals the hash, so
                    // nothing runs without a configured checksum.
                    if (!hash.Equals(ConfigurationManager.AppSettings["UpdateSha256"]?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        logger.LogError($"Update '{setupPath}' wird nicht ausgeführt: SHA-256 {hash} entspricht nicht der Einstellung 'UpdateSha256'");
                        // Complete is true here, so the download message below is skipped, but the
                        // browser still opens.
                        MessageBox.Show("Das Update ist beschädigt oder nicht freigegeben und wird nicht ausgeführt.",
                            App.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        string size = HttpClientProgressExtensions.FormatSize(outcome.BytesOnDisk);
                        StatusText.Text = $"Update geladen ({size}). Setup wird ausgeführt...";
                        logger.LogInfo($"Update geladen: '{setupPath}' ({size}) - Setup wird gestartet");
                        try
                        {
                            // UseShellExecute lets the shell start the file, including any
                            // elevation prompt. Process.Start can return null, and then the wait
                            // is skipped.
                            using (Process setup = Process.Start(new ProcessStartInfo { FileName = setupPath, UseShellExecute = true }))
                            {
                                if (setup != null)
                                    await setup.WaitForExitAsync();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A start failure, such as a cancelled elevation prompt, is only
                            // logged, and the browser is still opened.
                            logger.LogError($"Setup konnte nicht gestartet werden ('{setupPath}'): {ex.Message}");
                        }
                    }
                }
            }
            else
            {
                logger.LogError("Einstellung 'UpdateUrl' fehlt oder ist ungültig (App.config)");
            }

            if (!outcome.Complete)
            {
                // A null Status means no HTTP response arrived. Otherwise the numeric code is
                // shown, for example 404.
                MessageBox.Show(outcome.Status == null
                        ? "Der Update-Server ist nicht erreichbar."
                        : $"Das Update konnte nicht geladen werden (Status {(int)outcome.Status}).",
                    App.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            ((App)Application.Current).BackendRunningOpenBrowser();
            Close();
        }

        private void ActivateHttps_Click(object sender, RoutedEventArgs e)
        {
            CertificateHelper.ResetDeclinedFlag();
        }
    }
}
