using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;

namespace anonymer.update
{


    public partial class App : Application
    {
        public const string AppName = "JURA KI Assistent";
        public const string AppUserModelId = "Jaldelia.JURAKIAssistent.Updater";
        private static Mutex? _mutex;
        private const string MutexBaseName = "AnonymerUpdateSingleInstance";

        /// <summary>
        /// true, wenn der Updater aus dem Forge-Protokoll-Aufruf (jura-ki-assistent-backend://restart/)
        /// gestartet wurde. In diesem Fall ist der Backend-Relaunch bereits unterwegs – es wird KEIN
        /// zweiter Browser-Tab geoeffnet (der bestehende Tab verbindet sich mit dem neuen Backend
        /// automatisch neu).
        /// </summary>
        public static bool SuppressBrowserOpen = false;

        /// <summary>
        /// URL-Protokoll für den Backend-Restart. Chromium öffnet diese URL aus dem JURA-Forge-Browser
        /// heraus – der Updater registriert sich dafür beim Start selbst (HKCU, kein Admin nötig).
        /// </summary>
        public const string RestartProtocolUrl = "jura-ki-assistent-backend://restart/";

        [DllImport("shell32.dll", SetLastError = true)]
        private static extern void SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string AppID);

        Logger logger = new Logger();

        protected override void OnStartup(StartupEventArgs e)
        {
            // This must run before any window is shown, because the taskbar identity applies from
            // then on.
            SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            logger.checkLogFileDate();

            // Protocol registration and URL handling happen only when SystemInformation reports a
            // terminal server session. Other starts go straight to the mutex check.
            if (System.Windows.Forms.SystemInformation.TerminalServerSession)
            {
                // Protokoll IMMER (re-)registrieren – unter HKCU (kein Admin) und idempotent.
                RegisterBackendProtocol();

                // Protokoll-Aufruf aus dem Forge-Browser: den Befehl auswerten. Unbekannter
                // Befehl → Updater beendet sich nach Protokollierung.
                if (e.Args.Length > 0 &&
                    e.Args[0].StartsWith("jura-ki-assistent-backend://", StringComparison.OrdinalIgnoreCase))
                {
                    string url = e.Args[0];
                    // This strips the scheme and the surrounding slashes and lowercases the rest,
                    // so "RESTART/", "restart/" and "restart" all yield "restart".
                    string cmd = url.Substring("jura-ki-assistent-backend://".Length).Trim('/').ToLowerInvariant();
                    Process me = Process.GetCurrentProcess();
                    logger.LogInfo($"Protokoll-Aufruf empfangen | URL='{url}' | Befehl='{cmd}' | " +
                        $"alleArgs='{string.Join(" ", e.Args)}' | Benutzer='{Environment.UserName}' | " +
                        $"SessionId={me.SessionId} | TerminalServer=true | PID={me.Id} | Updater='{me.MainModule?.FileName}'");

                    if (cmd != "restart")
                    {
                        logger.LogWarning($"Unbekannter Protokoll-Befehl '{cmd}' (URL='{url}') - wird ignoriert, Updater beendet sich.");
                        Shutdown();
                        return;
                    }

                    // Beabsichtigter Restart: KEIN separater Exit-Pfad mehr – der NORMALE
                    // (abgesicherte) Startablauf läuft unten 1:1 weiter.
                    logger.LogInfo("Protokoll-Befehl 'restart' akzeptiert - normaler (abgesicherter) Startablauf wird ausgeführt.");
                    // This is the only place the flag is set. Afterwards BackendRunningOpenBrowser
                    // returns without opening a tab.
                    SuppressBrowserOpen = true;
                }
            }

            // Mutex für Einzelinstanz-Prüfung
            // TS: Session-lokaler Mutex (verschiedene Benutzer verdrängen sich NICHT gegenseitig)
            bool createdNew;
            bool isTS = CertificateHelper.IsTerminalServer;
            // On a terminal server the name carries the session id under Local\, so each session
            // gets its own single instance. Otherwise one Global\ name covers all sessions.
            string mutexName = isTS
                ? $"Local\\{MutexBaseName}_{Process.GetCurrentProcess().SessionId}"
                : $"Global\\{MutexBaseName}";

            try
            {
                // The process that creates the mutex also owns it until OnExit releases it.
                _mutex = new Mutex(true, mutexName, out createdNew);
            }
            catch (UnauthorizedAccessException)
            {
                // A mutex created by another account can deny access. This is treated like a
                // running instance.
                ShowAlreadyRunningMessage();
                Application.Current.Shutdown();
                return;
            }
            catch (Exception ex)
            {
                // On a terminal server this error ends silently, without a message box.
                if (!isTS)
                {
                    MessageBox.Show(
                        "Unbekannter Fehler beim Erstellen des Mutex.\n" + ex.Message,
                        AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                Application.Current.Shutdown();
                return;
            }

            if (!createdNew)
            {
                // On a terminal server, a second start with a reachable backend only opens the
                // browser. An unreachable backend is taken to mean the running instance is still
                // updating.
                if (isTS)
                {
                    if (IsBackendReachable())
                    {
                        BackendRunningOpenBrowser();
                    }
                    else
                    {
                        // Backend nicht erreichbar - Updater ist noch aktiv
                        ShowUpdatingMessage();
                    }
                }
                else
                {
                    // Einzelinstanz - andere Instanz läuft bereits
                    ShowAlreadyRunningMessage();
                }

                // A process that did not create the mutex does not own it, so it is disposed
                // without ReleaseMutex. Setting the field to null keeps OnExit from releasing it.
                _mutex.Dispose();
                _mutex = null;
                Shutdown();
                return;
            }


            // Normales Starten fortsetzen
            base.OnStartup(e);
        }

        /// <summary>Prüft ob das Backend auf HTTPS (aktuell) oder HTTP (Fallback für ältere Versionen) erreichbar ist.</summary>
        private bool IsBackendReachable()
        {
            // 1. Versuch: HTTPS (aktuelles Backend)
            if (TryReach("https://localhost:5051/version/", bypassCert: true))
            {
                logger.LogInfo("Backend erreichbar auf HTTPS:5051");
                return true;
            }

            // 2. Versuch: HTTP (älteres Backend, HTTPS nicht im Browser installiert)
            if (TryReach("http://localhost:5050/version/", bypassCert: false))
            {
                logger.LogInfo("Backend erreichbar auf HTTP:5050 (HTTPS nicht verfügbar)");
                return true;
            }

            logger.LogInfo("Backend nicht erreichbar (weder HTTPS:5051 noch HTTP:5050)");
            return false;
        }

        private bool TryReach(string url, bool bypassCert)
        {
            try
            {
                var handler = new HttpClientHandler();
                if (bypassCert)
                    handler.ServerCertificateCustomValidationCallback =
                        (message, cert, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None
                                                          || message.RequestUri.IsLoopback;
                using var client = new HttpClient(handler);
                client.Timeout = TimeSpan.FromSeconds(2);
                // This blocks the calling thread for at most the 2-second timeout. Any failure,
                // including a timeout, counts as unreachable.
                var response = client.GetAsync(url).Result;
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError($"Backend nicht erreichbar ({url}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Registriert das URL-Protokoll jura-ki-assistent-backend:// unter HKCU (kein Admin nötig)
        /// auf den auf diesem Rechner verwendeten Updater (idempotent). Wird beim Start aufgerufen,
        /// damit der Protokoll-Restart des JURA-Forge-Browsers immer sicher funktioniert.
        /// </summary>
        private void RegisterBackendProtocol()
        {
            try
            {
                // anonymer.update2.exe KANONISCH nach anonymer.update.exe normalisieren.
                string exe = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exe))
                {
                    logger.LogError("Protokoll-Registrierung übersprungen: Updater-Pfad konnte nicht ermittelt werden.");
                    return;
                }

                // Any executable whose name starts with "anonymer.update2" is registered as
                // anonymer.update.exe in the same folder, so the protocol always points at that
                // file.
                if (Path.GetFileName(exe).StartsWith("anonymer.update2", StringComparison.OrdinalIgnoreCase))
                {
                    exe = Path.Combine(Path.GetDirectoryName(exe), "anonymer.update.exe");
                }

                if (!File.Exists(exe))
                {
                    logger.LogError($"Protokoll-Registrierung übersprungen: Updater nicht gefunden: '{exe}'");
                    return;
                }

                // "%1" receives the full URL, which OnStartup then reads as e.Args[0].
                string cmd = $"\"{exe}\" \"%1\"";

                // CreateSubKey opens an existing key, so repeated starts just overwrite the same
                // values.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\jura-ki-assistent-backend"))
                {
                    key.SetValue("", "URL:JURA KI Assistent Backend Protocol");
                    // An empty "URL Protocol" value is what marks this key as a URL scheme for
                    // Windows.
                    key.SetValue("URL Protocol", "");
                    using (RegistryKey open = key.CreateSubKey(@"shell\open\command"))
                        open.SetValue("", cmd);
                }

                logger.LogInfo($"URL-Protokoll registriert (HKCU) | Schema='jura-ki-assistent-backend' | Befehl={cmd} | Benutzer='{Environment.UserName}'");
            }
            catch (Exception ex)
            {
                logger.logException(ex, "RegisterBackendProtocol", "Registrierung des URL-Protokolls 'jura-ki-assistent-backend' fehlgeschlagen.");
            }
        }

        internal void BackendRunningOpenBrowser()
        {
            // Kein zweiter Browser-Tab im Restart-Modus: der bestehende Forge-Tab verbindet sich
            // mit dem neu gestarteten Backend automatisch neu (Reconnect-Overlay).
            if (SuppressBrowserOpen)
            {
                logger.LogInfo("Restart-Modus: Browser wird nicht geöffnet (bestehender Tab verbindet sich neu).");
                return;
            }

            // Zertifikat prüfen/installieren (gleiche Logik wie Updater-Flow)
            CertificateHelper.EnsureCertificateTrusted();

            // Richtige URL wählen: CertificateDialog hat entschieden
            string url = CertificateHelper.UseHttps
                ? "https://localhost:5051/anon"
                : "http://localhost:5050/anon";

            try
            {
                // UseShellExecute is needed so that the URL opens in the default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                logger.LogError($"Error opening browser ({url}): {ex.Message}");
            }
        }

        private static void ShowUpdatingMessage()
        {
            MessageBox.Show(
                "Die Anwendung wird gerade aktualisiert. Bitte warten Sie einen Moment.",
                AppName,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private static void ShowAlreadyRunningMessage()
        {
            MessageBox.Show(
                "Die Anwendung wird bereits gestartet oder aktualisiert.",
                AppName,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }


        protected override void OnExit(ExitEventArgs e)
        {
            if (_mutex != null)
            {
                _mutex.ReleaseMutex();
                _mutex.Dispose();
                _mutex = null;
            }
            base.OnExit(e);
        }
    }
}
