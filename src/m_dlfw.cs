/*
 * Runs a serial firmware download as a state machine that advances one protocol step per call to
 * Dlfw. The steps connect, set the packet number, check the firmware version, read the device ID,
 * compare or rewrite two config words, send the image in chunks, and then start it. Each command
 * goes through write, which builds a fixed txLen-byte frame in the shared m_acBuffer and records
 * its checksum. read then waits for an rxLen-byte reply and accepts it only when the echoed
 * checksum matches (and, if asked, the packet index). mayTry counts consecutive failures across
 * calls and switches to STA_ERROR once a step's limit is reached.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Config
{
    public class MyDlfw
    {
        /// <summary>
        /// Command words go into the first four bytes of each frame, little-endian, through
        /// val2buf; data chunks after the first use a literal command word in UpdateAPROM instead.
        /// </summary>
        const uint CMD_SYNC_PACKNO     = 0xA400A55A;
        const uint CMD_READ_VERSION    = 0xA600A55A;
        const uint CMD_READ_DEVICE_ID  = 0xB100A55A;
        const uint CMD_READ_CONFIG     = 0xA200A55A;
        const uint CMD_UPDATE_CONFIG   = 0xA100A55A;
        const uint CMD_UPDATE_APROM    = 0xA000A55A;
        const uint CMD_ERASE_ALL       = 0xA300A55A;
        const uint CMD_CONNECT         = 0xAE00A55A;
        const uint CMD_CONNECT_DRIVER  = 0xA900A55A;
        const uint CMD_RESEND          = 0xFF00A55A;
        const uint CMD_RUN_APROM       = 0xAB00A55A;

        /// <summary>
        /// Both read and write open this port if it is closed.
        /// </summary>
        SerialPort serialPort1;
        /// <summary>
        /// Holds the outgoing frame and later the incoming reply. write zeroes all 1024 bytes
        /// before building a frame, so a reply overwrites what was sent.
        /// </summary>
        byte[] m_acBuffer = new byte[1024];
        /// <summary>
        /// Only the driver and DMX types get a copy of this array in init. The READ_CONFIG,
        /// ERASE_ALL and WRITE_CONFIG states use its elements 0 and 1.
        /// </summary>
        uint [] newConfig;
        /// <summary>
        /// ReadConfig and UpdateConfig fill elements 0 and 1 with the words the device returns.
        /// </summary>
        internal uint[] curConfig = new uint[4];
        internal DlfwSta dlfwSta = DlfwSta.STA_INIT;

        //check
        uint m_uCmdIndex;
        /// <summary>
        /// Holds the 16-bit sum of the last frame sent; read compares the first two reply bytes (at
        /// offset i0) against it.
        /// </summary>
        ushort m_usCheckSum;

        //read
        uint m_deviceId = 0;
        byte m_version = 0;

        //dlfw
        internal uint m_uAPROM_Addr = 0;
        internal uint m_uAPROM_Offset = 0;
        /// <summary>
        /// Filled by UpdateSizeInfo from the masked cfg2 word; Dlfw checks that m_uAPROM_Offset
        /// plus the image length does not exceed it.
        /// </summary>
        internal uint m_uAPROM_Size = 0;
        /// <summary>
        /// m_EndAddr moves forward by each acknowledged chunk, so m_EndAddr - m_StartAddr is the
        /// number of image bytes sent so far.
        /// </summary>
        internal uint m_StartAddr = 0;
        internal uint m_EndAddr = 0;
        /// <summary>
        /// Length of the last chunk UpdateAPROM prepared; the resend state counts it again when the
        /// resend succeeds.
        /// </summary>
        internal uint m_wlen = 0;
        /// <summary>
        /// Count of consecutive failed steps, shared by all states through mayTry.
        /// </summary>
        uint retry   = 0;
        /// <summary>
        /// Device IDs compared against the value read from the device, in UpdateSizeInfo and in the
        /// reader branch of Dlfw.
        /// </summary>
        uint NDA102_UID   = 0xB05720;
        uint STM103_UID   = 0xA55A0103; //check stm32f103 isp
        uint NDA102SD_UID = 0xF25112;
        uint M251_UID     = 0xF25111;
        uint NDA102TD_UID = 0xF251C5;
        uint NDA102SE3_UID = 0xF25116;
        /// <summary>
        /// Decides frame sizes, whether config words are handled, and whether 16 bytes are left off
        /// the image length.
        /// </summary>
        DlfwType ndlfw ;

        /// <summary>
        /// Timeout in milliseconds for the connect reply; init sets it per download type.
        /// </summary>
        int conDelay=160;
        /// <summary>
        /// A value of 1 selects CMD_CONNECT_DRIVER and the fixed size rule in UpdateSizeInfo.
        /// </summary>
        byte flag_driver = 0;
        /// <summary>
        /// Every frame sent is exactly txLen bytes, and read waits for exactly rxLen waiting bytes.
        /// </summary>
        int txLen = 0;
        int rxLen = 0;

        public MyDlfw(SerialPort serialPort1, uint[] newConfig, DlfwType ndlfw, byte flag_driver)
        {
            init(serialPort1, newConfig, ndlfw,  flag_driver);
        }

        /// <summary>
        /// Sets frame sizes and timeouts for the download type. It also resets the addresses and
        /// puts the state machine back at STA_CONNECT, so calling it again restarts a download.
        /// </summary>
        public void init(SerialPort serialPort1, uint[] newConfig, DlfwType ndlfw, byte flag_driver)
        {
            this.flag_driver = flag_driver;
            this.ndlfw = ndlfw;
            this.serialPort1 = serialPort1;
            if (ndlfw == DlfwType.DLFW_DRIVER)
            {
                // Copying the values keeps later changes to the caller's array out of the config
                // comparison.
                this.newConfig = new uint[newConfig.Length];
                for (int i = 0; i < newConfig.Length; i++)
                {
                    this.newConfig[i] = newConfig[i];
                }
                // Driver replies are 80 bytes against 64-byte frames, so read takes the reply
                // header from offset 80 - 16 = 64.
                txLen = 64;
                rxLen = 80;
                conDelay = 160;
            }
            else if (ndlfw == DlfwType.DLFW_READER)
            {
                // The reader path never touches config words, so no copy of newConfig is made.
                txLen = 64;
                rxLen = 16;
                conDelay = 50;
            }
            else if (ndlfw == DlfwType.DLFW_DMX)
            {
                this.newConfig = new uint[newConfig.Length];
                for (int i = 0; i < newConfig.Length; i++)
                {
                    this.newConfig[i] = newConfig[i];
                }
                txLen = 64;
                rxLen = 16;
                conDelay = 50;
            }
            //struct
            m_uAPROM_Addr = 0;
            m_StartAddr = 0;
            m_EndAddr = 0;

            dlfwSta = DlfwSta.STA_CONNECT;
        }

        /// <summary>
        /// Copies len bytes into buf1 at offset1 from buf2 at offset2; the destination comes first.
        /// </summary>
        private void buf2buf(byte[] buf1, int offset1, byte[] buf2, int offset2, int len)
        {
            for (int i = 0; i < len; i++)
            {
                buf1[i + offset1] = buf2[i + offset2];
            }
        }
        private void setbuf(byte[] buf, byte val, int len)
        {
            for (int i = 0; i < len; i++)
            {
                buf[i] = val;
            }
        }
        /// <summary>
        /// Writes the low len bytes of val little-endian from index i0 and returns the next free
        /// index. For example, 0x12345678 with len 4 gives 78 56 34 12 and returns i0 + 4. Any len
        /// outside 1..4 writes nothing and returns i0.
        /// </summary>
        public byte val2buf(byte[] buf, byte i0, int len, uint val)
        {
            byte i = i0;
            if (len == 1)
            {
                buf[i++] = (byte)((val & 0xFF));
            }
            else if (len == 2)
            {
                buf[i++] = (byte)((val & 0xFF));
                buf[i++] = (byte)((val >> 0x08) & 0xFF);
            }
            else if (len == 3)
            {
                buf[i++] = (byte)((val & 0xFF));
                buf[i++] = (byte)((val >> 0x08) & 0xFF);
                buf[i++] = (byte)((val >> 0x10) & 0xFF);
            }
            else if (len == 4)
            {
                buf[i++] = (byte)((val & 0xFF));
                buf[i++] = (byte)((val >> 0x08) & 0xFF);
                buf[i++] = (byte)((val >> 0x10) & 0xFF);
                buf[i++] = (byte)((val >> 0x18) & 0xFF);
            }
            return i;
        }
        /// <summary>
        /// Reads len little-endian bytes from i0 into val and returns i0 + len. Any len outside
        /// 1..4 gives 0 and returns i0 unchanged.
        /// </summary>
        public int buf2val(byte[] buf, int i0, int len, out uint val)
        {
            if (len == 1)
            {
                val = (buf[i0]);
            }
            else if (len == 2)
            {
                val = (buf[i0 + 1]);
                val = val << 8;
                val = val | (buf[i0]);
            }
            else if (len == 3)
            {
                val = (buf[i0 + 2]);
                val = val << 8;
                val = val | (buf[i0 + 1]);
                val = val << 8;
                val = val | (buf[i0]);
            }
            else if (len == 4)
            {
                val = (buf[i0 + 3]);
                val = val << 8;
                val = val | (buf[i0 + 2]);
                val = val << 8;
                val = val | (buf[i0 + 1]);
                val = val << 8;
                val = val | (buf[i0]);
            }
            else
            {
                val = (0);
                return i0;
            }

            return (i0 + len);
        }
        /// <summary>
        /// Adds the bytes into a ushort, so the sum wraps at 16 bits; a byte total of 0x10002 gives
        /// 0x0002.
        /// </summary>
        private ushort Checksum(byte[] buf, int offset, int len)
        {
            ushort us = 0;
            for (int i = 0; i < len; i++)
            {
                us += buf[i + offset];
            }
            return us;
        }

        /// <summary>
        /// Reply layout from offset i0: a two-byte checksum at i0, the packet index at i0 + 4, and
        /// the payload from i0 + 8. At most maxLen payload bytes are copied into buf, limited to
        /// what arrived. Exceptions, including a read timeout from the port, are reported through
        /// MyUtil.DisplayException and return false.
        /// </summary>
        private bool read(byte[] buf, int maxLen, int timeout, bool bCheckIndex)
        {
            int iRet;
            try
            {
                if (serialPort1.IsOpen==false)
                {
                    serialPort1.Open();
                }

                uint uCheckSum;
                uint uPackNo;
                int i0 = 0;
                int delayMS;
                // Driver type (rxLen 80, txLen 64) gives i0 = 64; the reader and DMX types (rxLen
                // 16) give i0 = 0.
                i0 = (rxLen > txLen) ? (rxLen - 16) : (0);
                // The wait is rounded up to whole 10 ms polls; a timeout of 205 gives 21 polls.
                delayMS = timeout / 10;
                if (timeout % 10 > 0)
                    delayMS++;
                while (delayMS!=0)
                {
                    // The loop stops early only when exactly rxLen bytes are waiting; any other
                    // count waits the full time.
                    if (serialPort1.BytesToRead == rxLen)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                    delayMS--;
                }
                // SerialPort.Read can return fewer bytes than requested; iRet is the count
                // actually received.
                iRet = serialPort1.Read(m_acBuffer, 0, rxLen);
                if (iRet <= i0)
                    return false;
                buf2val(m_acBuffer, i0 + 0, 2, out uCheckSum);
                buf2val(m_acBuffer, i0 + 4, 4, out uPackNo);

                if (iRet >= 8)
                {
                    // With bCheckIndex false the packet index is ignored; sync, connect, resend
                    // and the data chunks use this.
                    if (bCheckIndex == false || uPackNo == m_uCmdIndex - 1)
                    {
                        if (uCheckSum == m_usCheckSum)
                        {
                            // On the reader type (i0 0, iRet 16), 8 payload bytes are available,
                            // and ReadDeviceID takes 4 of them.
                            if (maxLen > iRet - 8 - i0)
                            {
                                maxLen = iRet - 8 - i0;
                            }
                            if (buf!=null && maxLen>0)
                            {
                                buf2buf(buf, 0, m_acBuffer, i0 + 8, maxLen);
                            }
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                MyUtil.DisplayException("MyDlfw", ex);
                return false;
            }
        }

        /// <summary>
        /// Sends a full txLen frame whatever dwLen is: command, current index, payload, then zero
        /// padding. The payload is cut to txLen - 8 bytes.
        /// </summary>
        private bool write(uint uCmd, byte[] buf, int dwLen)
        {
            try
            {
                if (serialPort1.IsOpen == false)
                {
                    serialPort1.Open();
                }
                int bufLen;
                bufLen = txLen;
                var wlen = dwLen;
                if (wlen > bufLen - 8)
                    wlen = bufLen - 8;
                // Clearing first makes the unused payload bytes zero, both in the frame and in its
                // checksum.
                setbuf(m_acBuffer, 0, m_acBuffer.Length);
                val2buf(m_acBuffer, 0, 4, uCmd);
                val2buf(m_acBuffer, 4, 4, m_uCmdIndex);
                if (buf!=null&&wlen>0)
                {
                    buf2buf(m_acBuffer, 8, buf, 0, wlen);
                }
                m_usCheckSum = Checksum(m_acBuffer, 0, bufLen);

                // Dropping stale input before sending means the following read sees only bytes
                // that arrived after this frame.
                serialPort1.DiscardInBuffer();
                serialPort1.Write(m_acBuffer, 0, bufLen);

                // The index moves on only after a successful send; an exception leaves it
                // unchanged.
                m_uCmdIndex += 2;
                return true;
            }
            catch (Exception ex)
            {
                MyUtil.DisplayException("MyDlfw", ex);
                return false;
            }
        }

        /// <summary>
        /// Resets the packet index and sends 0xAA55AA55 as the payload. The reply's index is not
        /// checked, and later checked replies are matched against the indices that follow from this
        /// value.
        /// </summary>
        internal bool SyncPackno()
        {
            bool bret = false;
            byte i;
            byte [] buf = new byte[64];
            m_uCmdIndex = 0xAA55AA55;
            i = val2buf(buf, 0, 4, m_uCmdIndex);

            write(CMD_SYNC_PACKNO, buf, i);
            bret = read(null, 0, 200, false);
            return bret;
        }

        /// <summary>
        /// On failure ver keeps its previous value.
        /// </summary>
        internal bool ReadVersion(ref byte ver)
        {
            bool bret = false;
            byte [] buf = new byte[16];
            write(CMD_READ_VERSION, null, 0);
            bret = read(buf, 1, 200, true);
            if (bret)
            {
                ver = buf[0];
            }
            return bret;
        }

        /// <summary>
        /// Takes the device ID from the first four reply payload bytes, little-endian.
        /// </summary>
        internal bool ReadDeviceID(ref uint uID)
        {
            bool bret = false;
            byte[] buf = new byte[16];
            write(CMD_READ_DEVICE_ID, null, 0);
            bret = read(buf, 4, 200, true);
            if (bret)
            {
                buf2val(buf, 0, 4, out uID);
            }
            return bret;
        }
        /// <summary>
        /// Writes config[0] and config[1], so the array needs at least two elements.
        /// </summary>
        internal bool ReadConfig(uint []config)
        {
            bool bret = false;
            byte[] buf = new byte[16];
            write(CMD_READ_CONFIG, null, 0);
            bret = read(buf, 8, 200, true);
            if (bret)
            {
                buf2val(buf, 0, 4, out config[0]);
                buf2val(buf, 4, 4, out config[1]);
            }
            return bret;
        }

        /// <summary>
        /// Sends the two new words; the device's two reply words go into response, which Dlfw
        /// compares with what it sent.
        /// </summary>
        internal bool UpdateConfig(uint[] config, uint[] response)
        {
            bool bret = false;
            byte[] buf = new byte[16];
            byte i = 0;
            i = val2buf(buf, i, 4, config[0]);
            i = val2buf(buf, i, 4, config[1]);
            write(CMD_UPDATE_CONFIG, buf, 8);

            bret = read(buf, 8, 200, true);
            if (bret)
            {
                buf2val(buf, 0, 4, out response[0]);
                buf2val(buf, 4, 4, out response[1]);
            }
            return bret;
        }

        /// <summary>
        /// Sends one chunk of buf starting at cur_addr - start_addr and returns its length in wlen.
        /// The first chunk (cur_addr == start_addr) uses CMD_UPDATE_APROM with an 8-byte header of
        /// start address and total length. Later chunks carry image bytes only. With txLen 64,
        /// sendbuf is 56 bytes: a 100-byte image goes as 48 bytes, then 52.
        /// </summary>
        internal bool UpdateAPROM(uint start_addr, uint total_len, uint cur_addr, byte [] buf, ref uint wlen)
        {
            bool bret = false;
            byte i;
            int retLen = (int)(total_len - (cur_addr - start_addr));

            byte[] sendbuf = new byte[txLen - 8];
            int buf_offs = (int)(cur_addr - start_addr);
            if (start_addr == cur_addr)
            {
                if (retLen > sendbuf.Length - 8)
                {
                    retLen = sendbuf.Length - 8;
                }
                i = 0;
                i = val2buf(sendbuf, i, 4, start_addr);
                i = val2buf(sendbuf, i, 4, total_len);

                buf2buf(sendbuf, i, buf, buf_offs, retLen);
                // retLen + 8 never exceeds txLen - 8, so write keeps the whole header and chunk.
                bret = write(CMD_UPDATE_APROM, sendbuf, retLen + 8);
                if (bret)
                {
                    bret = read(null, 0, 500, false);
                }
            }
            else
            {
                if (retLen > sendbuf.Length)
                {
                    retLen = sendbuf.Length;
                }
                buf2buf(sendbuf, 0, buf, buf_offs, retLen);
                bret = write(0xA700A55A, sendbuf, retLen);
                if (bret)
                {
                    bret = read(null, 0, 400, false);
                }
            }
            // wlen is set even when sending failed, so a later successful resend counts this chunk
            // length.
            wlen = (uint)retLen;
            return bret;
        }

        /// <summary>
        /// Sends the new config words with the erase command and checks the reply's packet index.
        /// </summary>
        internal bool EraseAll(uint[] config)
        {
            bool bret = false;
            byte[] buf = new byte[16];
            byte i = 0;
            i = val2buf(buf, i, 4, config[0]);
            i = val2buf(buf, i, 4, config[1]);
            var sta = write(CMD_ERASE_ALL, buf, 8);
            if (sta)
            {
                bret = read(null, 0, 500, true);
            }
            return bret;
        }

        /// <summary>
        /// The command depends on flag_driver; either way the reply's first four bytes become
        /// m_deviceId, and the packet index is not checked.
        /// </summary>
        internal bool CMD_Connect()
        {
            bool bret = false;
            byte[] buf = new byte[16];
            if (flag_driver == 1)
            {
                if (write (CMD_CONNECT_DRIVER, null, 0))
                {
                    bret = read(buf, 4, this.conDelay, false);
                    if (bret)
                    {
                        buf2val(buf, 0, 4, out m_deviceId);
                    }
                }
            }
            else 
            {
                if (write (CMD_CONNECT, null, 0))
                {
                    bret = read(buf, 4, this.conDelay, false);
                    if (bret)
                    {
                        buf2val(buf, 0, 4, out m_deviceId);
                    }
                }
            }
            return bret;
        }
        /// <summary>
        /// Dlfw uses this after a failed data chunk; a good reply is treated as acknowledging that
        /// chunk.
        /// </summary>
        internal bool CMD_Resend()
        {
            bool bret = false;
            if (write (CMD_RESEND, null, 0))
            {
                bret = read(null, 0, 500, false);
            }
            return bret;
        }

        /// <summary>
        /// Sends the start command only and waits for no reply.
        /// </summary>
        internal bool RunAPROM()
        {
            return write(CMD_RUN_APROM, null, 0);
        }

        /// <summary>
        /// Sets start and offset to 0 and takes the size from low bits of cfg2, with the mask
        /// chosen by device ID. flag_driver 1 applies the 0x7fff mask whatever the ID is. For
        /// example, cfg2 = 0x18000 gives 0 under mask 0x7fff but 0x18000 under 0x1ffff. An unknown
        /// ID returns false and leaves m_uAPROM_Size as it was.
        /// </summary>
        internal bool UpdateSizeInfo(uint uID, uint cfg1, uint cfg2)
        {
            if (flag_driver == 1)
            {
                m_StartAddr = 0;
                m_uAPROM_Size = ((cfg2 & 0x7fff));
                m_uAPROM_Offset = 0x0;
                return true;
            }
            if (uID == NDA102_UID)
            {
                m_StartAddr = 0;
                m_uAPROM_Size = ((cfg2 & 0x7fff));
                m_uAPROM_Offset = 0x0;
                return true;
            }
            else if (uID == NDA102SD_UID)
            {
                m_StartAddr = 0;
                m_uAPROM_Size = ((cfg2 & 0xffff));
                m_uAPROM_Offset = 0x0;
                return true;
            }
            else if (uID == NDA102TD_UID)
            {
                m_StartAddr = 0;
                m_uAPROM_Size = ((cfg2 & 0xffff));
                m_uAPROM_Offset = 0x0;
                return true;
            }
            else if (uID == NDA102SE3_UID)
            {
                m_StartAddr = 0;
                m_uAPROM_Size = ((cfg2 & 0x1ffff));
                m_uAPROM_Offset = 0x0;
                return true;
            }
            else if (uID == M251_UID)
            {
                m_StartAddr = 0;
                m_uAPROM_Size = ((cfg2 & 0x1ffff));
                m_uAPROM_Offset = 0x0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Performs one step per call. It returns true while the download is still in progress,
        /// even after a failed attempt that has not used up its retries. It returns false when the
        /// state becomes STA_ERROR or after the start command is sent, so callers check dlfwSta to
        /// tell the two apart.
        /// </summary>
        public bool Dlfw(byte[] buf, int version)
        {
            bool bret = true;
            uint wlen;
            if (ndlfw == DlfwType.DLFW_DRIVER || ndlfw == DlfwType.DLFW_DMX)
            {
                // For driver and DMX, the last 16 bytes of buf are never sent or counted in the
                // size check.
                wlen = (uint)(buf.Length - 16);
            }
            else
            {
                wlen = (uint)(buf.Length);
            }

            switch (dlfwSta)
            {
                case DlfwSta.STA_CONNECT:

                    bret = CMD_Connect();
                    // Connect allows 50 consecutive failures; every other step allows 10.
                    mayTry(bret, 50);
                    if (bret )
                    {
                        dlfwSta = DlfwSta.STA_SYNC_PACKNO1;
                    }
                    break;

                case DlfwSta.STA_SYNC_PACKNO1:
                    bret = SyncPackno();
                    mayTry(bret, 10);
                    if (bret )
                    {
                        dlfwSta = DlfwSta.STA_READ_VERSION;
                    }
                    break;

                case DlfwSta.STA_READ_VERSION:
                    bret = ReadVersion(ref m_version);
                    mayTry(bret, 10);
                    if (bret )
                    {
                        // A version mismatch ends the download at once, with no retries.
                        if (version == m_version)
                        {
                            dlfwSta = DlfwSta.STA_READ_DEVICE_ID;
                        }
                        else
                        {
                            dlfwSta = DlfwSta.STA_ERROR;
                            return false;
                        }
                    }
                    break;

                case DlfwSta.STA_READ_DEVICE_ID:
                    bret = ReadDeviceID(ref m_deviceId);
                    mayTry(bret, 10);
                    if (bret )
                    {
                        // On the reader path, only STM103_UID moves on, using a fixed start
                        // address and skipping config. Any other ID leaves the state unchanged, so
                        // the next call reads the ID again.
                        if (ndlfw == DlfwType.DLFW_DRIVER || ndlfw == DlfwType.DLFW_DMX)
                        {
                            dlfwSta = DlfwSta.STA_READ_CONFIG;    
                        }
                        else if (ndlfw == DlfwType.DLFW_READER)
                        {
                            if (m_deviceId == STM103_UID)
                            {

                                m_StartAddr = 0x08008000;
                                m_EndAddr = m_StartAddr; //start addr = end addr
                                dlfwSta = DlfwSta.STA_SYNC_PACKNO2;
                            }
                        }
                    }
                    break;

                case DlfwSta.STA_READ_CONFIG:
                    bret = ReadConfig(curConfig);
                    mayTry(bret, 10);
                    if (bret )
                    {
                        // Matching config words skip the erase. The image must still fit: with
                        // m_uAPROM_Size 0x4000 and an image of 0x4010 bytes, the download ends in
                        // STA_ERROR.
                        if (curConfig[0] == newConfig[0] && curConfig[1] == newConfig[1])
                        {
                            UpdateSizeInfo(m_deviceId, curConfig[0], curConfig[1]);
                            
                            m_StartAddr = m_uAPROM_Addr + m_uAPROM_Offset;
                            m_EndAddr = m_StartAddr;
                            if (m_uAPROM_Size < m_uAPROM_Offset + wlen)
                            {
                                dlfwSta = DlfwSta.STA_ERROR;
                                return false;
                            }
                            dlfwSta = DlfwSta.STA_SYNC_PACKNO2;
                        }
                        else
                        {
                            // Differing config words lead to erasing the device and then writing
                            // newConfig.
                            dlfwSta = DlfwSta.STA_ERASE_ALL; 
                        }
                    }
                    break;
                case DlfwSta.STA_ERASE_ALL:
                    bret = EraseAll(newConfig);
                    mayTry(bret, 10);
                    if (bret )
                    {
                        dlfwSta = DlfwSta.STA_WRITE_CONFIG;                     
                    }
                    break;
                case DlfwSta.STA_WRITE_CONFIG:
                    bret = UpdateConfig(newConfig, curConfig);
                    mayTry(bret, 10);
                    if (bret )
                    {
                        // The device's echoed words must equal newConfig; otherwise the download
                        // ends in error.
                        if (curConfig[0] == newConfig[0] && curConfig[1] == newConfig[1])
                        {
                            UpdateSizeInfo(m_deviceId, curConfig[0], curConfig[1]);

                            m_StartAddr = m_uAPROM_Addr + m_uAPROM_Offset;
                            m_EndAddr = m_StartAddr;
                            if (m_uAPROM_Size < m_uAPROM_Offset + wlen)
                            {
                                dlfwSta = DlfwSta.STA_ERROR;
                                return false;
                            }
                            dlfwSta = DlfwSta.STA_SYNC_PACKNO2;
                        }
                        else
                        {
                            dlfwSta = DlfwSta.STA_ERROR;
                            return false;
                        }
                    }
                    break;

                case DlfwSta.STA_SYNC_PACKNO2:
                    // An empty image goes straight to the start command without sending data.
                    if (wlen != 0)
                    {
                        bret = SyncPackno();
                        mayTry(bret, 10);
                        if (bret )
                        {
                            dlfwSta = DlfwSta.STA_TX_FIRST_APROM;
                        }
                    }
                    else
                    {
                        dlfwSta = DlfwSta.STA_RUN_APROM;
                    }
                    break;

                case DlfwSta.STA_TX_FIRST_APROM:
                    // m_EndAddr equals m_StartAddr here, so UpdateAPROM takes its header path.
                    bret = UpdateAPROM(m_StartAddr, wlen, m_EndAddr, buf, ref m_wlen);
                    mayTry(bret, 10);
                    if (bret)
                    {
                        m_EndAddr += m_wlen;
                        dlfwSta = DlfwSta.STA_TX_NEXT_APROM;
                    }
                    break;

                case DlfwSta.STA_TX_NEXT_APROM:
                    // Done once the acknowledged bytes equal the image length; a 100-byte image
                    // with 64-byte frames finishes after 48 + 52.
                    if (wlen == (m_EndAddr - m_StartAddr))
                    {
                        dlfwSta = DlfwSta.STA_RUN_APROM;
                    }
                    else
                    {
                        bret = UpdateAPROM(m_StartAddr, wlen, m_EndAddr, buf, ref m_wlen);
                        mayTry(bret, 10);
                        if (bret)
                        {
                            m_EndAddr += m_wlen;
                            dlfwSta = DlfwSta.STA_TX_NEXT_APROM;
                        }
                        else
                        {
                            // A failed chunk moves to the resend state instead of repeating the
                            // chunk.
                            dlfwSta = DlfwSta.STA_TX_LAST_APROM;
                        }
                    }
                    break;

                case DlfwSta.STA_TX_LAST_APROM:
                    bret = CMD_Resend();
                    mayTry(bret, 10);
                    if (bret)
                    {
                        m_EndAddr += m_wlen;
                        dlfwSta = DlfwSta.STA_TX_NEXT_APROM;
                    }
                    else if (dlfwSta != DlfwSta.STA_ERROR)
                    {
                        dlfwSta = DlfwSta.STA_TX_LAST_APROM;
                    }
                    break;

                case DlfwSta.STA_RUN_APROM:
                    bret = RunAPROM();
                    // The download finishes with STA_OK, and returning false stops the caller's
                    // loop.
                    dlfwSta = DlfwSta.STA_OK;
                    return false;

                // Any state not handled above, such as STA_OK or STA_ERROR, restarts the download
                // at connect.
                default:
                    dlfwSta = DlfwSta.STA_CONNECT;
                    break;
            }

            return (dlfwSta == DlfwSta.STA_ERROR) ? false : true;
        }
        /// <summary>
        /// Counts consecutive failures and resets the count on any success. When the count reaches
        /// ntry, for example the tenth failure in a row with ntry 10, it sets STA_ERROR and clears
        /// the count.
        /// </summary>
        void mayTry(bool bret, int ntry)
        {
            if (bret == false)
            {
                retry++;
                if (retry >= ntry)
                {
                    dlfwSta = DlfwSta.STA_ERROR;
                    retry = 0;
                }
            }
            else
            {
                retry = 0;
            }
        }

    }
}
