/*
 * Decides once per process whether the local backend is addressed over HTTPS or HTTP, and offers
 * to put the backend certificate into the Windows Root store when that certificate file exists but
 * is not trusted. EnsureCertificateTrusted drives the flow: it migrates an older terminal-server
 * certificate location, probes the HTTPS endpoint, checks the certificate file and a per-user
 * decline marker, and only then shows CertificateDialog. The result is kept in static flags that
 * UseHttps and IsCheckInProgress expose, so later calls return at once. Two per-user marker files
 * record a "do not show again" decline and the SHA-256 fingerprint of a trusted certificate.
 * Terminal-server detection, computed once at type initialization, chooses between a per-user
 * install and an elevated install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;

namespace anonymer.update
{
    internal static class CertificateHelper
    {
        /// <summary>
        /// Static field initializers run in textual order, so this logger must stay above
        /// IsTerminalServer, whose initializer calls DetectTerminalServer and logs through it.
        /// </summary>
        private static readonly Logger logger = new Logger();

        // GetSystemMetrics(SM_REMOTESESSION) ist auf dem Terminal Server unzuverlässig.
        // RtlGetVersion + Suite-Mask ist deterministisch.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEXW
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            /// <summary>
            /// Field order and sizes must match the native structure exactly, including the fixed
            /// 128-character buffer, or RtlGetVersion would fill wSuiteMask from the wrong offset.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        private const ushort VER_SUITE_TERMINAL = 0x0010;      // Terminal Services installiert
        private const ushort VER_SUITE_SINGLEUSERTS = 0x0100;   // auf TS-Einzelbenutzersystem (Workstation)

        /// <summary>
        /// Returns an NTSTATUS value where 0 means success; unlike GetVersionEx it is not affected
        /// by application manifest compatibility shims.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEXW versionInfo);

        /// <summary>
        /// Echter Terminal-Server: TS-Dienst installiert (VER_SUITE_TERMINAL) UND
        /// nicht Einzelbenutzersystem (VER_SUITE_SINGLEUSERTS). Deterministisch –
        /// im Gegensatz zu GetSystemMetrics(SM_REMOTESESSION).
        /// </summary>
        private static bool DetectTerminalServer()
        {
            try
            {
                // The native call checks dwOSVersionInfoSize to know which structure version it
                // got, so it is set to the marshaled size before the call.
                var vi = new OSVERSIONINFOEXW
                {
                    dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(OSVERSIONINFOEXW))
                };
                if (RtlGetVersion(ref vi) == 0)
                {
                    // Both bits are tested: mask 0x0010 gives true (multi-user terminal server),
                    // while 0x0110 gives false because the single-user bit marks an ordinary
                    // workstation.
                    bool ts = (vi.wSuiteMask & VER_SUITE_TERMINAL) != 0
                              && (vi.wSuiteMask & VER_SUITE_SINGLEUSERTS) == 0;
                    logger.LogInfo($"Terminal Server detection: {ts} (suite mask=0x{vi.wSuiteMask:X4})");
                    return ts;
                }
                logger.LogError("RtlGetVersion fehlgeschlagen — Fallback auf SM_REMOTESESSION-Erkennung");
            }
            catch (Exception ex)
            {
                logger.LogError($"Terminal Server Erkennung (suite mask) fehlgeschlagen: {ex.Message} — Fallback auf SM_REMOTESESSION");
            }

            // Reached only when RtlGetVersion returns a nonzero status or the call throws.
            bool fallback = SystemInformation.TerminalServerSession;
            logger.LogInfo($"Terminal Server detection (Fallback SM_REMOTESESSION): {fallback}");
            return fallback;
        }

        /// <summary>
        /// Evaluated once when the class is first used; it decides the mutex scope in App, the
        /// migration in MigrateCertIfNeeded and the certutil mode in InstallCertificate.
        /// </summary>
        public static readonly bool IsTerminalServer = DetectTerminalServer();

        /// <summary>
        /// Machine-wide location shared by all users; only CertPath inside it is checked and
        /// installed, key.pem is written here solely by the migration.
        /// </summary>
        private static readonly string SslDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"JaldeLia\Jura-KI\ssl");
        private static readonly string CertPath = Path.Combine(SslDir, "cert.pem");

        /// <summary>
        /// Per-user roaming AppData, so a decline or trust marker affects only the current user.
        /// </summary>
        private static readonly string UserFlagDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "jura-ki", "ssl");
        private static readonly string DeclinedFlagPath = Path.Combine(UserFlagDir, ".cert-declined");
        private static readonly string TrustFlagPath = Path.Combine(UserFlagDir, ".trusted");
        /// <summary>
        /// State flow is not started, then in progress, then complete; _certCheckInProgress is
        /// never set back to false, so IsCheckInProgress turns false only through
        /// _certCheckComplete.
        /// </summary>
        private static bool _certCheckInProgress = false;
        private static bool _certCheckComplete = false;
        private static bool _useHttps = false;

        /// <summary>True wenn EnsureCertificateTrusted() noch läuft – UI kann diesen Check abfragen.</summary>
        public static bool IsCheckInProgress => _certCheckInProgress && !_certCheckComplete;

        /// <summary>True wenn Backend auf HTTPS läuft (Zertifikat installiert). False = Fallback auf HTTP.</summary>
        public static bool UseHttps => _useHttps;

        /// <summary>Prüft ob Zertifikat bereits vertraut ist (für CertificateDialog).</summary>
        public static bool IsCertificateTrusted()
        {
            // A default HttpClient validates the server certificate against the Windows store, so
            // success means the chain is trusted and the backend answered; a TLS failure, refused
            // connection or the 3 second timeout all end in the catch and return false.
            try
            {
                // HttpClient: prüft Windows-Root-Store
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(3);
                return client.GetAsync("https://localhost:5051/version/").Result.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prüft und installiert Zertifikat falls nötig. Vom Update-Dialog aufgerufen.
        /// Gibt false zurück, wenn die Prüfung gerade schon läuft.
        /// </summary>
        public static bool EnsureCertificateTrusted()
        {
            // Einmalige Prüfung pro Runde
            if (_certCheckComplete) return true;
            // Re-entry guard: ShowDialog runs a nested message loop, so a second call during the
            // dialog gets false instead of opening another dialog, while any call after completion
            // gets true.
            if (_certCheckInProgress) return false;

            _certCheckInProgress = true;
            logger.LogInfo($"SSL-Verzeichnis: {SslDir} (Terminal Server: {IsTerminalServer})");
            // Migration runs before the existence check so that a certificate copied from the old
            // location already counts as present below.
            MigrateCertIfNeeded();
            bool certTrusted = IsCertificateTrusted();
            bool certExists = File.Exists(CertPath);
            bool declined = IsDeclinedByUser();

            logger.LogInfo($"EnsureCertificateTrusted: certTrusted={certTrusted}, certExists={certExists} ({CertPath}), declined={declined} ({DeclinedFlagPath})");

            // Fall 1: Zertifikat installiert + vertraut → HTTPS
            if (certTrusted)
            {
                logger.LogInfo($"Zertifikat ist bereits vertraut → HTTPS, kein Dialog (Pfad: {CertPath})");
                // A trusted certificate clears any earlier decline and rewrites the fingerprint
                // marker, so the marker follows the current certificate file.
                DeleteDeclinedFlag();
                WriteTrustFlag();
                _useHttps = true;
                _certCheckComplete = true;
                return true;
            }

            // Fall 2: Zertifikat nicht gefunden (ältere Installation) → HTTP stillschweigend
            if (!certExists)
            {
                // Without a certificate file there is nothing to install, so HTTP is chosen
                // silently.
                logger.LogInfo("Zertifikat nicht gefunden → HTTP, kein Dialog");
                _useHttps = false;
                _certCheckComplete = true;
                return true;
            }

            // Fall 3: Zertifikat vorhanden aber nicht vertraut
            // Neues Zertifikat (Datei neuer als Ablehnung) → frage erneut
            // Nur wenn Benutzer explizit abgelehnt hat UND Datei seitdem unverändert
            if (declined)
            {
                // IsDeclinedByUser has already returned false if the certificate file changed
                // after the decline, so this branch only covers an unchanged certificate.
                logger.LogInfo("Nicht mehr anzeigen aktiv → HTTP, kein Dialog");
                _useHttps = false;
                _certCheckComplete = true;
                return true;
            }

            logger.LogInfo("HTTPS-Zertifikat ist nicht vertraut - Zertifikat-Dialog wird angezeigt");

            try
            {
                var dialog = new CertificateDialog();
                logger.LogInfo("Zertifikat-Dialog geöffnet - warte auf Benutzerantwort");
                // A null result, e.g. the window closed without a choice, is treated like "No" by
                // the check below.
                bool? result = dialog.ShowDialog();
                logger.LogInfo($"Zertifikat-Dialog geschlossen - Ergebnis: {(result == true ? "Ja" : "Nein")}, Nicht mehr anzeigen: {dialog.DoNotShowAgain}");

                if (result == true)
                {
                    // A failed install leaves HTTP in place and keeps any existing decline marker
                    // untouched.
                    _useHttps = InstallCertificate();
                    if (_useHttps)
                        DeleteDeclinedFlag(); // Neues Zertifikat = neue Ablehnungslogik
                }
                else
                {
                    logger.LogInfo("Benutzer hat Zertifikat-Installation übersprungen - HTTP wird verwendet");
                    _useHttps = false;
                    if (dialog.DoNotShowAgain)
                        WriteDeclinedFlag();
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Fehler beim Anzeigen des Zertifikat-Dialogs: " + ex.Message);
                // No decline marker is written on this path, so the dialog is offered again on the
                // next start.
                _useHttps = false; // Im Fehlerfall: HTTP verwenden
            }

            // Set on every path that reaches here, so later calls in this process return true at
            // once without probing or showing the dialog again.
            _certCheckComplete = true;
            return true;
        }

        /// <summary>Setzt die Ablehnung zurück, erlaubt erneutes Fragen beim nächsten Start.</summary>
        public static void ResetDeclinedFlag()
        {
            // Only the marker file is removed; because _certCheckComplete stays set, the dialog
            // returns only in a new process.
            DeleteDeclinedFlag();
            logger.LogInfo("Zertifikat-Ablehnung zurückgesetzt (Aktivieren)");
        }

        /// <summary>
        /// Migriert Zertifikat vom alten Pfad nach CommonApplicationData.
        /// </summary>
        private static void MigrateCertIfNeeded()
        {
            // Nur beim Terminal Server: alter Pfad war Personal\jura-ki\ssl
            if (!IsTerminalServer)
            {
                // The old per-user Documents location is only considered on terminal servers.
                return;
            }

            // Das regulaere neue Pfad-Zertifikat muss fehlen
            if (File.Exists(CertPath))
            {
                // An existing certificate at the new location is never replaced.
                return;
            }

            string oldSslDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "jura-ki", "ssl");
            string oldCertPath = Path.Combine(oldSslDir, "cert.pem");
            string oldKeyPath = Path.Combine(oldSslDir, "key.pem");

            // Both files are required so that SslDir never receives only half of a certificate and
            // key pair.
            if (!File.Exists(oldCertPath) || !File.Exists(oldKeyPath))
            {
                logger.LogInfo("Zertifikat-Migration: Quelldateien fehlen (cert: " + oldCertPath + ", key: " + oldKeyPath + ") — neues Zertifikat wird vom Backend erstellt");
                return;
            }

            try
            {
                Directory.CreateDirectory(SslDir);
                string keyDest = Path.Combine(SslDir, "key.pem");
                // With overwrite false, an existing key.pem here makes Copy throw; the catch logs
                // it and cert.pem is then not copied either.
                File.Copy(oldKeyPath, keyDest, overwrite: false);
                File.Copy(oldCertPath, CertPath, overwrite: false);
                logger.LogInfo($"Zertifikat-Migration erfolgreich: cert {oldCertPath} → {CertPath}, key {oldKeyPath} → {keyDest}");
            }
            catch (Exception ex)
            {
                logger.LogError($"Zertifikat-Migration fehlgeschlagen: {ex.Message}");
            }
        }

        private static bool InstallCertificate()
        {
            try
            {
                string arguments;
                bool useAdmin;

                // On a terminal server the user's own Root store is written, which needs no
                // elevation.
                if (IsTerminalServer)
                {
                    // Terminal Server: certutil -user, kein UAC (User darf eigenen Store schreiben)
                    // -user erforderlich: ohne -user versucht certutil den LocalMachine-Store zu öffnen → ACCESS_DENIED
                    arguments = $"-user -addstore Root \"{CertPath}\"";
                    useAdmin = false;
                    logger.LogInfo("Zertifikat-Installation wird gestartet (certutil -user, kein UAC, Terminal Server)");
                }
                else
                {
                    // Normaler PC: certutil mit UAC
                    arguments = $"-addstore Root \"{CertPath}\"";
                    useAdmin = true;
                    logger.LogInfo("Zertifikat-Installation wird gestartet (certutil, UAC, normaler PC)");
                }

                // UseShellExecute must be true for the "runas" verb to trigger the UAC elevation
                // prompt.
                var psi = new ProcessStartInfo
                {
                    FileName = "certutil",
                    Arguments = arguments,
                    UseShellExecute = true
                };
                if (useAdmin)
                    psi.Verb = "runas";
                var proc = Process.Start(psi)!;
                // Waits up to 30 seconds; if certutil is still running, reading ExitCode throws
                // and the general catch returns false.
                proc.WaitForExit(30000);

                if (proc.ExitCode == 0)
                {
                    logger.LogInfo($"Zertifikat erfolgreich im Vertrauensspeicher installiert (Pfad: {CertPath})");
                    WriteTrustFlag();
                    // Called only after a successful install.
                    EnableFirefoxEnterpriseRoots();
                    return true;
                }
                else
                {
                    logger.LogInfo($"Zertifikat-Installation fehlgeschlagen (Exit-Code: {proc.ExitCode})");
                    return false;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                logger.LogError("Benutzer hat UAC-Dialog abgelehnt");
                return false;
            }
            catch (Exception ex)
            {
                logger.LogInfo("Fehler bei Zertifikat-Installation: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Nach erfolgreicher Installation Flag mit dem Zertifikat-Fingerabdruck im AppData schreiben.
        /// </summary>
        private static void WriteTrustFlag()
        {
            try
            {
                // The hash is computed over the DER bytes in RawData, not taken from Thumbprint
                // (SHA-1); 32 bytes give text such as "SHA256:AB:CD:…" with 32 colon-separated
                // uppercase pairs.
                var cert = new X509Certificate2(CertPath);
                byte[] hash;
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    hash = sha256.ComputeHash(cert.RawData);
                }
                var fingerprint = "SHA256:" + BitConverter.ToString(hash).Replace("-", ":");
                Directory.CreateDirectory(UserFlagDir);
                // Replaces the previous marker content on every call.
                File.WriteAllText(TrustFlagPath, fingerprint);
                logger.LogInfo($".trusted Flag geschrieben: {TrustFlagPath} = {fingerprint}");
            }
            catch (Exception ex)
            {
                logger.LogError($"Fehler beim Schreiben der .trusted Flag ({TrustFlagPath}): {ex.Message}");
            }
        }

        /// <summary>
        /// Aktiviert Firefox Enterprise Roots via Windows Registry.
        /// Erlaubt Firefox, den Zertifikaten aus dem Windows-Store zu vertrauen.
        /// Ohne Admin-Rechte wird der Wert nicht gesetzt.
        /// </summary>
        private static void EnableFirefoxEnterpriseRoots()
        {
            try
            {
                // Writing under HKLM needs the updater process itself to have write access there;
                // the elevation given to certutil does not carry over, and a denial only ends up
                // in the log.
                using var key = Registry.LocalMachine.CreateSubKey(
                    @"SOFTWARE\Policies\Mozilla\Firefox\Certificates", writable: true);
                if (key != null)
                {
                    key.SetValue("ImportEnterpriseRoots", 1, RegistryValueKind.DWord);
                    logger.LogInfo($"Firefox Enterprise Roots aktiviert (Registry)");
                }
            }
            catch (UnauthorizedAccessException)
            {
                logger.LogError("Firefox Registry konnte nicht gesetzt werden (keine Admin-Rechte)");
            }
            catch (Exception ex)
            {
                logger.LogError($"Fehler beim Setzen der Firefox Registry: {ex.Message}");
            }
        }

        private static bool IsDeclinedByUser()
        {
            try
            {
                // No marker means the user never chose "do not show again".
                if (!File.Exists(DeclinedFlagPath)) return false;
                // Wenn Datei neuer als Ablehnung → neues Zertifikat → frage erneut
                var declinedAt = File.GetLastWriteTime(DeclinedFlagPath);
                // Example: decline written at 10:00 and cert.pem rewritten at 11:00 gives false,
                // so the dialog is shown again for the new certificate.
                if (File.GetLastWriteTime(CertPath) > declinedAt)
                {
                    logger.LogInfo("Neues Zertifikat seit letzter Ablehnung erkannt - frage erneut");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError($"Fehler beim Prüfen der Ablehnungs-Datei: {ex.Message}");
                // Any error counts as not declined, so the dialog is shown rather than hidden.
                return false;
            }
        }

        private static void WriteDeclinedFlag()
        {
            try
            {
                Directory.CreateDirectory(UserFlagDir);
                // IsDeclinedByUser reads only the file's last-write time, not this timestamp text.
                File.WriteAllText(DeclinedFlagPath, DateTime.Now.ToString("o"));
                logger.LogInfo($"Benutzer hat 'Nicht mehr anzeigen' aktiviert: {DeclinedFlagPath}");
            }
            catch (Exception ex)
            {
                logger.LogError($"Fehler beim Speichern der Ablehnung ({DeclinedFlagPath}): {ex.Message}");
            }
        }

        /// <summary>Entfernt die Ablehnungs-Datei → Dialog zeigt beim nächsten Start wieder.</summary>
        private static void DeleteDeclinedFlag()
        {
            try
            {
                // Errors while deleting are swallowed, so callers continue even if the marker
                // remains.
                if (File.Exists(DeclinedFlagPath))
                    File.Delete(DeclinedFlagPath);
            }
            catch { }
        }
    }
}
