/*
 * Builds command frames in a caller's buffer and packs or unpacks 1 to 4 byte integers with the
 * least significant byte first. set_cmd puts a four-byte header before the data and ends the frame
 * with an 8-bit additive check byte, and buf2val reads back what val2buf writes.
 */
namespace Config
{
    public class MyCmd
    {
        // frame: [0] index, [1] cmd1, [2] cmd2, [3] len, len data bytes, check byte (low byte of the sum before it)
        public void set_cmd(byte cmd1, byte cmd2, byte len, byte[] data, byte[] buf, out byte ndata, out byte nbuf, int index)
        {
            buf[0] = (byte)index;
            buf[1] = cmd1;
            buf[2] = cmd2;
            buf[3] = len;
            // n is 4 + len, so data needs at least len bytes and buf at least len + 5. For
            // example, index 0, cmd 0xA9/0x02 and len 0 give the frame 00 A9 02 00 AB, since the
            // sum wraps modulo 256.
            int n = MyUtil.buf2buf(buf, 4, data, 0, len);
            byte sum = 0;
            for (int i = 0; i < n; i++)
                sum += buf[i];
            buf[n++] = sum;
            ndata = len;
            nbuf = (byte)n;
        }

        /// <summary>
        /// Stores val least significant byte first and returns the index just past the last byte
        /// written. For example, val 0x1234 with len 2 writes 34 12. A len outside 1..4 writes
        /// nothing and returns i0.
        /// </summary>
        public byte val2buf(byte[] buf, byte i0, int len, uint val)
        {
            byte i = i0;
            if (len < 1 || len > 4)
                return i;
            for (int k = 0; k < len; k++)
                buf[i++] = (byte)(val >> (8 * k));
            return i;
        }

        /// <summary>
        /// Reads from the highest offset down while shifting left, so the byte at i0 ends up least
        /// significant. For example, 34 12 gives 0x1234. A len outside 1..4 leaves val at 0 and
        /// returns i0.
        /// </summary>
        public int buf2val(byte[] buf, int i0, int len, out uint val)
        {
            val = 0;
            if (len < 1 || len > 4)
                return i0;
            for (int k = len - 1; k >= 0; k--)
                val = (val << 8) | buf[i0 + k];
            return i0 + len;
        }
    }
}
