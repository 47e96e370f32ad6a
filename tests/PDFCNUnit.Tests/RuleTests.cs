/*
 * Checks, without any server, how PdfcServerInfo completes a service path, how JSONEvent
 * round-trips commands and payloads, and how EncodedWriter and EncodedReader carry text.
 */
using System.IO;
using NUnit.Framework;
using PDFCNUnit.Solrivik.Pdfc;
using PDFCNUnit.Solrivik.Pdfc.Data;
using Solrivik.Pdfc.Viewer.Net;

namespace PDFCNUnit.Tests
{
    /// <summary>
    /// The rules under the jobs: the service path and the wire encoding of events
    /// </summary>
    public class RuleTests
    {
        [TestCase("host:9000", "http://host:9000/websocket")]
        [TestCase("http://host:9000/", "http://host:9000/websocket")]
        [TestCase("https://host:9000/pdfc/socket", "https://host:9000/pdfc/socket")]
        public void ServicePathGetsSchemeAndWebsocketPath(string given, string expected)
        {
            var server = new PdfcServerInfo();
            server.SetServicePath(given);
            Assert.That(server.GetServicePath(), Is.EqualTo(expected));
        }

        [Test]
        public void EventKeepsCommandAndNonAsciiText()
        {
            // Quotes, an en dash and letters outside ASCII must survive ToJSON and FromJSON
            // unchanged.
            JSONEvent received = JSONEvent.FromJSON(JSONEvent.ToJSON(EventCommand.ERROR, "Zürich – Łódź \"ok\""));
            Assert.That(received.GetCommand(), Is.EqualTo(EventCommand.ERROR));
            Assert.That(received.GetPayload<string>(), Is.EqualTo("Zürich – Łódź \"ok\""));
        }

        [Test]
        public void WrittenArrayStaysAndPeekKeepsTheKey()
        {
            char[] text = "{}".ToCharArray();
            var stream = new MemoryStream();
            using (var writer = new EncodedWriter(stream))
            {
                // Writing the same array twice also checks that the writer leaves the caller's
                // array untouched.
                writer.Write(text, 0, 2);
                writer.Write(text, 0, 2);
            }
            Assert.That(new string(text), Is.EqualTo("{}"));
            var reader = new EncodedReader(new MemoryStream(stream.ToArray()));
            // Peek returns the first character without using it up, so the read after it still
            // gets all four.
            Assert.That(reader.Peek(), Is.EqualTo((int)'{'));
            char[] read = new char[4];
            reader.Read(read, 0, 4);
            Assert.That(new string(read), Is.EqualTo("{}{}"));
        }

        [TestCase("notification.unreadcount", EventCommand.NOTIFICATION_UNREADCOUNT)]
        [TestCase("no.such.event", EventCommand.UNKNOWN)]
        public void WireNameReadsAsCommand(string wireName, EventCommand expected)
        {
            // The wire name is set directly: a known dotted name maps to its command, and any
            // other name maps to UNKNOWN.
            var sent = new JSONEvent(EventCommand.NOT_SET, null) { eventName = wireName };
            Assert.That(JSONEvent.FromJSON(sent.GetJSON()).GetCommand(), Is.EqualTo(expected));
        }

        [Test]
        public void NumberReadsBackAsInt()
        {
            // A number payload must read back as int through GetPayload.
            Assert.That(JSONEvent.FromJSON(JSONEvent.ToJSON(EventCommand.SEND_RESULT, 7)).GetPayload<int>(), Is.EqualTo(7));
        }
    }
}
