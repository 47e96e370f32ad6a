using System.IO;
using System.Text;

namespace Solrivik.Pdfc.Viewer.Net
{ 
    /// <summary>
    /// A wrapper class to encode/decode a gained
    /// text or character data from or to the stream.
    /// </summary>
    internal class EncodedReader: StreamReader
    {
        /// <summary>
        /// This is the running key, which starts at 71 like the writer's. After each character it
        /// becomes the decoded character, so both sides must process the same characters in the
        /// same order.
        /// </summary>
        private int xor = 71;
        
        internal EncodedReader(Stream stream) : base(stream, Encoding.UTF8, false)
        {
        }

        private int Decode(int ch)
        {
            // Negative values are the end-of-stream markers. They pass through unchanged and do
            // not advance the key.
            if (ch < 0)
            {
				return ch;
            }
            // The decoded character becomes the next key, matching EncodedWriter. For example,
            // with an encoded 6 and key 71, the result is 65 ('A'), and the next key is 65.
            ch = xor = ch ^ xor;
            xor &= 0xFF;
            return ch;
        }

        public override int Peek()
        {
            // Peek decodes with the current key but leaves it, so the Read that follows decodes the
            // same character alike.
            int ch = base.Peek();
            return ch < 0 ? ch : ch ^ xor;
        }


        public override int Read()
        {
            return Decode(base.Read());
        }

        public override int Read(char[] buffer, int index, int count)
        {
           // Only the characters actually read are decoded, from index up to the returned count.
           count = base.Read(buffer, index, count);
            for (int i = index; i < index + count; i++)
            {
                buffer[i] = (char)Decode(buffer[i]);
            }
            return count;
        }
    }
}
