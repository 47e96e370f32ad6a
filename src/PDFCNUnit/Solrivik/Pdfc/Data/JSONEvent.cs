using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using Solrivik.Pdfc.Viewer.Net;
using Newtonsoft.Json;


namespace PDFCNUnit.Solrivik.Pdfc.Data
{


    /// <summary>
    /// Receive and send events with a command enum and data as object, file, uri or stream
    /// </summary>
    public class JSONEvent
    {
        /// <summary>
        /// the actual command
        /// </summary>
        [JsonIgnore] private EventCommand command;
        
        /// <summary>
        /// the name of the event
        /// </summary>
        [JsonProperty(PropertyName = "event")]
        public string eventName;

        /// <summary>
        /// optional data of event (JSON)
        /// </summary>
        public object data;
        
        public JSONEvent(EventCommand command, object payload)
        {
            this.command = command;
            // The wire name is the member's Description where it has one, else its name, as
            // GetCommand reads it.
            this.eventName = EventCommandUtils.StringValueOf(command);
            this.data = payload;
        }
        
        /// <summary>
        ///  Read from UTF-8 encoded websocket bytes
        /// </summary>
        /// <param name="json">UTF-8 encoded data from websocket</param>
        /// <returns>converted JSONEvent object</returns>
       internal static JSONEvent FromJSON(byte[] json)
        {
            var buffer = new Char[json.Length];
            // The bytes are decoded as UTF-8 and then XOR-decoded with a fresh key. Each message
            // must therefore be encoded from the initial key as well.
            var chararrayreader = new EncodedReader(new MemoryStream(json));
            chararrayreader.Read(buffer,0,buffer.Length);
            var streamreader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(buffer)),Encoding.Default);
            JsonSerializer serializer = new JsonSerializer();
            JSONEvent evt = null;
            using (var jsonreader = new JsonTextReader(streamreader))
            {
                evt = serializer.Deserialize<JSONEvent>(jsonreader);
            }

            return evt;
        }

        /// <summary>
        /// Convert a command with one payload data to UTF-8 encoded JSON byte array.
        /// </summary>
        /// <param name="command">the command</param>
        /// <param name="payload">the data for the command, sample file name or data</param>
        internal static byte[] ToJSON(EventCommand command, object payload)
        {
            return new JSONEvent(command, payload).GetJSON();
        }

        /// <summary>
        /// Get the event name as an command enum.
        /// </summary>
        /// <returns>command</returns>
        internal EventCommand GetCommand() {
            // The command is resolved once from eventName and cached. An unrecognised name becomes
            // UNKNOWN instead of throwing.
            if (command == EventCommand.NOT_SET) {
                try {
                  command = (EventCommand) EventCommandUtils.EnumValueOf(typeof(EventCommand), eventName);
                } catch (Exception) {
       				command = EventCommand.UNKNOWN;
                }
            }
         return command;
        }

        internal T GetPayload<T>()
        {
         
            PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "GetPayload type "+data.GetType());
              Type type = typeof(T);
         // Json.NET deserialises integers into an object field as Int64. Without this narrowing,
         // the direct cast to int would throw InvalidCastException.
         if(type == typeof(int) && data.GetType() == typeof(Int64)) {
            PdfcServerInfo.pdfcTraceSource.TraceEvent(TraceEventType.Verbose, 1, "Must convert long to int "+(int)(Int64)data);
             object tmp = (int)(Int64)data;
             return (T)tmp;    
            }
         return (T)data;
        }

        /// <summary>
        /// convert the JSON event into an UTF-8 byte array
        /// </summary>
        /// <returns>an byte array(UTF-8) representation of the event</returns>
        internal byte[] GetJSON()
        {
            return ToJson(this);
        }
   
        private byte[] ToJson(object toserialize) {
            MemoryStream ms = new MemoryStream();
            // Each serialisation uses a new writer, so every message starts XOR-encoding from the
            // initial key.
            var writer = new EncodedWriter(ms);
            
            JsonSerializer serializer = new JsonSerializer();
            string serializedData = "";
            using (JsonTextWriter jsonwriter = new JsonTextWriter(writer))
            {
                    serializer.Serialize(jsonwriter, toserialize);
                    // The JSON is flushed through the encoder into the memory stream and then read
                    // back as UTF-8 text.
                    jsonwriter.Flush();
                    ms.Position = 0;
                    using(var tmpreader = new StreamReader(ms, Encoding.UTF8))
                    {
                        serializedData = tmpreader.ReadToEnd();
                    }
            }

            return Encoding.UTF8.GetBytes(serializedData);
        }

    }


}
