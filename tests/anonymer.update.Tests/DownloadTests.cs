/*
 * Tests DownloadDataAsync against an in-memory handler that builds a chosen response for each
 * request, so only the unreachable-server test touches the network stack. Each test downloads into
 * its own temp file, which Dispose deletes. The tests then check Complete, Status, BytesOnDisk and
 * the file bytes against a 200,000-byte source. The cases cover a full download with progress, a
 * resume through Range and Content-Range, dropping a local part when the server does not resume,
 * an error status, a closed port, and bodies that are short or break while being read.
 */
using HttpClientProgress;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipelines;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace anonymer.update.Tests
{
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// Each byte depends on its position. For example, index 37 gives 259, which wraps to 3, so
        /// a wrongly placed chunk changes the file.
        /// </summary>
        private static readonly byte[] Source = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
        /// <summary>
        /// GetTempFileName creates an empty file, so target always exists. xUnit creates a new
        /// instance for each test, so every test gets a fresh file.
        /// </summary>
        private readonly string target = Path.GetTempFileName();

        public void Dispose() => File.Delete(target);

        /// <summary>Server des Tests: beantwortet jede Anfrage mit <paramref name="answer"/>.</summary>
        private class Server : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, HttpResponseMessage> answer;
            public Server(Func<HttpRequestMessage, HttpResponseMessage> answer) => this.answer = answer;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                => Task.FromResult(answer(request));
        }

        private static HttpResponseMessage Whole() => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Source) };

        private static HttpResponseMessage Part(long from)
        {
            // For from = 1000 the body holds the last 199,000 bytes, and Content-Range reads bytes
            // 1000-199999/200000.
            var response = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(Source[(int)from..]) };
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, Source.Length - 1, Source.Length);
            return response;
        }

        private Task<DownloadOutcome> Download(Func<HttpRequestMessage, HttpResponseMessage> answer, long resumeFrom = 0, IProgress<float> progress = null)
            => new HttpClient(new Server(answer)).DownloadDataAsync("http://localhost/setup.exe", target, resumeFrom, progress);

        [Fact]
        public async Task FullDownloadReportsProgressTo100()
        {
            var seen = new ConcurrentBag<float>();
            // There is no synchronization context in the test, so Progress reports on the thread
            // pool. That is why the bag is concurrent and SpinUntil waits up to 5 s for 100.
            DownloadOutcome outcome = await Download(_ => Whole(), progress: new Progress<float>(seen.Add));

            Assert.True(outcome.Complete);
            Assert.Equal(HttpStatusCode.OK, outcome.Status);
            Assert.Equal(Source, File.ReadAllBytes(target));
            Assert.True(SpinWait.SpinUntil(() => seen.Contains(100f), 5000));
        }

        [Fact]
        public async Task PartialFileIsResumedOnMatchingContentRange()
        {
            File.WriteAllBytes(target, Source[..1000]);
            // A Range request is answered from exactly the requested start, so the file must end
            // up as the local 1000 bytes followed by the server's remainder.
            DownloadOutcome outcome = await Download(r => r.Headers.Range == null ? Whole() : Part(r.Headers.Range.Ranges.First().From.Value), 1000);

            Assert.True(outcome.Complete);
            Assert.Equal(HttpStatusCode.PartialContent, outcome.Status);
            Assert.Equal(Source, File.ReadAllBytes(target));
        }

        [Theory]
        [InlineData(HttpStatusCode.RequestedRangeNotSatisfiable)]
        [InlineData(HttpStatusCode.PartialContent)] // Teilinhalt ab Byte 0 statt ab 1000
        [InlineData(HttpStatusCode.OK)]             // Range wird ignoriert
        public async Task LocalPartIsDroppedWhenServerDoesNotResume(HttpStatusCode answerToRange)
        {
            // These zero bytes differ from Source[..1000], so the final comparison fails if any of
            // them were kept.
            File.WriteAllBytes(target, new byte[1000]);
            // Requests without a Range header get the whole file. With a range, the answer is a
            // bare 416, a 206 starting at byte 0, or a plain 200.
            DownloadOutcome outcome = await Download(r => r.Headers.Range == null ? Whole() : answerToRange switch
            {
                HttpStatusCode.PartialContent => Part(0),
                HttpStatusCode.OK => Whole(),
                _ => new HttpResponseMessage(answerToRange),
            }, 1000);

            Assert.True(outcome.Complete);
            Assert.Equal(Source, File.ReadAllBytes(target));
        }

        [Fact]
        public async Task ErrorStatusIsReported()
        {
            DownloadOutcome outcome = await Download(_ => new HttpResponseMessage(HttpStatusCode.NotFound));

            Assert.Equal(HttpStatusCode.NotFound, outcome.Status);
            Assert.False(outcome.Complete);
        }

        [Fact]
        public async Task UnreachableServerHasNoStatus()
        {
            // Binding to port 0 picks a free port, and stopping the listener leaves that port
            // closed, so the connection is refused and no status exists.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            DownloadOutcome outcome = await new HttpClient().DownloadDataAsync($"http://localhost:{port}/setup.exe", target);

            Assert.Null(outcome.Status);
            Assert.False(outcome.Complete);
        }

        [Fact]
        public async Task BodyShorterThanAnnouncedIsIncomplete()
        {
            DownloadOutcome outcome = await Download(_ =>
            {
                HttpResponseMessage response = Whole();
                // The announced length is 100 bytes more than is sent, so the outcome must be
                // incomplete with all 200,000 received bytes on disk.
                response.Content.Headers.ContentLength = Source.Length + 100;
                return response;
            });

            Assert.False(outcome.Complete);
            Assert.Equal(Source.Length, outcome.BytesOnDisk);
        }

        [Fact]
        public async Task BrokenBodyWithoutSizeIsIncomplete()
        {
            var body = new Pipe(); // ohne Content-Length, Verbindung bricht beim Lesen ab
            // Completing the writer with an exception makes the first read of the body throw an
            // IOException.
            body.Writer.Complete(new IOException("Verbindung abgebrochen"));
            DownloadOutcome outcome = await Download(r => new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = r, Content = new StreamContent(body.Reader.AsStream()) });

            Assert.False(outcome.Complete);
        }
    }
}
