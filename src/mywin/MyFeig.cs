/*
 * Drives a USB RFID reader through the FEDM SDK and answers framed requests on its behalf. A
 * one-second timer, started by OpenDev, keeps the link alive: until the reader is confirmed it can
 * scan, claim a free port name through MyNames, open it and run Check_dev to set bfindDev; after
 * that, isReady polls it and clears bfindDev on failure. write routes inventory, block read and
 * block write to helpers that send ISO 15693 requests, and the shared MyCmd wraps each result into
 * rxbuf. The block helpers search the tags of the last inventory, so an inventory must come first.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;

using FEDM.Core;                    // from sdk

using FEDM.Core.Utility;            // from sdk
using FEDM.Core.TagHandler;         // from sdk

namespace Config
{
    public partial class MyFeig : Form
    {
        /// <summary>
        /// Static, so every instance shares them: hasNewDevTimes counts down scans that saw more
        /// devices, and ndev0 keeps the device count from the previous scan.
        /// </summary>
        private static int hasNewDevTimes = 1;
        private static int ndev0 = 0;
        private bool bdebug = false;

        /// <summary>
        /// Shared frame helper that reads values out of request frames and builds every reply into
        /// rxbuf.
        /// </summary>
        private MyCmd iCmd;

        private string str_connect;
        private string str_remove;

        /// <summary>
        /// Port names claimed by the last getLdev; each is MyStr.feigPortKey followed by a USB
        /// device ID.
        /// </summary>
        public List<string> ldev; //读卡器列表
        private string portName;
        private FEDM.Core.ReaderModule iReader = null;
        private bool bInitDev = false;
        /// <summary>
        /// USB device ID parsed from portName by getHandle, or -1 when the name lacks the key;
        /// check_dev_ack reuses it to reconnect.
        /// </summary>
        private int handle = -1;

        /// <summary>
        /// bOpenDev is set once connecting and the first reader-info read succeed; bfindDev means
        /// the reader passed Check_dev and gates write; breqFindDev asks the next tick to scan and
        /// open.
        /// </summary>
        private bool bOpenDev = false;
        private bool breqFindDev = false;
        public bool bfindDev = false;

        /// <summary>
        /// While bCareful is true, outdbi adds each error to nException instead of resetting the
        /// count.
        /// </summary>
        private bool bCareful = false;
        private int nException = 0;

        private FEDM.Core.IInfoGroup.ReaderInfo iReaderInfo;
        /// <summary>
        /// Results of the last inventory in getUids; rdUserBlock and wrUserBlock look up tags in
        /// listTagHandler.
        /// </summary>
        private Dictionary<string, TH_Base> iTagList;
        private Dictionary<string, TH_Base>.ValueCollection listTagHandler;

        public MyFeig(MyCmd iCmd, string str_connect, string str_remove, bool bdebug) {
            InitializeComponent();

            this.iCmd = iCmd;
            this.str_connect = str_connect;
            this.str_remove = str_remove;
            this.bdebug = bdebug;

            ldev = new List<string>();     

            iReader = new FEDM.Core.ReaderModule();   // Create ReaderModule object

            if (iReader != null)
            {
                // If SetSize does not return 0, bInitDev stays false and OpenDev never connects.
                int iRes = iReader.IHmTable.SetSize(50);
                bInitDev = (iRes == 0);
            }
        }

        /// <summary>
        /// Reports whether the latest USB scan found more readers than the previous one. Example:
        /// counts 0 then 1 give ndev1 &gt; ndev0, and hasNewDevTimes drops from 1 to 0, which is
        /// not above 0, so true is returned. A count that is unchanged or lower resets
        /// hasNewDevTimes to 1. On an exception ndev0 becomes 0, so the next scan that finds any
        /// reader counts as an increase.
        /// </summary>
        public static bool hasNeDev()
        {
            bool btru = false;
            try
            {
                List<FEDM.Core.Utility.UsbManager.ScanListItem> iScanList = FEDM.Core.Utility.UsbManager.Instance.Scan(15);//Search Read USB Ports 
                int ndev1 = iScanList.Count;
                btru = ndev1 > ndev0; // add dev
                if (btru)
                {
                    hasNewDevTimes--;
                    if (hasNewDevTimes > 0)
                        btru = false;
                }
                else
                    hasNewDevTimes = 1;
                ndev0 = ndev1;
            }
            catch (Exception e)
            {
                ndev0 = 0;
                Debug.Write(e.Message);
            }
            return btru;
        }
        /// <summary>
        /// Connects only when portName yields a device ID and the SDK table was sized. The
        /// reader-info read right after connecting confirms that the reader answers; an exception
        /// leaves bOpenDev false and the timer off. On success the timer starts, so timer_tick goes
        /// on to Check_dev.
        /// </summary>
        internal void OpenDev(string portName)
        {
            handle = getHandle(portName);
            if (handle != -1 && bInitDev)
            {
                try
                {
                    iReader.IPort.ConnectUSB((uint)handle);
                    iReaderInfo = iReader.IInfo.ReadReaderInfo();
                    this.portName = portName;
                    bOpenDev = true;
                    timer1.Enabled = true;
                }
                catch (Exception e)
                {
                    outdbi(e.Message);
                }
            }
        }
        /// <summary>
        /// Clearing both flags makes write return 0 until a later open and check succeed; if
        /// DisConnect throws, the flags keep their values.
        /// </summary>
        internal void CloseDev()
        {
            try
            {
                iReader.IPort.DisConnect();
                bOpenDev = false;
                bfindDev = false;
            }
            catch (Exception e)
            {
                outdbi(e.Message);
            }
        }
        /// <summary>
        /// Stops the timer first so that no tick runs Check_dev or isReady against a reader being
        /// disconnected, then releases the port name in MyNames.
        /// </summary>
        internal void CloseObj()
        {
            try
            {
                timer1.Enabled = false;
                CloseDev();
                MyNames.del(portName);
            }
            catch (Exception e)
            {
                outdbi(e.Message);
            }
        }
        /// <summary>
        /// Reads the frame as follows: bytes 1 and 2 select the command and byte 3 is a length; the
        /// helpers take an 8-byte UID at offset 4 and a 2-byte address at offset 12. Returns the
        /// reply length that set_cmd put in rxbuf, or 0 when no reader is confirmed, the command
        /// pair is not handled, or the helper returns 0.
        /// </summary>
        internal byte write(byte[] txbuf, byte txlen, bool bffm, bool bnfc, byte[] rxbuf)
        {
            byte rxlen = 0;
            #region 空模块
            // With no confirmed reader nothing is sent to the tag and rxbuf is left as it was.
            if (!bfindDev)
                return rxlen;
            #endregion
            byte cmd1 = txbuf[1];
            byte cmd2 = txbuf[2];
            int len = txbuf[3];
            switch (cmd1)
            {
                case 0xa7:
                    {
                        switch (cmd2)
                        {
                            case 0x03: //WRITE BLOCK
                                {
                                    len = wrUserMem(txbuf, rxbuf, ref rxlen,cmd2,ref len);
                                } break;
                            default: break;
                        }
                    } break;
                case 0xa9:
                    {
                        switch (cmd2)
                        {
                            case 0x02: //TYPEB_IDENTIFY
                                    len = rdUid(txbuf, rxbuf, ref rxlen, cmd2, ref len);
                                break;
                            case 0x03: //READ BLOCK
                                {
                                    len = rdUserMem(txbuf, rxbuf, ref rxlen, cmd2, ref len);
                                } break;
                            default: break;
                        }
                    } break;
            }
            return rxlen;
        }

        /// <summary>
        /// Runs an inventory and packs the UIDs, 8 bytes each, into rxdata: three tags give 24
        /// bytes. The reply is built with command byte 0xaa and the request's cmd2. When no tag is
        /// found, ret is 0 and rxlen stays 0.
        /// </summary>
        private int rdUid(byte[] txbuf, byte[] rxbuf, ref byte rxlen, byte cmd2, ref int len)
        {
            int ret;
            ISO15693_UIDPARAM Uid = default(ISO15693_UIDPARAM);
            Uid.uid = new byte[200];
            ret = getUids(ref Uid);
            if (ret > 0)
            {
                byte rlen = 0;
                byte[] rxdata = new byte[256];
                // getUids stops at 25 tags, so n is at most 25 × 8 = 200, which fits the byte cast
                // and the 256-byte rxdata.
                UInt32 n = Uid.num * 8;
                rlen = (byte)MyUtil.buf2buf(rxdata, rlen, Uid.uid, 0, (byte)n);
                iCmd.set_cmd(0xaa, cmd2, rlen, rxdata, rxbuf, out rlen, out rxlen, 0);
                rxlen--;
            }
            return ret;
        }
        /// <summary>
        /// Switches the protocol and runs an inventory, replacing iTagList and listTagHandler for
        /// later block reads and writes. Each IDD hex string is cut to its first 16 hex digits, 8
        /// bytes, and appended to pUid.uid. The loop stops at 25 tags, which exactly fills the
        /// 200-byte buffer rdUid allocates. num is written only if the loop ends without an
        /// exception.
        /// </summary>
        private int getUids(ref ISO15693_UIDPARAM pUid)
        {
            int n = 0;
            try
            {
                byte[] buf_uid = pUid.uid;
                int j = 0;
                iReader.ICmd.SendProtocol(0x69);
                iTagList = iReader.ITag.Inventory(true, 0x00, 1);
                listTagHandler = iTagList.Values;
                if (listTagHandler == null)
                    return n;
                foreach (TH_Base t in listTagHandler)
                {
                    string sUid = t.GetIDD();
                    byte[] buf = HexConvert.HexStringToByteArray(sUid, 0, 16);
                    j = MyUtil.buf2buf(buf_uid, j, buf, 0, 8);
                    n++;
                    if (n >= 25) break;
                }
                pUid.num = (uint)n;
            }
            catch (Exception e)
            {
                outdbi(e.Message);
            }
            return n;
        }

        /// <summary>
        /// Converts the request to 4-byte block units: the 2-byte value at offset 12 and the 1-byte
        /// value at offset 14 are each divided by 4. Example: address 8 and length 16 give block 2
        /// and 4 blocks. Remainders are dropped, so a length of 6 reads only 1 block.
        /// </summary>
        private int rdUserMem(byte[] txbuf, byte[] rxbuf, ref byte rxlen, byte cmd2, ref int len)
        {
            int ret;
            UInt32 u;
            byte[] puid = new byte[8];
            ISO15693_BLOCKPARAM block = default(ISO15693_BLOCKPARAM);
            // 64 bytes hold at most 16 blocks of 4 bytes.
            block.block = new byte[64];
            MyUtil.buf2buf(puid, 0, txbuf, 4, 8);
            iCmd.buf2val(txbuf, 12, 2, out u);
            block.addr = u/4;
            iCmd.buf2val(txbuf, 14, 1, out u);
            block.num = u/4;
            ret = rdUserBlock(puid, ref block);
            if (ret > 0)
            {
                byte rlen = 0;
                byte[] txdata = new byte[256];
                // The reply echoes the 10 request bytes at offset 4, the UID and address, and then
                // num × 4 data bytes; 4 blocks give 26 bytes.
                rlen = (byte)MyUtil.buf2buf(txdata, rlen, txbuf, 4, 10);
                u = block.num * 4;
                rlen = (byte)MyUtil.buf2buf(txdata, rlen, block.block, 0,(byte)u);
                iCmd.set_cmd(0xaa, cmd2, rlen, txdata, rxbuf, out rlen, out rxlen, 0);
                rxlen--;
            }
            return ret;
        }
        /// <summary>
        /// Finds the tag from the last inventory whose UID equals pUid and reads pBlock.num blocks
        /// from pBlock.addr into pBlock.block. Returns the bytes copied, num × 4, or 0 when no UID
        /// matches, the read fails, or listTagHandler is null, since the foreach then throws and
        /// the catch returns 0. The ST25DVxxK test comes first, so those tags take the
        /// transparent-command path and never reach ReadMultipleBlocks.
        /// </summary>
        private int rdUserBlock(byte[] pUid, ref ISO15693_BLOCKPARAM pBlock)
        {
            int n = 0;
            try
            {
                foreach (TH_Base t in listTagHandler)
                {
                    string sUid = t.GetIDD();
                    byte[] buf = HexConvert.HexStringToByteArray(sUid, 0, 16);
                    if (!MyUtil.isEqual(buf, pUid, 8))
                        continue;
                    if (t is TH_ISO15693_STM_ST25DVxxK)
                    {
                        TH_ISO15693_STM th = (TH_ISO15693_STM)t;
                        uint blksz = 4;
                        byte[] Data = null;
                        int j = 0;
                        byte[] buf_data = pBlock.block;
                        byte Flags = 1;
                        UInt32 rTimeout = 0x218;
                        UInt32 rLength = 0;
                        UInt32 Option = 0;
                        UInt32 DSFID_Value = 0;
                        byte[] sendBuffer = new byte[14];
                        sendBuffer[0] = 0x22;
                        sendBuffer[1] = 0x33;                   // Read Multiple Blocks
                        // The UID goes in reversed, last parsed byte first, because ISO 15693
                        // addressed requests carry the UID least significant byte first.
                        sendBuffer[2] = buf[7];
                        sendBuffer[3] = buf[6];
                        sendBuffer[4] = buf[5];
                        sendBuffer[5] = buf[4];
                        sendBuffer[6] = buf[3];
                        sendBuffer[7] = buf[2];
                        sendBuffer[8] = buf[1];
                        sendBuffer[9] = buf[0];
                        // The block number and the count take two bytes each, low byte first; the
                        // count is sent as num − 1, so 4 blocks go out as 3.
                        sendBuffer[10] = (byte)(pBlock.addr & 0xff);       // FirstBlockNumber
                        sendBuffer[11] = (byte)(pBlock.addr >> 8);         // FirstBlockNumber
                        sendBuffer[12] = (byte)((pBlock.num - 1) & 0xff);  // NumberOfBlocks
                        sendBuffer[13] = (byte)((pBlock.num - 1) >> 8);     // NumberOfBlocks
                        int ret = th.TransparentCommand
                            (Flags, rTimeout, rLength, Option, DSFID_Value, sendBuffer, out Data);
                        // Drops the first response byte and keeps at most the 64 bytes after it,
                        // matching the 64-byte block buffer.
                        byte[] sReadData = new byte[64];
                        if (Data != null)
                        {
                            for (int i = 1, p = 0; i < 65 && i < Data.Length; i++, p++)
                            {
                                sReadData[p] = Data[i];
                            }
                        }
                        if (ret == 0)
                        {
                            // n comes from the requested block count, not from Data.Length.
                            n = (int)pBlock.num * (int)blksz;
                            MyUtil.buf2buf(buf_data, j, sReadData, 0, n);
                        }
                        else
                        {
                            Console.WriteLine(iReader.GetStatusText(
                              iReader.GetLastStatus()));
                        }
                        // Only the first tag with a matching UID is read.
                        break;
                    }
                    if (t is TH_ISO15693_STM)
                    {
                        TH_ISO15693_STM th = (TH_ISO15693_STM)t;
                        UInt32 ret;
                        uint blksz = 4;
                        byte[] sReadData = null;
                        int j = 0;
                        byte[] buf_data = pBlock.block;
                        // The SDK returns the tag's real block size in blksz, and n is computed
                        // from it.
                        ret = th.ReadMultipleBlocks(pBlock.addr, pBlock.num, out blksz, out sReadData);
                        if (ret == 0)
                        {
                            n = (int)pBlock.num * (int)blksz;
                            MyUtil.buf2buf(buf_data, j, sReadData, 0,n);
                        }
                        else
                        {
                            Console.WriteLine(iReader.GetStatusText(
                              iReader.GetLastStatus()));
                        }
                        break;
                    }
                }
            }
            catch
            {
                return n;
            }
            return n;
        }

        /// <summary>
        /// Length byte 3 also counts the 8-byte UID and the 2-byte address, so 10 is subtracted to
        /// leave the data size; the data starts at offset 14. Example: length 18 gives 8 data
        /// bytes, block.num 2, at block u/4. A size that is not a multiple of 4 loses its tail from
        /// num, although all len bytes are still copied.
        /// </summary>
        private int wrUserMem(byte[] txbuf, byte[] rxbuf, ref byte rxlen, byte cmd2, ref int len) 
        {
            int ret;
            UInt32 u;
            byte[] puid = new byte[8];
            ISO15693_BLOCKPARAM block = default(ISO15693_BLOCKPARAM);
            block.block = new byte[64];
            MyUtil.buf2buf(puid, 0, txbuf, 4, 8);
            iCmd.buf2val(txbuf, 12, 2, out u);
            len = len - 10;
            block.addr = u/4;
            block.num = (uint)(len / 4);
            MyUtil.buf2buf(block.block, 0, txbuf, 14, len);
            ret = wrUserBlock(puid, block);
            if (ret > 0)
            {
                byte[] txdata = new byte[64];
                byte rlen = 0;
                // The reply echoes the UID and address, appends one byte from val2buf, and uses
                // command byte 0xa8.
                rlen = (byte)MyUtil.buf2buf(txdata, rlen, txbuf, 4, 10);
                rlen = iCmd.val2buf(txdata, rlen, 1, 0);
                iCmd.set_cmd(0xa8, cmd2, rlen, txdata, rxbuf, out rlen, out rxlen, 0);
                rxlen--;
            }
            return ret;
        }
        /// <summary>
        /// Writes pBlock to the tag whose UID matches, reads the range back and compares it byte by
        /// byte; a failed command or a mismatch returns 0, otherwise num × 4. Tags with another UID
        /// are skipped, and a matching tag of neither STM type ends the search with 0.
        /// </summary>
        private int wrUserBlock(byte[] pUid, ISO15693_BLOCKPARAM pBlock)
        {
            int n = 0;
            byte[] Data = null;
            try
            {
                foreach (TH_Base t in listTagHandler)
                {
                    string sUid = t.GetIDD();
                    byte[] buf = HexConvert.HexStringToByteArray(sUid, 0, 16);
                    if (!MyUtil.isEqual(buf, pUid, 8))
                        continue;
                    if (t is TH_ISO15693_STM_ST25DVxxK)
                    {
                        TH_ISO15693_STM th = (TH_ISO15693_STM)t;
                        byte[] UID = HexConvert.HexStringToByteArray(t.GetIDD());
                        byte Flags = 2;
                        UInt32 rTimeout = 24;
                        UInt32 rLength = 0x0;
                        UInt32 Option = 0x0;

                        byte[] SendBuffer = new byte[30];
                        UInt32 StartAt = pBlock.addr;
                        UInt32 fblk = pBlock.addr;
                        UInt32 j = 0;
                        UInt32 blksz = 4;
                        int ret=0;
                        // Sends the data in chunks of up to four blocks over (num + 3) / 4 passes;
                        // each pass copies 16 bytes from pBlock.block and puts the chunk's block
                        // count minus one in byte 12. Example: num 6 gives two passes with counts
                        // 3 and 1, starting at addr and at addr + 4.
                        for (int i = 0; i < (pBlock.num + 3)/4; i++)
                        {
                            SendBuffer[0] = 0x22;
                            SendBuffer[1] = 0x34; // Write Single Block command
                            SendBuffer[2] = UID[7];
                            SendBuffer[3] = UID[6];
                            SendBuffer[4] = UID[5];
                            SendBuffer[5] = UID[4];
                            SendBuffer[6] = UID[3];
                            SendBuffer[7] = UID[2];
                            SendBuffer[8] = UID[1];
                            SendBuffer[9] = UID[0];
                            SendBuffer[10] = (byte)(StartAt & 0xff);
                            SendBuffer[11] = (byte)(StartAt >> 8) ;
                            SendBuffer[12] = (byte)(Math.Min(pBlock.num - i * 4, 4) - 1);
                            SendBuffer[13] = 0;
                            SendBuffer[14] = pBlock.block[j++];
                            SendBuffer[15] = pBlock.block[j++];
                            SendBuffer[16] = pBlock.block[j++];
                            SendBuffer[17] = pBlock.block[j++];
                            SendBuffer[18] = pBlock.block[j++];
                            SendBuffer[19] = pBlock.block[j++];
                            SendBuffer[20] = pBlock.block[j++];
                            SendBuffer[21] = pBlock.block[j++];
                            SendBuffer[22] = pBlock.block[j++];
                            SendBuffer[23] = pBlock.block[j++];
                            SendBuffer[24] = pBlock.block[j++];
                            SendBuffer[25] = pBlock.block[j++];
                            SendBuffer[26] = pBlock.block[j++];
                            SendBuffer[27] = pBlock.block[j++];
                            SendBuffer[28] = pBlock.block[j++];
                            SendBuffer[29] = pBlock.block[j++];
                            ret = th.TransparentCommand
                                (Flags, rTimeout, rLength, Option, 0x00, SendBuffer, out Data);
                            // The first failed chunk ends with 0; chunks already sent stay
                            // written.
                            if (ret != 0)
                            {
                                return 0;
                            }
                            else
                                StartAt += 4;
                        }
                        // The read-back uses the same request layout as rdUserBlock, starting from
                        // the first block fblk; rTimeout grows with the data, so 2 blocks give (8
                        // + 3) × 8 = 88.
                        Flags = 1;
                        rTimeout = ((pBlock.num * 4) + 3) *8;
                        rLength = 0x0;
                        Option = 0x0;

                        byte[] sendBuffer = new byte[14];
                        sendBuffer[0] = 0x22;
                        sendBuffer[1] = 0x33;                   // Read Multiple Blocks
                        sendBuffer[2] = UID[7];
                        sendBuffer[3] = UID[6];
                        sendBuffer[4] = UID[5];
                        sendBuffer[5] = UID[4];
                        sendBuffer[6] = UID[3];
                        sendBuffer[7] = UID[2];
                        sendBuffer[8] = UID[1];
                        sendBuffer[9] = UID[0];
                        sendBuffer[10] = (byte)(fblk & 0xff);       // FirstBlockNumber
                        sendBuffer[11] = (byte)(fblk >> 8);         // FirstBlockNumber
                        sendBuffer[12] = (byte)((pBlock.num-1) & 0xff);  // NumberOfBlocks
                        sendBuffer[13] = (byte)((pBlock.num-1) >> 8 );    // NumberOfBlocks
                        ret = th.TransparentCommand
                            (Flags, rTimeout, rLength, Option, 0x00, sendBuffer, out Data);
                        if (ret != 0)
                        {
                            return 0;
                        }
                        if(Data!=null)
                        {
                            // Response byte 0 is skipped, so Data[i] is compared with
                            // pBlock.block[i − 1] across num × 4 bytes.
                            for (int i = 1, p= 0; i < (pBlock.num * 4)+1; i++,p++)
                            {
                                if (pBlock.block[p] != Data[i])
                                    return 0;
                            }
                        }
                        n = (int)pBlock.num * (int)blksz;
                        // Goes on scanning the later tags; n keeps this tag's result unless
                        // another tag with the same UID changes it.
                        continue;
                    }
                    if (t is TH_ISO15693_STM)
                    {
                        TH_ISO15693_STM th = (TH_ISO15693_STM)t;
                        UInt32 ret;
                        uint blksz = 4;

                        byte[] buf_data = pBlock.block;
                        ret = th.WriteMultipleBlocks(pBlock.addr, pBlock.num, blksz, buf_data);
                        if (ret == 0)
                        {
                            ret = th.ReadMultipleBlocks
                                    (pBlock.addr, pBlock.num, out blksz, out Data);
                            // Checks every byte the read-back returned against pBlock.block.
                            for (int i = 0; i < Data.Length; i++ )
                            {
                                if (pBlock.block[i] != Data[i])
                                    return 0;
                            }
                            n = (int)pBlock.num * (int)blksz;
                        }
                        else
                        {
                            return 0;
                        }
                        break ;
                    }
                    return 0;
                }
            }
            catch
            {
                return 0;
            }
            return n;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            timer_tick();
        }

        /// <summary>
        /// Runs once per 1000 ms timer interval. With a confirmed reader it only polls through
        /// isReady. Otherwise a pending breqFindDev scans, claims every free reader, opens the
        /// first and releases the rest in MyNames; then, if a port is open, Check_dev runs with
        /// bCareful on so that errors build up in nException. A reader that fails isReady is
        /// therefore rechecked, and reconnected if needed, on the next tick.
        /// </summary>
        internal void timer_tick()
        {
            //default:  1s_ticker
            if (bfindDev)
                isReady();
            else
            {
                if (breqFindDev)
                {
                    breqFindDev = false;
                    // maxnp 0 puts no limit on how many free readers are claimed.
                    getLdev(0);//扫描所有能用的读卡器
                    if (ldev.Count > 0)
                    {
                        portName = ldev[0];
                        OpenDev(portName);
                        // Only the opened reader stays claimed; the other names go back to
                        // MyNames.
                        ldev.Remove(portName);
                        if (ldev.Count > 0)
                            for (int i = 0; i < ldev.Count; i++)
                                MyNames.del(ldev[i]);
                    }
                }
                if (bOpenDev)
                {
                    bCareful = true;
                    bfindDev = Check_dev();
                }
            }

        }
        /// <summary>
        /// Reads the reader info and checks the port; a failure or an exception clears bfindDev but
        /// leaves bOpenDev set, so the next tick takes the Check_dev path.
        /// </summary>
        private void isReady()
        {
            bool btru = false;
            try
            {
                btru = bInitDev && bOpenDev;
                if (btru)
                {
                    iReaderInfo = iReader.IInfo.ReadReaderInfo();
                    btru = iReader.IPort.IsConnected();
                }
                if (!btru)
                    bfindDev = false;
            }
            catch (Exception e)
            {
                outdbi(e.Message);
                bfindDev = false;
            }
        }
  
        /// <summary>
        /// Reverses the naming in getDevs: it strips MyStr.feigPortKey and parses the rest as the
        /// USB device ID, so a name built from device ID 1234 gives 1234. Returns -1 when the key
        /// is absent, which OpenDev treats as no device.
        /// </summary>
        private static int getHandle(string portName)
        {
            if (!portName.Contains(MyStr.feigPortKey))
                return -1;
            return MyUtil.ToInt(portName.Replace(MyStr.feigPortKey,""));
        }
        /// <summary>
        /// Adds feigPortKey plus the device ID for each scanned USB device not already in the list,
        /// and returns true if at least one was added. A scan exception is logged and the list
        /// keeps what it already held.
        /// </summary>
        private bool getDevs(ref List<string> ldev)
        {
            bool btru = false;
            try
            {
                List<FEDM.Core.Utility.UsbManager.ScanListItem> iScanList = FEDM.Core.Utility.UsbManager.Instance.Scan(15);//Search Read USB Ports 
                if (iScanList.Count > 0)
                {
                    foreach (FEDM.Core.Utility.UsbManager.ScanListItem i in iScanList)
                    {
                        uint devid = i.deviceID;
                        string str = MyStr.feigPortKey + Convert.ToString(devid);
                        if (!ldev.Contains(str))
                        {
                            ldev.Add(str);
                            btru = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                outdbi(e.Message);
            }
            return btru;
        }
        /// <summary>
        /// Rebuilds ldev from free readers: it first releases this instance's own portName claim,
        /// then claims and adds each scanned name that MyNames reports free. A maxnp above 0 caps
        /// the count; 0 or less takes all of them. Clearing bCareful makes outdbi reset nException
        /// during the scan.
        /// </summary>
        public List<string> getLdev(int maxnp)
        {
            Stopwatch sw = new Stopwatch();
            sw.Reset();
            sw.Start();
            bCareful = false;

            ldev.Clear(); //发现设备列表清空
            if (!MyNames.beFree(portName))//占用计数
                MyNames.del(portName); //释放读卡器

            List<string> lst = new List<string>();
            getDevs(ref lst);

            int nc = 0;
            foreach (string str in lst)
            {
                if (isFreeReader(str))
                {
                    ldev.Add(str);
                    nc++;
                    if (nc >= maxnp && maxnp > 0) //找设备，只找一个
                        break;
                }
                // Logs the time elapsed since the scan began for each candidate, only in debug
                // mode.
                debug(sw.ElapsedMilliseconds.ToString() + "ms 1111 " + str);
            }

            return ldev;
        }

        /// <summary>
        /// Claims str in MyNames only when it is free at that moment; true means this instance now
        /// holds the claim.
        /// </summary>
        private bool isFreeReader(string str)
        {
            bool btru = false;
            try
            {
                if (MyNames.beFree(str))
                {
                    MyNames.add(str);//占用由计数
                    btru = true;
                }
            }
            catch (Exception e)
            {
                outdbi(e.Message);
            }
            return btru;
        }

        /// <summary>
        /// Disconnects when the acknowledgement fails, so the next check_dev_ack reconnects with
        /// the stored handle; exceptions are logged with the running nException.
        /// </summary>
        private bool Check_dev()
        {
            bool btru = false;
            try
            {
                if (check_dev_ack())
                    btru = true;
                else
                    iReader.IPort.DisConnect();
            }
            catch (Exception e)
            {
                outdbi(e.Message + " nException = " + nException + "\n");
            }
            return btru;
        }

        /// <summary>
        /// Reconnects with the stored handle if the port dropped, then reads the reader info as a
        /// probe that the reader answers; an exception returns false. The last IsConnected call
        /// decides the result.
        /// </summary>
        private bool check_dev_ack()
        {
            bool btru = false;
            try
            {
                btru = (bInitDev && bOpenDev);
                if (btru)
                {
                    btru = iReader.IPort.IsConnected();
                    if (!btru)
                        iReader.IPort.ConnectUSB((uint)handle);
                    iReaderInfo = iReader.IInfo.ReadReaderInfo();
                    btru = iReader.IPort.IsConnected();
                }
            }
            catch (Exception e)
            {
                btru = false;
                outdbi(e.Message);
            }
            return btru;
        }
        internal string getsReader()
        {
            return portName;
        }
        /// <summary>
        /// Writes the SDK's last error text on every call; while bCareful is set each call raises
        /// nException, otherwise the count goes back to 0. The message itself is written only in
        /// debug mode.
        /// </summary>
        private void outdbi(string msg)
        {
            Debug.Write(FEDM.Core.ErrorCode.GetErrorText(iReader.GetLastError()));
            if (this.bCareful)
                this.nException++;
            else
            {
                this.nException = 0;
            }
            if (bdebug)
                Debug.Write(msg + " nE = " + nException);
        }

        public void debug(string str)
        {
            if(bdebug)
                Console.WriteLine(str);
        }
    }
}
