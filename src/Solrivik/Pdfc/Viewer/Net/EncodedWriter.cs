using System.IO;
using System.Text;

namespace Solrivik.Pdfc.Viewer.Net
{
    /// <summary>
    /// A wrapper class to encode/decode a written
    /// text or character data to or from the stream.
    /// </summary>
    internal class EncodedWriter: StreamWriter
    {
        /// <summary>
        /// No byte order mark is written, so the first bytes on the stream are already encoded
        /// characters.
        /// </summary>
        private static readonly UTF8Encoding UTF8_WITHOUT_BOM = new UTF8Encoding(false);

        /// <summary>
        /// The key starts at 71 and must match the initial key in EncodedReader.
        /// </summary>
        private int xor = 71;
        
        internal EncodedWriter(Stream stream) : base(stream, UTF8_WITHOUT_BOM)
        {

        }

        private char Encode(char value)
        {
             char ch = (char)(value ^ xor);
             // The next key is the plain character's low byte. For example, 'A' (65) is sent as 65
             // ^ 71 = 6, and the next key is 65.
             xor = value & 0xFF;
             return ch;
        }

        public override void Write(char value)
        {
            base.Write(Encode(value));
        }

        public override void Write(string value)
        {
             foreach (char ch in value)
             {
                 base.Write(Encode(ch));   
             }
        }

        public override void Write(char[] buffer, int index, int count)
        {
             for (int i = index; i < index + count; i++)
             {
                 // Each character is written encoded, so the caller's array stays as it is.
                 base.Write(Encode(buffer[i]));
             }
        }
    }
}
