/*
 * Carries out the client side of the comparison protocol for RPCClient. OnMessage receives every
 * complete message, both the locally made HANDSHAKE and the server's events, and reacts by event
 * name. The handshake triggers the uploads, SEND_RESULT stores the difference count, ERROR and
 * LOGIN_REQUIRED end the exchange with an exception, and CANCEL and QUIT close the socket.
 * currentCommand is the only protocol state: after an IMAGE or CHUNK event the next message is
 * taken as its binary data and skipped. All sends go through SendRequest on the socket kept from
 * the first OnMessage call, and each waits until it is done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Threading;
using PDFCNUnit.Solrivik.Pdfc.Data;

namespace PDFCNUnit.Solrivik.Pdfc
{
    /// <summary>
    /// Implements the remote comparison endpoint of the PDFC comparison server
    /// </summary>
    internal class RPCClientEndpoint {
        /// <summary>
        /// Represent the communication channel
        /// </summary>
        ClientWebSocket currentSocket;
        /// <summary>
        /// current incoming event/command (fixed order of events)
        /// </summary>
        EventCommand currentCommand;
        /// <summary>
        /// In case of chunks of text data the JSON class of the incoming text.
        /// </summary>
        private string nextJSONClass;
        /// <summary>
        /// Configuration of properties 
        /// </summary>
        ComparatorProperties properties = new ComparatorProperties();
        
        /// <summary>
        /// Number of differences between expected and actual, -1 until the server sends it
        /// </summary>
        internal int differencesCount = -1;
        /// <summary>
        /// Optional configuration setup as key/value properties
        /// </summary>
        internal Dictionary<string, string> config;
        
        /// <summary>
        /// Used only while config is null, since SendConfig prefers the dictionary.
        /// </summary>
        internal string configName;
        
        /// <summary>
        /// Verbosity level of comparison result
        /// </summary>
        ResultVerbosity resultVerbosity;
        /// <summary>
        /// The expected PDF content to be compared
        /// </summary>
        internal PdfData Expected;
        /// <summary>
        /// The actual PDF content to be compared
        /// </summary>
        internal PdfData Actual;

        internal void OnError(Exception exception)
        {
            PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Error, 1, exception.ToString());
            // Logs the exception and throws it, so it leaves OnMessage and the receive loop in
            // RPCClient.connect.
            throw exception;
        }


        internal void OnMessage(byte[] data, ref ClientWebSocket socket)
        {
            JSONEvent getEventNameOnly = JSONEvent.FromJSON(data);
            PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "Received event data " + getEventNameOnly);
            // NOT_SET means this message is a JSON event. Any other value means it is the binary
            // payload that the previous event announced.
            if (currentCommand == EventCommand.NOT_SET)
            {
                try
                {
                    // The socket is kept for SendRequest, Close and the uploads, none of which
                    // take a socket parameter.
                    currentSocket = socket;
                    var jsonevent = JSONEvent.FromJSON(data);
                    var receivedCommand = jsonevent.GetCommand();
                    PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "Received command " + receivedCommand);
                    switch (receivedCommand)
                    {
                        case EventCommand.LOGIN_REQUIRED:
                            // AuthenticationException is not an IOException, so the catch below
                            // lets it pass out of OnMessage.
                            throw new AuthenticationException("The server requires an authentication.");
                        case EventCommand.SEND_RESULT:
                            // The count arrives as a JSON number, which GetPayload turns from long
                            // into int. differencesCount stays -1 until this event.
                            differencesCount = jsonevent.GetPayload<int>();
                            break;
                        case EventCommand.HANDSHAKE:
                            // The upload runs in this order: configuration, properties, the
                            // expected document, then the actual one, and last the verbosity. Each
                            // document goes as a name event followed by its binary data. The
                            // server's answers then arrive in the receive loop.
                            this.SendConfig();
                            this.SendProperties();
                            this.UploadPdf(this.Expected, true);
                            this.UploadPdf(this.Actual, false);
                            JSONEvent resultverbose = new JSONEvent(EventCommand.RESULT_VERBOSITY, resultVerbosity);
                            SendRequest(resultverbose.GetJSON());
                            break;
                        case EventCommand.IMAGE:
                        case EventCommand.CHUNK: // need multiple messages
                            // The payload names the JSON class of the data, and the next message
                            // is the data itself.
                            this.nextJSONClass = jsonevent.GetPayload<string>();
                            currentCommand = receivedCommand;
                            break;
                        case EventCommand.ERROR:
                            // The server's message text becomes part of the exception that OnError
                            // logs and throws.
                            var message = jsonevent.GetPayload<string>();
                            var exceptionmessage = "An error occurred on the server: " + message;
                            this.OnError(new InvalidOperationException(exceptionmessage));
                            if (this.currentSocket != null && this.currentSocket.State == WebSocketState.Open)
                            {
                                this.currentSocket.CloseAsync(WebSocketCloseStatus.InternalServerError, "Terminated due to an error", CancellationToken.None);
                            }
                            break;
                        case EventCommand.CANCEL:
                            // CloseAsync is started without waiting, and the receive loop ends
                            // once the state leaves Open.
                            if (this.currentSocket != null && this.currentSocket.State == WebSocketState.Open)
                            {
                                this.currentSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Terminated due to a cancellation request", CancellationToken.None);
                            }
                            break;
                        case EventCommand.QUIT:
                            this.Close();
                            break;
                        case EventCommand.NOT_SET:
                        // These events need no response and are dropped without a warning. Any
                        // other event name is logged as unexpected.
                        case EventCommand.UNKNOWN:
                        case EventCommand.NOTIFICATION_UNREADCOUNT:
                            break;
                        default:
                            PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Warning, 1, "Received unexpected text data for event '" + receivedCommand.ToString() + "'. This text data will be ignored.");
                            break;
                    }
                }
                catch (IOException exception)
                {
                    // An IOException during handling, such as one from reading a document for
                    // upload, is logged and thrown again.
                    this.OnError(exception);
                }
            }
            else
            {
                PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "Received binary data for command " + this.currentCommand.ToString());
                switch (this.currentCommand)
                {
                    case EventCommand.IMAGE:
                        break;
                    case EventCommand.CHUNK:
                        break;
                    default:
                        PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Error, 1, "Received unexpected binary data for event '" + this.currentCommand.ToString() + "'. This binary data will be ignored.");
                        break;
                }
                // After one binary message the endpoint expects JSON events again, whatever the
                // announced command was.
                this.currentCommand = EventCommand.NOT_SET;
            }
        }

        private void SendConfig()
        {
            // Nothing is sent when neither a dictionary nor a name is set, and a dictionary wins
            // over a name.
            if (config == null && configName == null)
            {
                return;
            }
            if(config == null) {
                JSONEvent namedconfig = new JSONEvent(EventCommand.COMPARE_CONFIGURATION_NAME, configName);
                this.SendRequest(namedconfig.GetJSON());    
            } else {
            JSONEvent configuration = new JSONEvent(EventCommand.COMPARE_CONFIG, config);
            this.SendRequest(configuration.GetJSON());                
            }
        }
        
        /// <summary>
        /// Send configuration of the comparator properties if set.
        /// </summary>
        private void SendProperties()
        {
            if (properties == null)
            {
                return;
            }
            var jsonevent = new JSONEvent(EventCommand.COMPARE_PROPERTIES, properties);
             this.SendRequest(jsonevent.GetJSON());
        }
        internal void SendRequest(Byte[] jbytes) {
            ArraySegment<byte> requestContentData = new ArraySegment<byte>(jbytes);
            // Each request goes as one complete text frame, and the call blocks until it is sent.
            // currentSocket must already have been stored by OnMessage.
            var task = currentSocket.SendAsync(requestContentData, WebSocketMessageType.Text, true, CancellationToken.None);
            task.Wait();
        }
        
        private void UploadPdf(PdfData pdf, bool first)
        {
           // first selects the expected commands, otherwise the actual ones. The name event goes
           // as text, then SendContent sends the bytes as binary frames headed by the command
           // name.
           JSONEvent request = new JSONEvent(first ? EventCommand.PDF_EXPECTED : EventCommand.PDF_ACTUAL, pdf.GetName());

          SendRequest(request.GetJSON());
           //  send pdf binary content - a PDF File or a pdf uri
          pdf.SendContent(first ? EventCommand.PDF_EXPECTED_DATA : EventCommand.PDF_ACTUAL_DATA, ref currentSocket);
        }
        
        internal void Close()
        {
            if (currentSocket != null &&  currentSocket.State == WebSocketState.Open)
            {
                // Sends the close frame for the output side without waiting on the task. Once the
                // socket leaves Open, RPCClient's receive loop stops.
                currentSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Comparison done", CancellationToken.None);
            }
        }
               
    }
}
