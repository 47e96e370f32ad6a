/*
 * Runs one comparison against the server over a websocket and returns the number of differences.
 * PdfcAssert fills serverInfo, configuration or configurationName, expected and actual, then calls
 * RunComparison. The configuration properties write straight into the RPCClientEndpoint, which
 * does the protocol work. connect opens the socket with authentication headers and starts the
 * exchange by passing a locally built HANDSHAKE event to the endpoint. It then blocks in a receive
 * loop, handing each complete server message to the endpoint, until the socket is no longer open.
 * The endpoint's differencesCount is the result, with -1 and an error when no result arrived.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PDFCNUnit.Solrivik.Pdfc.Data;

namespace PDFCNUnit.Solrivik.Pdfc
{
    /// <summary>
    /// An RPCClient that connects against the PDFC comparator server and emits a comparison request.
    /// </summary>
    internal class RPCClient
    { 
        /// <summary>
        /// The comparison server information
        /// </summary>
        internal PdfcServerInfo serverInfo { get; set; }
        /// <summary>
        /// Optional configuration setup as key/value properties
        /// </summary>
        internal Dictionary<string, string> configuration
        {
            // Reads and writes the endpoint's config, so it must be set before RunComparison for
            // SendConfig to see it.
            get{
                return endpoint.config;
            }
            set{
                endpoint.config =value;    
            }
        }
        
        internal string configurationName
        {
            get{
                return endpoint.configName;
            }
            set{
                endpoint.configName =value;    
            }
        }
        
        /// <summary>
        /// Created together with the client, so the configuration properties can write into it
        /// before connect runs.
        /// </summary>
        private RPCClientEndpoint endpoint = new RPCClientEndpoint();
        /// <summary>
        /// Use cookie container pro user because of authentication cookies
        /// </summary>
        static Dictionary<string, CookieContainer> cookieContainers = new Dictionary<string, CookieContainer>();
        internal PdfData actual { get; set; }
        internal PdfData expected { get; set; }
        /// <summary>
        /// Set only by RunComparison when no result arrived. PdfcAssert reads it to turn a negative
        /// result into a failure carrying this message.
        /// </summary>
        internal Exception error { get; set; }
        
        /// <summary>
        /// Cancel the connection to the comparator service
        /// </summary>
        internal void Cancel()
        {
            PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "cancel was called");
            // SendRequest writes to the socket that the endpoint stored when it handled its first
            // message. A cancel therefore only reaches the server once connect has got to the
            // handshake.
            endpoint.SendRequest(JSONEvent.ToJSON(EventCommand.CANCEL, null));
        }
        /// <summary>
        /// Run the comparison of expected against actual
        /// with the optional configuration as key value pair
        /// </summary>
        /// <returns>number of differences between expected and actual (0 = equal, -1 = error)</returns>
        internal int RunComparison()
        {
            PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "run comparison was called");
            connect();
            // differencesCount stays -1 unless a SEND_RESULT event arrived before the socket left
            // the Open state.
            if (endpoint.differencesCount < 0) {
                error = new InvalidOperationException("The server closed the connection without a result.");
            }
            return endpoint.differencesCount;
        }
        
        private void connect() {
             
              // Where the framework has the internal HeaderInfoTable type, this uses reflection to
              // set IsRequestRestricted to false on every entry of its static HeaderHashTable.
              // That lets the Authorization and User-Agent headers below be set by hand. The table
              // is static, so the change holds for the whole process.
              Assembly _assembly = typeof(HttpWebRequest).Assembly;
              Type _type = _assembly.GetType("System.Net.HeaderInfoTable");
              if (_type != null)
              {
                  foreach (FieldInfo _field in _type.GetFields(BindingFlags.NonPublic | BindingFlags.Static))
                  {
                      if (_field.Name == "HeaderHashTable")
                      {
                          Hashtable _hashtable = _field.GetValue(null) as Hashtable;
                          foreach (string _key in _hashtable.Keys)
                              {
                              object _headerInfo = _hashtable[_key];
                              foreach (FieldInfo _field1 in _assembly.GetType("System.Net.HeaderInfo").GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
                              {
                                  if (_field1.Name == "IsRequestRestricted")
                                  {
                                      bool _headerValue = (bool)_field1.GetValue(_headerInfo);
                                      if (_headerValue)
                                          _field1.SetValue(_headerInfo, false);
                                  }
                              }
                              }
                          }
                      }
              }
              
              var socket = new ClientWebSocket();
              // The same user:password string keys the cookie containers and forms the Basic
              // header. For example, user "a" and password "b" give "a:b", which is sent Base64
              // encoded.
              var credentials = serverInfo.GetCredentials();
              CookieContainer cookieContainer;
              // Comparisons may run on parallel test threads and share this dictionary.
              lock(cookieContainers) {
                  // Each credential string gets one container that lives for the whole process.
                  // Later comparisons with the same credentials therefore send the cookies an
                  // earlier one received.
                  if(!cookieContainers.TryGetValue(credentials, out cookieContainer)) {
                      cookieContainer = new CookieContainer();    
                      cookieContainers[credentials] = cookieContainer;
                  }
              }
              socket.Options.Cookies = cookieContainer;
              socket.Options.UseDefaultCredentials = true;
              byte[] userPassword =  Encoding.UTF8.GetBytes(credentials);
              socket.Options.SetRequestHeader ("Authorization", "Basic "+ Convert.ToBase64String(userPassword));
              socket.Options.SetRequestHeader ("User-Agent", "PDFCNUNit/" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + " (Windows)");
              socket.Options.Credentials = new NetworkCredential(serverInfo.user, serverInfo.password);
              var connectPath = serverInfo.GetServicePath();
              var separatorIndex = connectPath.IndexOf(':');
              String prefix = "ws";
              if(separatorIndex > -1) {
              String scheme = connectPath.Substring(0,separatorIndex);
              if (scheme.EndsWith("s")) {
                  prefix = prefix + "s";  
              }
              prefix = prefix + connectPath.Substring(separatorIndex);
              connectPath = prefix;
              }
              Uri websocketAddress = new Uri(connectPath);
              // Blocks until the connection is open. A failed connect surfaces as an
              // AggregateException from the wait.
              EstablishConnection(ref socket, websocketAddress);
                
              // The documents must be on the endpoint before the handshake, because handling
              // HANDSHAKE uploads them at once.
              endpoint.Actual = actual;
              endpoint.Expected = expected;
              // No handshake is read from the server first. The client feeds its own HANDSHAKE
              // event to the endpoint, which sends the configuration, properties, both documents
              // and the verbosity before any receive.
              MakeHandshake(ref socket);
              byte[] buffer = new byte[10000];
              var segment = new ArraySegment<byte>(buffer);
              var message = new MemoryStream();
              // The loop ends once the socket leaves the Open state after a close from either
              // side. A message of zero bytes, such as a close frame, is never passed to the
              // endpoint.
              while(socket.State == WebSocketState.Open) {
                  PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "WebSocket is open ");
                  // Each receive blocks the calling thread. Messages larger than 10000 bytes
                  // arrive in several receives, which are joined until the end of the message.
                  var received = socket.ReceiveAsync(segment, CancellationToken.None).Result;
                  PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "Result : {0} , {1} , {2} , {3} , {4} ", received.ToString(), received.CloseStatus, received.CloseStatusDescription, received.Count, received.EndOfMessage);
                  message.Write(segment.Array, 0, received.Count);
                  if(received.EndOfMessage && message.Length > 0) {
                      endpoint.OnMessage(message.ToArray(), ref socket);
                      message.SetLength(0);
                  }
              }
              
        }

        private void MakeHandshake(ref ClientWebSocket socket)
        {
            PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "Make handshake was called");
            byte[] data = JSONEvent.ToJSON(EventCommand.HANDSHAKE, null);
            endpoint.OnMessage(data, ref socket);
        }
        
        private void EstablishConnection(ref ClientWebSocket socket, Uri uri)
        {
            PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "establish connect was called with Uri :"+uri);
            var task = socket.ConnectAsync(uri, CancellationToken.None);
            task.Wait();
        }
    }
}
