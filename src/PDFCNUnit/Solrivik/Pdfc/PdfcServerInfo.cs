/*
 * Holds the connection settings that RPCClient reads for each comparison: the websocket service
 * address, the optional user and password, and the shared trace source that every class here logs
 * to. SetServicePath turns a bare host or a root address into one whose path ends in /websocket.
 * SetLogLevel decides how much of the trace output reaches the default listener.
 */
using System;
using System.Diagnostics;

namespace PDFCNUnit.Solrivik.Pdfc
{
    
    /// <summary>
    /// PDFCs server information
    /// </summary>
    internal class PdfcServerInfo
    {
        /// <summary>
        /// TraceSource of Assert
        /// </summary>
        internal static TraceSource pdfcTraceSource = new TraceSource("PDFCAssert");
        
        /// <summary>
        /// The connection URI of the remote comparison service
        /// </summary>
        private string servicePath = "http://localhost:9900/websocket";
        /// <summary>
        /// User credentials (optional)
        /// </summary>
        internal string user;
        internal string password;
        
        internal void SetServicePath(String servicePath)
        {
            // A null path skips all normalizing and is stored as null.
            if(servicePath != null) {
            if(servicePath.IndexOf("://") < 0) {
                  servicePath = "http://" + servicePath;  
            }
            try {
                    String path = new Uri(servicePath).AbsolutePath;
                    if(path == null || path.Length == 0) {
                        servicePath = servicePath + "/websocket";
                    } else if (path.Equals("/")) {
                        if(servicePath.EndsWith("/")) {
                            servicePath = servicePath + "websocket";
                        } else {
                            servicePath = servicePath + "/websocket";
                        }
                    }
            } catch (Exception exc) when (exc is InvalidOperationException || exc is UriFormatException) {
                 // An address that Uri cannot parse is logged and is still stored unchanged.
                 pdfcTraceSource.TraceEvent(TraceEventType.Warning, 1, "Error with the service uri : "+exc.ToString());
            }
            }
            this.servicePath = servicePath;
        }
        
        internal void SetCredentials(string user, string password)
        {
            pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "set user credentials : "+user);
            this.user = user;
            this.password = password == null ? "" : password;
            
        }
        
        internal string GetCredentials()
        {
            // RPCClient uses this user:password string both as the Basic authorization value and
            // as the key of its cookie containers. A null user adds nothing before the colon.
            return user + ":"+password;
        }

        internal string GetServicePath()
        {
            return servicePath;
        }
        
        internal void SetLogLevel(SourceLevels level)
        {
            // Only the listener named Default is filtered, and nothing changes without it. The
            // switch opens to All so that this filter alone decides which events pass.
            if(pdfcTraceSource.Listeners["Default"] != null) {
           pdfcTraceSource.Listeners["Default"].Filter = new EventTypeFilter(level);
           pdfcTraceSource.Switch.Level = SourceLevels.All; 
            }
        }
        
    }
}
