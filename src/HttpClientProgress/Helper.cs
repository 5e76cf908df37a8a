using HttpClientProgress;

using anonymer.update;

using Microsoft.Win32;

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;



//Klasse für den Download mit Fortschrittsanzeige
namespace HttpClientProgress
{
    /// <summary>
    /// Ergebnis eines Download-Versuchs. <see cref="Status"/> ist null, wenn der Server gar nicht
    /// geantwortet hat (kein TCP-Verbindungsaufbau); dann sind die uebrigen Werte bedeutungslos.
    /// </summary>
    public class DownloadOutcome
    {
        /// <summary>Letzter beobachteter HTTP-Status-Code (letzter Versuch); null = Server nicht erreichbar.</summary>
        public HttpStatusCode? Status;
        /// <summary>true = die Datei liegt VOLLSTAENDIG im Zielordner.</summary>
        public bool Complete;
        /// <summary>Bytes im Zielordner zum Zeitpunkt der Rueckmeldung.</summary>
        public long BytesOnDisk;
        /// <summary>Erwartete Gesamtgroesse laut Server (0 = unbekannt).</summary>
        public long ExpectedBytes;
        /// <summary>true = Gesamtgroesse war beim Server bekannt und wurde geprueft.</summary>
        public bool TotalKnown;
    }

    public static class HttpClientProgressExtensions
    {
        static Logger logger = new Logger();

        //Puffergroesse des Download-Kopiervorgangs.
        private const int DownloadBufferSize = 81920;

        //Diese Funktion bringt die Dateigroesse in eine menschlich lesbare Form.
        public static string FormatSize(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int suffixIndex = 0;

            // This divides by 1024 until the value is below 1024 or TB is reached. For example,
            // 1536 gives "1.5 KB" and 1048576 gives "1 MB". Beyond TB the number just keeps
            // growing.
            while (len >= 1024 && suffixIndex < suffixes.Length - 1)
            {
                suffixIndex++;
                len /= 1024;
            }

            return string.Format("{0:0.##} {1}", len, suffixes[suffixIndex]);
        }



        /// <summary>
        /// Laedt <paramref name="requestUrl"/> nach <paramref name="destinationPath"/>.
        /// <para>
        /// <paramref name="resumeFrom"/> &gt; 0 setzt einen bestehenden Teil-Download fort (HTTP-Range).
        /// Antwortet der Server mit "416" oder unpassendem "Content-Range", wird die Datei voll neu
        /// geladen. Antwortet der Server mit 200 auf einen Range-Aufruf, wird die Datei ebenfalls
        /// von vorn geschrieben - der Teil-Anteil im Ziel wird NIE an einen falschen Offset angehaengt.
        /// </para>
        /// <para>
        /// <paramref name="ifRangeValidator"/> (ETag/Last-Modified, optional): laesst ein Fortsetzen nur
        /// zu, wenn die Ressource unveraendert ist. Fehlt der Wert, wird der Fortsetz-Status ohne
        /// Aenderungspruefung ermittelt.
        /// </para>
        /// </summary>
        public static async Task<DownloadOutcome> DownloadDataAsync(this HttpClient client, string requestUrl,
            string destinationPath, long resumeFrom = 0, IProgress<float> progress = null,
            string logPrefix = null, string ifRangeValidator = null, CancellationToken cancellationToken = default)
        {
            DownloadOutcome outcome = new DownloadOutcome();
            string prefix = string.IsNullOrEmpty(logPrefix) ? "" : logPrefix + " ";
            try
            {
                // A negative resumeFrom is treated like 0, which means a full download.
                long offset = resumeFrom > 0 ? resumeFrom : 0;
                //Hoechstens 1 Wiederholung (z.B. wenn der Server die Fortsetzung ablehnt)
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUrl))
                    {
                        if (offset > 0)
                        {
                            request.Headers.Range = new RangeHeaderValue(offset, null);
                            if (!string.IsNullOrEmpty(ifRangeValidator))
                            {
                                // If-Range is added without validation because it may hold either
                                // an ETag or an HTTP date. If the resource changed, the server
                                // answers 200 with the full body.
                                request.Headers.TryAddWithoutValidation("If-Range", ifRangeValidator);
                            }
                        }

                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // is streamed to disk rather than buffered in memory.
                        using (HttpResponseMessage response = await client.SendAsync(request,
                                                                 HttpCompletionOption.ResponseHeadersRead,
                                                                 cancellationToken))
                        {
                            //Server lehnt die Fortsetzung ab (z.B. Quelldatei auf dem Server kleiner
                            //als der ohnehin schon heruntergeladene Teil - "416 Range Not Satisfiable"):
                            //Datei voll neu laden.
                            if (offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                            {
                                logger.LogInfo(prefix + $"Fortsetzen ab {FormatSize(offset)} (Byte {offset:N0}) wurde vom Server abgelehnt (416) - " +
                                    $"die Datei auf dem Server ist kleiner als der lokale Teil. '{requestUrl}' wird vollständig neu geladen.");
                                offset = 0;
                                continue;
                            }
                            if (!response.IsSuccessStatusCode)
                            {
                                logger.LogWarning(prefix + $"Server-Antwort beim Download von '{requestUrl}': " +
                                    $"{(int)response.StatusCode} ({response.ReasonPhrase}).");
                                outcome.Status = response.StatusCode;
                                return outcome; //Status unvollstaendig: Complete bleibt false
                            }

                            // Appending is allowed only for a 206 whose Content-Range starts
                            // exactly at the requested offset. Anything else writes the file from
                            // byte 0, so received data never lands at a position that does not
                            // match the local file.
                            bool append = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent
                                          && HasMatchingContentRange(response, offset);

                            //Server sagt "Teilinhalt", aber NICHT ab der verlangten Position (z.B. Antwort
                            //erst ab Byte 0): von vorn laden. Sonst koennte mit Spruengen geschrieben werden.
                            if (offset > 0 && response.StatusCode == HttpStatusCode.PartialContent && !append)
                            {
                                ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
                                string gotAt = range != null && range.From != null
                                    ? $"{FormatSize((long)range.From)} (Byte {(long)range.From:N0})"
                                    : "einer unbekannten Position";
                                logger.LogInfo(prefix + $"Der Server hat einen Bereichs-Abruf mit unpassendem Content-Range beantwortet " +
                                    $"(Antwort ab {gotAt}, erwartet ab {FormatSize(offset)} (Byte {offset:N0})). " +
                                    $"'{requestUrl}' wird vollständig geladen, der lokale Teil wird verworfen.");
                                offset = 0;
                                continue;
                            }
                            // Here the status is a success other than 206, for example 200 when
                            // If-Range found the resource changed. The body is then the whole
                            // file, so offset drops to 0 and the file is recreated in this pass
                            // without a retry.
                            if (offset > 0 && !append)
                            {
                                logger.LogInfo(prefix + $"Der Server hat den Bereichs-Abruf nicht beantwortet (Status {(int)response.StatusCode}). " +
                                    $"'{requestUrl}' wird vollständig geladen, der lokale Teil wird verworfen.");
                                offset = 0;
                            }

                            long? contentLength = response.Content.Headers.ContentLength;
                            long alreadyOnDisk = append ? offset : 0;
                            // totalLength includes the local part, so progress carries on from
                            // what is already on disk. For example, 4,000 bytes on disk plus a
                            // Content-Length of 6,000 gives 10,000, and the first report starts
                            // near 40 %. Without a Content-Length it stays 0 and no progress is
                            // reported.
                            long totalLength = contentLength.HasValue ? contentLength.Value + alreadyOnDisk : 0;

                            if (append)
                            {
                                logger.LogInfo(prefix + $"'{requestUrl}' wird ab {FormatSize(alreadyOnDisk)} (Byte {alreadyOnDisk:N0}) fortgesetzt, " +
                                    $"es verbleiben {(contentLength.HasValue ? FormatSize(contentLength.Value) : "unbekannt viele Bytes")}.");
                            }

                            long bytesDownloaded = 0;
                            bool copyFailed = false;
                            using (Stream download = await response.Content.ReadAsStreamAsync())
                            using (FileStream destination = new FileStream(destinationPath,
                                       append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                try
                                {
                                    IProgress<long> streamProgress = null;
                                    // A percentage needs a known total, so progress is only
                                    // reported when totalLength is above 0.
                                    if (progress != null && totalLength > 0)
                                    {
                                        streamProgress = new Progress<long>(totalBytes =>
                                        {
                                            // Progress<T> runs this callback through the captured
                                            // synchronization context, so bytesDownloaded can lag
                                            // behind the bytes actually written when the catch
                                            // block logs it.
                                            bytesDownloaded = totalBytes;
                                            progress.Report((float)(alreadyOnDisk + totalBytes) / totalLength * 100f);
                                        });
                                    }

                                    // Passing contentLength as maxBytes makes the copy throw once
                                    // the body exceeds the announced length. That exception is
                                    // caught below and only sets copyFailed.
                                    await download.CopyToAsync(destination, DownloadBufferSize,
                                        streamProgress, contentLength, cancellationToken);
                                }
                                catch (Exception ex)
                                {
                                    logger.logException(ex, prefix + "DownloadDataAsync (inner try block)",
                                        "Fehler beim Herunterladen der Daten von '" + requestUrl + "'. " + Environment.NewLine +
                                        "Download-Ziel: '" + destinationPath + "'." + Environment.NewLine +
                                        "Server-Name: '" + response.RequestMessage.RequestUri.Host + "'." + Environment.NewLine +
                                        "Protokoll: '" + response.RequestMessage.RequestUri.Scheme + "'." + Environment.NewLine +
                                        "Heruntergeladen: " + FormatSize(bytesDownloaded)
                                        + " von " +
                                        (contentLength.HasValue ? FormatSize(contentLength.Value) : "unbekannt") +
                                        " (" +
                                        (contentLength.HasValue ? (bytesDownloaded * 100.0 / contentLength.Value).ToString("F1") : "?") +
                                        " %)", 10);
                                    copyFailed = true;
                                }
                            }

                            outcome.Status = response.StatusCode;
                            //Erwartete Gesamtgroesse: aus Content-Length (plus lokalem Teil), sonst aus
                            //der Gesamtlaenge im Content-Range.
                            ContentRangeHeaderValue rangeHeader = response.Content.Headers.ContentRange;
                            if (contentLength.HasValue)
                                outcome.ExpectedBytes = alreadyOnDisk + contentLength.Value;
                            else if (rangeHeader != null && rangeHeader.Length.HasValue)
                                outcome.ExpectedBytes = rangeHeader.Length.Value;
                            else
                                outcome.ExpectedBytes = 0;
                            outcome.TotalKnown = outcome.ExpectedBytes > 0;
                            // The length is read after the streams are closed, so bytes from an
                            // earlier partial file that was appended to are included.
                            outcome.BytesOnDisk = new FileInfo(destinationPath).Length;
                            // If the total size is unknown, a copy that raised no exception counts
                            // as complete. If it is known, the file length on disk must equal
                            // ExpectedBytes exactly.
                            outcome.Complete = !copyFailed && (!outcome.TotalKnown || outcome.BytesOnDisk == outcome.ExpectedBytes);
                            if (!outcome.Complete)
                            {
                                logger.LogWarning(prefix + $"'{requestUrl}' wurde nur unvollständig übertragen: " +
                                    $"{FormatSize(outcome.BytesOnDisk)} von {(outcome.TotalKnown ? FormatSize(outcome.ExpectedBytes) : "unbekannt")}.");
                            }
                            return outcome;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from sending, opening the file or reading its length back end up here.
                // They are logged and not rethrown, and Complete stays false.
                logger.logException(ex, prefix + "DownloadDataAsync (requestUrl: '" + requestUrl + "')");
            }

            return outcome;
        }

        /// <summary>
        /// Prueft, ob die Antwort zu exakt dem angeforderten Bereich (ab <paramref name="expectedFrom"/>, Bytes)
        /// gehoert. Ohne eindeutigen Content-Range gilt der Bereichs-Abruf NICHT als passend - so wird
        /// nie mit falschem Offset geschrieben.
        /// </summary>
        private static bool HasMatchingContentRange(HttpResponseMessage response, long expectedFrom)
        {
            ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
            return range != null && range.HasRange && range.From == expectedFrom;
        }

        #region Stream-Kopie

        /// <summary>
        /// Kopiert die Daten aus dem Quell-Stream in den Ziel-Stream und meldet die bisher
        /// kopierte Bytezahl. Liefert die Quelle mehr als <paramref name="maxBytes"/>, wird abgebrochen.
        /// </summary>
        private static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long> progress = null, long? maxBytes = null, CancellationToken cancellationToken = default)
        {
            if (bufferSize < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bufferSize));
            }
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (!source.CanRead)
            {
                throw new InvalidOperationException("'source' is not readable.");
            }
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }
            if (!destination.CanWrite)
            {
                throw new InvalidOperationException("'destination' is not writable.");
            }


            byte[] buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)) != 0)
            {
                //Schutz gegen entartete Server-Antworten: der Server darf nicht mehr Daten liefern,
                //als er vorher als Groesse angekuendigt hat.
                if (maxBytes.HasValue && totalBytesRead + bytesRead > maxBytes.Value)
                {
                    throw new IOException("Der Server hat mehr Daten geliefert als angekündigt (" +
                        FormatSize(totalBytesRead + bytesRead) + " statt " + FormatSize(maxBytes.Value) + ").");
                }
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                totalBytesRead += bytesRead;
                // This reports only the bytes copied in this call. The caller adds any part
                // already on disk.
                progress?.Report(totalBytesRead);
            }
        }
        #endregion
    }

}
