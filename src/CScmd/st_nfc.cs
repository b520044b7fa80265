/*
 * Holds the state of one NFC exchange: a status, rx and tx lengths, an index, a flag and an 8-byte
 * UID packed into uid64. The receive buffer is always 512 bytes; the transmit buffer is the
 * caller's array, or a new 512-byte one when null is passed.
 */
using System;

namespace Config
{
    public struct st_nfc
    {
        public UInt64 uid64;
        public int sta;
        public int rxlen;
        public int txlen;
        public int index;
        public byte[] rxbuf;
        public byte[] txbuf;
        public bool bffm;

        public st_nfc(byte[] txbuf)
        {
            sta = 0;
            uid64 = 0;
            rxlen = 0;
            txlen = 0;
            rxbuf = new byte[256*2];
            if (txbuf != null)
                this.txbuf = txbuf;
            else
                this.txbuf = new byte[256 * 2];
            bffm = false;
            this.index = 0;
        }
        /// <summary>
        /// Packs buf[offset..offset+7] most significant byte first: bytes 01 02 … 08 give
        /// 0x0102030405060708. getUid writes the same order back into buf[0..7] and ignores any
        /// offset.
        /// </summary>
        public void setUid(byte[] buf, int offset)
        {
            this.uid64 = buf[offset];
            for (int i = 1; i < 8; i++)
            {
                this.uid64 <<= 8;
                this.uid64 += buf[offset + i];
            }
        }
        public void getUid(byte[] buf)
        {
            UInt64 v64 = this.uid64;
            for (int i = 7; i > -1; i--)
            {
                buf[i] = (byte)(v64 & 0xff);
                v64 >>= 8;
            }
        }
    }
}
