using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using PDFCNUnit.Solrivik.Pdfc;
using PDFCNUnit.Solrivik.Pdfc.Data;
using PDFCNUnit.Stubs;

namespace PDFCNUnit.Tests
{
    /// <summary>
    /// Each job through PdfcAssert, against the stand-in comparison server started on a free port
    /// </summary>
    public class PdfcAssertTests
    {
        /// <summary>
        /// The server of the current test; CredentialsLogIn replaces it, so TearDown stops
        /// whichever one is current.
        /// </summary>
        private ComparisonServer server;
        /// <summary>
        /// Collects every line the server logs, as event name plus JSON data or upload name plus
        /// size; most assertions search this text.
        /// </summary>
        private StringWriter log;

        /// <summary>
        /// Gives an absolute path under NUnit's test directory, which
        /// FileStreamsAreUploadedUnderTheirNames needs because it looks for a stream's full file
        /// name in the log.
        /// </summary>
        private static string Data(string name)
        {
            return Path.Combine(TestContext.CurrentContext.TestDirectory, name);
        }

        private static int FreePort()
        {
            // Binding port 0 lets the system choose an unused port; the probe is stopped at once
            // so the server can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void StartServer(string user, string password)
        {
            // Each start gets a new port and a fresh log, so lines from an earlier server never
            // show up in the assertions.
            int port = FreePort();
            log = new StringWriter();
            server = new ComparisonServer(port, user, password, log);
            server.Start();
            PdfcAssert.SetServicePath("localhost:" + port);
        }

        /// <summary>
        /// In place of the stand-in, a server that answers each connection with these events, then closes
        /// </summary>
        private static HttpListener Answer(params byte[][] events)
        {
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/websocket/");
            listener.Start();
            PdfcAssert.SetServicePath("localhost:" + port);
            // Serves one connection at a time: it sends the events as text messages and closes its
            // side without reading anything the client uploads.
            Task.Run(async () =>
            {
                while (true)
                {
                    WebSocket socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
                    foreach (byte[] answer in events)
                    {
                        await socket.SendAsync(new ArraySegment<byte>(answer), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Done", CancellationToken.None);
                }
            });
            // The caller disposes the listener with using; after that GetContextAsync throws
            // inside the task and the loop ends.
            return listener;
        }

        [SetUp]
        public void SetUp()
        {
            // Without a user the server accepts every connection without checking Authorization.
            StartServer(null, null);
        }

        [TearDown]
        public void TearDown()
        {
            server.Stop();
            // PdfcAssert's settings are static, so a name, credentials or log level set by one
            // test would otherwise reach the next.
            PdfcAssert.SetPdfcConfigurationWithName(null);
            PdfcAssert.SetCredentials(null, null);
            PdfcAssert.SetLogLevel(SourceLevels.Error);
        }

        [Test]
        public void EqualFilesPassAndOtherTextFails()
        {
            PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("expected.pdf"));
            PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf"));
            // The overload with a leading message is expected to carry that text into the failure.
            var failure = Assert.Throws<AssertionException>(() => PdfcAssert.AssertPdfEquals("other text", Data("expected.pdf"), Data("other.pdf")));
            Assert.That(failure.Message, Does.Contain("other text"));
        }

        [Test]
        public void MissingFileThrowsBeforeAnyConnection()
        {
            // The missing file must be reported before anything reaches the server, which the
            // empty log checks.
            Assert.Throws<FileNotFoundException>(() => PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("missing.pdf")));
            Assert.That(log.ToString(), Is.Empty);
        }

        [Test]
        public void FileUrisAreCompared()
        {
            // Spaces and a non-ASCII letter are escaped in the file URI, so this passes only if
            // the URI leads back to the file on disk.
            string spaced = Path.Combine(Path.GetTempPath(), "copy with spaces ü.pdf");
            File.Copy(Data("copy.pdf"), spaced, true);
            PdfcAssert.AssertPdfEquals(new Uri(Data("expected.pdf")), new Uri(spaced));
            File.Delete(spaced);
        }

        [Test]
        public void FileStreamsAreUploadedUnderTheirNames()
        {
            using var expected = File.OpenRead(Data("expected.pdf"));
            using var actual = File.OpenRead(Data("copy.pdf"));
            PdfcAssert.AssertPdfEquals(expected, actual);
            // The PDF_EXPECTED event carries the stream's file name with "expected" appended
            // directly, and PDF_ACTUAL uses "actual".
            Assert.That(log.ToString(), Does.Contain("PDF_EXPECTED \"" + Data("expected.pdf") + "expected\""));
            Assert.That(log.ToString(), Does.Contain("PDF_ACTUAL \"" + Data("copy.pdf") + "actual\""));
        }

        [Test]
        public void NotEqualsPassesForOtherTextAndFailsForEqualFiles()
        {
            PdfcAssert.AssertPdfNotEquals(Data("expected.pdf"), Data("other.pdf"));
            // The inverse assertion: different text passes, the same text fails.
            Assert.Throws<AssertionException>(() => PdfcAssert.AssertPdfNotEquals(Data("expected.pdf"), Data("copy.pdf")));
        }

        [Test]
        public void ServerErrorThrowsWithTheServersMessage()
        {
            string noPdf = Path.GetTempFileName();
            File.WriteAllText(noPdf, "no PDF");
            var error = Assert.Throws<InvalidOperationException>(() => PdfcAssert.AssertPdfEquals(Data("expected.pdf"), noPdf));
            // The prefix has 33 characters, so a length over 40 needs at least 8 characters of the
            // server's own message after it.
            Assert.That(error.Message, Does.StartWith("An error occurred on the server: ").And.Length.GreaterThan(40));
            File.Delete(noPdf);
            string longMessage = new string('x', 20000);
            // A 20000-character message must arrive whole and end the exception text, not be cut
            // short.
            using var listener = Answer(JSONEvent.ToJSON(EventCommand.ERROR, longMessage));
            error = Assert.Throws<InvalidOperationException>(() => PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf")));
            Assert.That(error.Message, Does.EndWith(longMessage));
        }

        [Test]
        public void ResultIsTheCountAndTheClientClosesItsSide()
        {
            var failure = Assert.Throws<AssertionException>(() => PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("other.pdf")));
            Assert.That(failure.Message, Does.Contain("But was:  1"));
            // The server logs the close on its own task after the assertion returns, so the lambda
            // reads the log again every 50 ms for up to 5 s.
            Assert.That(() => log.ToString(), Does.Contain("closed by the client").After(5000, 50));
            // This listener sends QUIT without any SEND_RESULT.
            using var listener = Answer(JSONEvent.ToJSON(EventCommand.QUIT, null));
            Assert.Throws<AssertionException>(() => PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf")));
            // With no result both Equals and NotEquals are expected to fail, so a missing count
            // passes neither.
            Assert.Throws<AssertionException>(() => PdfcAssert.AssertPdfNotEquals(Data("expected.pdf"), Data("other.pdf")));
        }

        [Test]
        public void MissingActualFileInNotEqualsCancelsTheUpload()
        {
            // Unlike AssertPdfEquals, a missing second file in NotEquals is expected to fail as an
            // assertion.
            Assert.Throws<AssertionException>(() => PdfcAssert.AssertPdfNotEquals(Data("expected.pdf"), Data("missing.pdf")));
            // The server logs CANCEL only for a JSON event it receives, so the connection was
            // already open when the client gave up.
            Assert.That(() => log.ToString(), Does.Contain("CANCEL").After(5000, 50));
        }

        private static string PropertiesFile(string logLevel)
        {
            string path = Path.GetTempFileName();
            // A Java XML properties file with the given LOG_LEVEL and DPI 150; the temporary file
            // is left behind.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                + "<!DOCTYPE properties SYSTEM \"http://java.sun.com/dtd/properties.dtd\">\n"
                + "<properties><entry key=\"LOG_LEVEL\">" + logLevel + "</entry><entry key=\"DPI\">150</entry></properties>");
            return path;
        }

        [Test]
        public void PropertiesFileReachesTheServer()
        {
            PdfcAssert.SetPdfcConfiguration(PropertiesFile("OFF"));
            PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf"));
            // The file's OFF is expected to arrive as STATUS, while DPI arrives unchanged; both
            // are sent as strings in one COMPARE_CONFIG object.
            Assert.That(log.ToString(), Does.Contain("COMPARE_CONFIG {\"LOG_LEVEL\":\"STATUS\",\"DPI\":\"150\"}"));
        }

        [Test]
        public void PropertiesFileTurnsAllIntoDebugAndDropsAName()
        {
            PdfcAssert.SetPdfcConfigurationWithName("named");
            PdfcAssert.SetPdfcConfiguration(PropertiesFile("ALL"));
            PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf"));
            // The file's ALL is expected to arrive as DEBUG.
            Assert.That(log.ToString(), Does.Contain("\"LOG_LEVEL\":\"DEBUG\""));
            // Clearing the path afterwards means no configuration is sent at all, checked on a log
            // emptied just before the second run.
            PdfcAssert.SetPdfcConfiguration((string)null);
            log.GetStringBuilder().Clear();
            PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf"));
            Assert.That(log.ToString(), Does.Not.Contain("COMPARE_CONFIG"));
        }

        [Test]
        public void ConfigurationNameReachesTheServer()
        {
            PdfcAssert.SetPdfcConfigurationWithName("named");
            PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf"));
            PdfcAssert.SetPdfcConfiguration(PropertiesFile("OFF"));
            // A path to a file that does not exist replaces the properties file and is sent as a
            // configuration name.
            PdfcAssert.SetPdfcConfiguration("no such file");
            PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf"));
            Assert.That(log.ToString(), Does.Contain("COMPARE_CONFIGURATION_NAME \"named\"").And.Contain("COMPARE_CONFIGURATION_NAME \"no such file\""));
            // The trailing space tells COMPARE_CONFIG apart from COMPARE_CONFIGURATION_NAME.
            Assert.That(log.ToString(), Does.Not.Contain("COMPARE_CONFIG "));
        }

        [Test]
        public void DictionaryReachesTheServerOverAName()
        {
            PdfcAssert.SetPdfcConfigurationWithName("named");
            // A dictionary set after a name replaces it and is sent as COMPARE_CONFIG.
            PdfcAssert.SetPdfcConfiguration(new Dictionary<string, string> { { "DPI", "300" } });
            PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf"));
            Assert.That(log.ToString(), Does.Contain("COMPARE_CONFIG {\"DPI\":\"300\"}").And.Not.Contain("COMPARE_CONFIGURATION_NAME"));
        }

        [Test]
        public void CredentialsLogIn()
        {
            server.Stop();
            StartServer("user", "secret");
            PdfcAssert.SetCredentials("user", "secret");
            PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf"));
            PdfcAssert.SetCredentials("user", "wrong");
            // With the wrong password the server sends LOGIN_REQUIRED and closes, which should
            // surface as AuthenticationException.
            Assert.Throws<AuthenticationException>(() => PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf")));
        }

        [Test]
        public void LogLevelFiltersTheDefaultListener()
        {
            // Setting LogFileName makes the library's default trace listener also write to that
            // file, so the test can read what was traced.
            var listener = (DefaultTraceListener)PdfcServerInfo.pdfcTraceSource.Listeners["Default"];
            listener.LogFileName = Path.GetTempFileName();
            try
            {
                // At Verbose the trace line from the comparison gets through; at Error it is
                // filtered and the emptied file stays empty.
                PdfcAssert.SetLogLevel(SourceLevels.Verbose);
                PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf"));
                Assert.That(File.ReadAllText(listener.LogFileName), Does.Contain("run comparison was called"));
                File.WriteAllText(listener.LogFileName, "");
                PdfcAssert.SetLogLevel(SourceLevels.Error);
                PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf"));
                Assert.That(File.ReadAllText(listener.LogFileName), Is.Empty);
            }
            finally
            {
                File.Delete(listener.LogFileName);
                // Resets the listener even when an assertion fails, so later tests do not write to
                // a deleted file.
                listener.LogFileName = null;
            }
        }

        [Test]
        public void DocumentOverOneFrameArrivesWhole()
        {
            // A comment after the header makes the document span several 60000-byte frames.
            byte[] small = File.ReadAllBytes(Data("expected.pdf"));
            string large = Path.GetTempFileName();
            using (var output = File.Create(large))
            {
                // The comment line goes in after the first 9 bytes, and the rest of the original
                // follows unchanged.
                output.Write(small, 0, 9);
                // The comment alone is 130002 bytes, more than the 120000 of two 60000-byte
                // frames, so the upload needs at least three.
                output.Write(System.Text.Encoding.ASCII.GetBytes("%" + new string('x', 130000) + "\n"));
                output.Write(small, 9, small.Length - 9);
            }
            PdfcAssert.AssertPdfEquals(large, large);
            Assert.That(log.ToString(), Does.Contain("PDF_ACTUAL_DATA " + new FileInfo(large).Length + " bytes"));
            File.Delete(large);
        }
    }
}
