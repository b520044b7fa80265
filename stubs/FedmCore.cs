// Stand-in for FEIG's FEDM.Core SDK (served by no registry), with a simulated USB reader
// and the ISO 15693 tags in its field. Only the members that the project calls are here.
// Tests and the example say what is plugged in and what lies in the field through Stubs.FeigBench.
using System;
using System.Collections.Generic;
using FEDM.Core.TagHandler;

namespace Stubs
{
    public static class FeigBench
    {
        public static readonly List<uint> Readers = new List<uint>(); // USB device IDs plugged in
        public static readonly List<TH_Base> Tags = new List<TH_Base>(); // tags in the field
        internal static int lastStatus;
    }
}

namespace FEDM.Core
{
    public static class ErrorCode
    {
        public const int OK = 0;
        public const int NO_READER = -1;
        public const int NOT_CONNECTED = -2;

        public static string GetErrorText(int error)
        {
            switch (error)
            {
                case OK: return "OK";
                case NO_READER: return "no reader with this USB device ID";
                case NOT_CONNECTED: return "reader not connected";
                default: return "error " + error;
            }
        }
    }

    public class ReaderModule
    {
        internal uint deviceID;
        internal bool connected;
        internal int lastError;

        public readonly IHmTableGroup IHmTable = new IHmTableGroup();
        public readonly IPortGroup IPort;
        public readonly IInfoGroup IInfo;
        public readonly ICmdGroup ICmd;
        public readonly ITagGroup ITag;

        public ReaderModule()
        {
            IPort = new IPortGroup(this);
            IInfo = new IInfoGroup(this);
            ICmd = new ICmdGroup(this);
            ITag = new ITagGroup(this);
        }

        public int GetLastError() { return lastError; }
        public int GetLastStatus() { return Stubs.FeigBench.lastStatus; }

        public string GetStatusText(int status)
        {
            return status == 0 ? "OK" : "no valid answer from the tag (status " + status + ")";
        }

        internal void CheckConnected()
        {
            lastError = ErrorCode.OK;
            if (!IPort.IsConnected())
            {
                lastError = ErrorCode.NOT_CONNECTED;
                throw new InvalidOperationException(ErrorCode.GetErrorText(lastError));
            }
        }
    }

    public class IHmTableGroup
    {
        public int SetSize(int n) // the simulated reader keeps no host-mode table
        {
            return 0;
        }
    }

    public class IPortGroup
    {
        private readonly ReaderModule reader;
        internal IPortGroup(ReaderModule reader) { this.reader = reader; }

        public void ConnectUSB(uint deviceID)
        {
            if (!Stubs.FeigBench.Readers.Contains(deviceID))
            {
                reader.lastError = ErrorCode.NO_READER;
                throw new InvalidOperationException(ErrorCode.GetErrorText(reader.lastError));
            }
            reader.deviceID = deviceID;
            reader.connected = true;
        }

        public bool IsConnected()
        {
            return reader.connected && Stubs.FeigBench.Readers.Contains(reader.deviceID);
        }

        public void DisConnect()
        {
            reader.connected = false;
        }
    }

    public class IInfoGroup
    {
        public class ReaderInfo
        {
        }

        private readonly ReaderModule reader;
        internal IInfoGroup(ReaderModule reader) { this.reader = reader; }

        public ReaderInfo ReadReaderInfo()
        {
            reader.CheckConnected();
            return new ReaderInfo();
        }
    }

    public class ICmdGroup
    {
        private readonly ReaderModule reader;
        internal ICmdGroup(ReaderModule reader) { this.reader = reader; }

        public int SendProtocol(byte control)
        {
            reader.CheckConnected();
            return 0;
        }
    }

    public class ITagGroup
    {
        private readonly ReaderModule reader;
        internal ITagGroup(ReaderModule reader) { this.reader = reader; }

        public Dictionary<string, TH_Base> Inventory(bool all, byte mode, int antennas)
        {
            reader.CheckConnected();
            var tags = new Dictionary<string, TH_Base>();
            foreach (TH_Base t in Stubs.FeigBench.Tags)
                tags[t.GetIDD()] = t;
            return tags;
        }
    }
}

namespace FEDM.Core.TagHandler
{
    public abstract class TH_Base
    {
        private readonly string idd;
        internal readonly byte[] memory;

        protected TH_Base(string idd, byte[] memory)
        {
            this.idd = idd;
            this.memory = memory;
        }

        public string GetIDD() { return idd; }
    }

    public class TH_ISO15693_STM : TH_Base
    {
        public const uint BLOCK_SIZE = 4;

        public TH_ISO15693_STM(string idd, byte[] memory) : base(idd, memory) { }

        private uint Status(uint status)
        {
            Stubs.FeigBench.lastStatus = (int)status;
            return status;
        }

        private bool InMemory(uint addr, uint num)
        {
            return (addr + num) * BLOCK_SIZE <= memory.Length;
        }

        public uint ReadMultipleBlocks(uint addr, uint num, out uint blockSize, out byte[] data)
        {
            blockSize = BLOCK_SIZE;
            data = null;
            if (!InMemory(addr, num))
                return Status(0x10);
            data = new byte[num * BLOCK_SIZE];
            Array.Copy(memory, addr * BLOCK_SIZE, data, 0, data.Length);
            return Status(0);
        }

        public uint WriteMultipleBlocks(uint addr, uint num, uint blockSize, byte[] data)
        {
            if (blockSize != BLOCK_SIZE || !InMemory(addr, num))
                return Status(0x10);
            Array.Copy(data, 0, memory, addr * BLOCK_SIZE, num * BLOCK_SIZE);
            return Status(0);
        }

        // send: [0] flags, [1] command, [2..9] UID LSB first, [10..11] first block, [12..13] blocks - 1, data
        public int TransparentCommand(byte flags, uint timeout, uint rLength, uint option, uint dsfid, byte[] send, out byte[] data)
        {
            data = null;
            byte[] uid = Utility.HexConvert.HexStringToByteArray(GetIDD(), 0, 16);
            for (int i = 0; i < 8; i++)
            {
                if (send[2 + i] != uid[7 - i])
                    return (int)Status(0x01);
            }
            uint addr = (uint)(send[10] | send[11] << 8);
            uint num = (uint)(send[12] | send[13] << 8) + 1;
            byte[] blocks;
            uint blockSize;
            switch (send[1])
            {
                case 0x33: // extended read multiple blocks
                    uint ret = ReadMultipleBlocks(addr, num, out blockSize, out blocks);
                    if (ret != 0)
                        return (int)ret;
                    data = new byte[blocks.Length + 1];
                    blocks.CopyTo(data, 1);
                    return 0;
                case 0x34: // extended write multiple blocks
                    blocks = new byte[num * BLOCK_SIZE];
                    Array.Copy(send, 14, blocks, 0, blocks.Length);
                    return (int)WriteMultipleBlocks(addr, num, BLOCK_SIZE, blocks);
                default:
                    return (int)Status(0x02);
            }
        }
    }

    public class TH_ISO15693_STM_ST25DVxxK : TH_ISO15693_STM
    {
        public TH_ISO15693_STM_ST25DVxxK(string idd, byte[] memory) : base(idd, memory) { }
    }
}

namespace FEDM.Core.Utility
{
    public class UsbManager
    {
        public class ScanListItem
        {
            public uint deviceID;
        }

        public static readonly UsbManager Instance = new UsbManager();

        public List<ScanListItem> Scan(int maxReaders)
        {
            var list = new List<ScanListItem>();
            foreach (uint id in Stubs.FeigBench.Readers)
            {
                if (list.Count >= maxReaders)
                    break;
                list.Add(new ScanListItem { deviceID = id });
            }
            return list;
        }
    }

    public static class HexConvert
    {
        public static byte[] HexStringToByteArray(string hex)
        {
            return HexStringToByteArray(hex, 0, hex.Length);
        }

        public static byte[] HexStringToByteArray(string hex, int start, int length)
        {
            byte[] buf = new byte[length / 2];
            for (int i = 0; i < buf.Length; i++)
                buf[i] = Convert.ToByte(hex.Substring(start + 2 * i, 2), 16);
            return buf;
        }
    }
}
