using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NUnit.Framework;
using PDFCNUnit.Solrivik.Pdfc;
using PDFCNUnit.Stubs;

namespace PDFCNUnit.Tests
{
    /// <summary>
    /// Each job through PdfcAssert, against the stand-in comparison server started on a free port
    /// </summary>
    public class PdfcAssertTests
    {
        private ComparisonServer server;
        private StringWriter log;
        private int port;

        private static string Data(string name)
        {
            return Path.Combine(TestContext.CurrentContext.TestDirectory, name);
        }

        private void StartServer(string user, string password)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            log = new StringWriter();
            server = new ComparisonServer(port, user, password, log);
            server.Start();
            PdfcAssert.SetServicePath("localhost:" + port);
        }

        [SetUp]
        public void SetUp()
        {
            StartServer(null, null);
        }

        [TearDown]
        public void TearDown()
        {
            server.Stop();
            PdfcAssert.SetPdfcConfigurationWithName(null);
            PdfcAssert.SetCredentials(null, null);
            PdfcAssert.SetLogLevel(SourceLevels.Error);
        }

        [Test]
        public void EqualFilesPassAndOtherTextFails()
        {
            PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("expected.pdf"));
            PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf"));
            var failure = Assert.Throws<AssertionException>(() => PdfcAssert.AssertPdfEquals("other text", Data("expected.pdf"), Data("other.pdf")));
            Assert.That(failure.Message, Does.Contain("other text"));
        }

        [Test]
        public void MissingFileThrowsBeforeAnyConnection()
        {
            Assert.Throws<FileNotFoundException>(() => PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("missing.pdf")));
            Assert.That(log.ToString(), Is.Empty);
        }

        [Test]
        public void FileUrisAreCompared()
        {
            PdfcAssert.AssertPdfEquals(new Uri(Data("expected.pdf")), new Uri(Data("copy.pdf")));
        }

        [Test]
        public void FileStreamsAreUploadedUnderTheirNames()
        {
            using var expected = File.OpenRead(Data("expected.pdf"));
            using var actual = File.OpenRead(Data("copy.pdf"));
            PdfcAssert.AssertPdfEquals(expected, actual);
            Assert.That(log.ToString(), Does.Contain("PDF_EXPECTED \"" + Data("expected.pdf") + "expected\""));
            Assert.That(log.ToString(), Does.Contain("PDF_ACTUAL \"" + Data("copy.pdf") + "actual\""));
        }

        [Test]
        public void NotEqualsPassesForOtherTextAndFailsForEqualFiles()
        {
            PdfcAssert.AssertPdfNotEquals(Data("expected.pdf"), Data("other.pdf"));
            Assert.Throws<AssertionException>(() => PdfcAssert.AssertPdfNotEquals(Data("expected.pdf"), Data("copy.pdf")));
        }

        [Test]
        public void ServicePathWithRootGetsTheWebsocketPath()
        {
            PdfcAssert.SetServicePath("http://localhost:" + port + "/");
            PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("copy.pdf"));
        }

        [Test]
        public void ServerErrorThrowsWithTheServersMessage()
        {
            string noPdf = Path.GetTempFileName();
            File.WriteAllText(noPdf, "no PDF");
            var error = Assert.Throws<InvalidOperationException>(() => PdfcAssert.AssertPdfEquals(Data("expected.pdf"), noPdf));
            Assert.That(error.Message, Does.StartWith("An error occurred on the server: ").And.Length.GreaterThan(40));
            File.Delete(noPdf);
        }

        [Test]
        public void ResultIsTheCountAndTheClientClosesItsSide()
        {
            var failure = Assert.Throws<AssertionException>(() => PdfcAssert.AssertPdfEquals(Data("expected.pdf"), Data("other.pdf")));
            Assert.That(failure.Message, Does.Contain("But was:  1"));
            Assert.That(() => log.ToString(), Does.Contain("closed by the client").After(5000, 50));
        }
    }
}
