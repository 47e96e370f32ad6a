// A stand-in for the PDF comparison server, an outside program that renders and compares PDFs and is not
// rebuilt here. It speaks the library's WebSocket protocol on http://localhost:PORT/websocket, reads the two
// uploaded documents with PdfPig, counts the pages whose text differs plus the pages that only one document
// has, and answers SEND_RESULT with that count, then QUIT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PDFCNUnit.Solrivik.Pdfc.Data;
using UglyToad.PdfPig;

namespace PDFCNUnit.Stubs
{
    /// <summary>
    /// Serves each WebSocket connection on its own and writes what arrives to its log
    /// </summary>
    public class ComparisonServer
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The Basic authorization a client must send, or null when no login is wanted
        /// </summary>
        private readonly string authorization;
        private readonly TextWriter log;

        public ComparisonServer(int port, string user, string password, TextWriter log)
        {
            listener.Prefixes.Add("http://localhost:" + port + "/websocket/");
            if (user != null)
            {
                authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            }
            this.log = TextWriter.Synchronized(log);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Accept);
        }

        public void Stop()
        {
            listener.Close();
        }

        private async Task Accept()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception exc) when (exc is HttpListenerException || exc is ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }
            using WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            try
            {
                bool loggedIn = authorization == null || authorization == context.Request.Headers["Authorization"];
                if (!loggedIn)
                {
                    log.WriteLine("login refused");
                    await Send(socket, EventCommand.LOGIN_REQUIRED, null);
                    await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "Login required", CancellationToken.None);
                }
                var documents = new Dictionary<string, byte[]>();
                while (true)
                {
                    var (type, message) = await Receive(socket);
                    if (type == WebSocketMessageType.Close)
                    {
                        log.WriteLine("closed by the client");
                        if (socket.State == WebSocketState.CloseReceived)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closed", CancellationToken.None);
                        }
                        return;
                    }
                    if (!loggedIn)
                    {
                        continue;
                    }
                    if (type == WebSocketMessageType.Binary)
                    {
                        // The first line names the upload, the rest is the document.
                        int newline = Array.IndexOf(message, (byte)'\n');
                        string header = Encoding.ASCII.GetString(message, 0, newline);
                        documents[header] = message[(newline + 1)..];
                        log.WriteLine(header + " " + documents[header].Length + " bytes");
                        continue;
                    }
                    JSONEvent received = JSONEvent.FromJSON(message);
                    log.WriteLine(received.eventName + " " + JsonConvert.SerializeObject(received.data));
                    switch (received.GetCommand())
                    {
                        case EventCommand.RESULT_VERBOSITY:
                            int differences;
                            try
                            {
                                differences = CountDifferences(documents.GetValueOrDefault("PDF_EXPECTED_DATA"), documents.GetValueOrDefault("PDF_ACTUAL_DATA"));
                            }
                            catch (Exception exc)
                            {
                                await Send(socket, EventCommand.ERROR, exc.Message);
                                break;
                            }
                            await Send(socket, EventCommand.SEND_RESULT, differences);
                            await Send(socket, EventCommand.QUIT, null);
                            break;
                        case EventCommand.CANCEL:
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Cancelled", CancellationToken.None);
                            return;
                    }
                }
            }
            catch (WebSocketException exc)
            {
                // The client dropped its socket; the next connection is served all the same.
                log.WriteLine("connection lost: " + exc.Message);
            }
        }

        private static async Task<(WebSocketMessageType, byte[])> Receive(WebSocket socket)
        {
            var message = new MemoryStream();
            var buffer = new byte[65536];
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return (result.MessageType, message.ToArray());
        }

        private static Task Send(WebSocket socket, EventCommand command, object payload)
        {
            return socket.SendAsync(new ArraySegment<byte>(JSONEvent.ToJSON(command, payload)), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// Count the pages whose text differs, plus the pages that only one document has
        /// </summary>
        private static int CountDifferences(byte[] expected, byte[] actual)
        {
            using PdfDocument expectedDocument = PdfDocument.Open(expected);
            using PdfDocument actualDocument = PdfDocument.Open(actual);
            int pages = Math.Min(expectedDocument.NumberOfPages, actualDocument.NumberOfPages);
            int differences = Math.Abs(expectedDocument.NumberOfPages - actualDocument.NumberOfPages);
            for (int page = 1; page <= pages; page++)
            {
                if (expectedDocument.GetPage(page).Text != actualDocument.GetPage(page).Text)
                {
                    differences++;
                }
            }
            return differences;
        }
    }
}
