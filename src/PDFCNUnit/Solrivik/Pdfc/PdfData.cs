using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using PDFCNUnit.Solrivik.Pdfc.Data;

namespace PDFCNUnit.Solrivik.Pdfc
{
    /// <summary>
    /// A wrapper class for pdf content data
    /// </summary>
    internal class PdfData
    {
        /// <summary>
        /// the maximum size of one binary chunk sent to the server
        /// </summary>
        private const int SOCKET_OUTPUT_BUFFER_SIZE = 60000;
        /// <summary>
        /// the file name for file content
        /// </summary>
        string file = null;
        /// <summary>
        /// the name of the content for data content
        /// </summary>
        string name = null;
        /// <summary>
        /// the stream for data content
        /// </summary>
        Stream content = null;
        /// <summary>
        /// Uri for comparison without downloading content
        /// </summary>
        Uri uri = null;
        
        
        /// <summary>
        /// constructor for pdf content as file
        /// </summary>
        /// <param name="file">file name of pdf content</param>
        internal PdfData(string file)
        {
            this.file = file;
            // The upload name is the file name without its directory or extension.
            this.name = Path.GetFileNameWithoutExtension(file);
        }

        /// <summary>
        /// constructor for pdf content as uri
        /// </summary>
        /// <param name="uri">pointer to pdf content</param>
        internal PdfData(Uri uri)
        {
            this.uri = uri;
            // The URI's path is the name. The file is read later from its local path.
            this.name = uri.AbsolutePath;
        }
        /// <summary>
        /// constructor for pdf content as input stream
        /// </summary>
        /// <param name="name">the name as a pdf identifier</param>
        /// <param name="content">input stream of pdf content</param>
        internal PdfData(string name, Stream content)
        {
            this.name = name;
            this.content = content;
        }
        
        private Stream GetInputStream()
        {
            if(file != null) {
                  return new StreamReader(file).BaseStream;
            }
            if(content != null) {
                // A supplied stream is returned as is and is disposed by the using block in
                // SendContent.
                return content;
            }
            if(uri != null) {
                return new StreamReader(uri.LocalPath).BaseStream;
            }
            throw new IOException("No file content available");
        }
        
        /// <summary>
        /// commit the pdf content to the comparison server
        /// </summary>
        /// <param name="command">the type of data to upload</param>
        /// <param name="socket">session for content upload data</param>
        internal void SendContent(EventCommand command, ref ClientWebSocket socket)
        {
           using(Stream input = GetInputStream())
            {
                using(MemoryStream output = new MemoryStream()) {
                     input.CopyTo(output);
                     var data = output.ToArray();
                     PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "send the pdf file content : "+data.Length);
                     // send the binary content via a multiple chunk binary message
                     
                      ASCIIEncoding encoding = new ASCIIEncoding();
                      // The header names the data command, followed by a newline, in plain ASCII.
                      // It is not XOR-encoded like JSON events.
                      ArraySegment<byte> head = new ArraySegment<byte>(encoding.GetBytes(Enum.GetName(typeof(EventCommand),command)+"\n"));
                      
                      // The header, all chunks and the final part make up one binary WebSocket
                      // message. Only the last send sets endOfMessage.
                      Task task = socket.SendAsync(head, WebSocketMessageType.Binary, false, System.Threading.CancellationToken.None);
                      task.Wait();
                      
                      int chunkPos = 0;
                      // Chunks are at most 60000 bytes. For example, 150000 bytes are sent as
                      // 60000 and 60000 in the loop, then the final 30000.
                      int bytesLeft = Math.Min(SOCKET_OUTPUT_BUFFER_SIZE, data.Length);
                      ArraySegment<byte> buffer = new ArraySegment<byte>(data,0,bytesLeft);
                      // When the data fits in one chunk, the loop is skipped and the first segment
                      // is sent as the final part.
                      while(chunkPos + SOCKET_OUTPUT_BUFFER_SIZE < data.Length) {
                          Task intask = socket.SendAsync(buffer, WebSocketMessageType.Binary, false, System.Threading.CancellationToken.None);
                          intask.Wait();
                          chunkPos += SOCKET_OUTPUT_BUFFER_SIZE;
                          bytesLeft = Math.Min(SOCKET_OUTPUT_BUFFER_SIZE, data.Length - chunkPos);
                          buffer = new ArraySegment<byte>(data,chunkPos,bytesLeft);
                      }
                      // last part
                      Task lasttask = socket.SendAsync(buffer, WebSocketMessageType.Binary, true, System.Threading.CancellationToken.None);
                      lasttask.Wait();
                }
            }
        }

        internal string GetName()
        {
            return name;
        }
    }
}
