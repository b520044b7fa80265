/*
 * Drives MyFeig through the simulated FEIG reader and tags of FeigBench. The constructor resets
 * the bench to one plugged reader, 4711, with no tags. Open finds, opens and polls it once. Send
 * frames a command with MyCmd.set_cmd, passes it through MyFeig.write and returns only the answer
 * bytes, which are empty when write reports none.
 */
using System;
using System.Linq;
using FEDM.Core.TagHandler;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Config.Tests
{
    public class FeigTests : IDisposable
    {
        const uint Reader = 4711;
        static readonly string PortName = MyStr.feigPortKey + Reader;
        readonly MyCmd cmd = new MyCmd();
        readonly MyFeig feig;

        public FeigTests()
        {
            FeigBench.Readers.Clear();
            FeigBench.Tags.Clear();
            FeigBench.Readers.Add(Reader);
            feig = new MyFeig(cmd, "connect", "remove", false);
        }

        public void Dispose()
        {
            feig.CloseObj();
            feig.Dispose();
        }

        void Open()
        {
            feig.getLdev(0);
            feig.OpenDev(PortName);
            feig.timer_tick();
        }

        byte[] Send(byte cmd1, byte cmd2, params byte[] data)
        {
            byte[] tx = new byte[256], rx = new byte[256];
            byte ndata, ntx;
            cmd.set_cmd(cmd1, cmd2, (byte)data.Length, data, tx, out ndata, out ntx, 0);
            byte rxlen = feig.write(tx, ntx, false, true, rx);
            return rx.Take(rxlen).ToArray();
        }

        [Fact]
        public void ReaderIsFoundOpenedWatchedAndFreed()
        {
            Assert.Equal(new[] { PortName }, feig.getLdev(0));
            using (var other = new MyFeig(cmd, "connect", "remove", false))
                Assert.Empty(other.getLdev(0)); // held by the first
            feig.OpenDev(PortName);
            feig.timer_tick();
            Assert.True(feig.bfindDev);

            // The stub's IsConnected also needs the device ID in Readers, so emptying the list
            // makes the next poll clear bfindDev.
            FeigBench.Readers.Clear(); // unplugged
            feig.timer_tick();
            Assert.False(feig.bfindDev);

            feig.CloseObj();
            Assert.True(MyNames.beFree(PortName));
        }

        [Fact]
        public void PortNameWithoutFeigKeyIsNotOpened()
        {
            feig.OpenDev("COM3");
            feig.timer_tick();
            Assert.False(feig.bfindDev);
        }

        [Fact]
        public void NewReaderIsReportedOnce()
        {
            // hasNeDev is static, so this first call takes whatever an earlier test left pending.
            MyFeig.hasNeDev();
            FeigBench.Readers.Add(Reader + 1);
            Assert.True(MyFeig.hasNeDev());
            Assert.False(MyFeig.hasNeDev());
        }

        [Fact]
        public void InventoryAnswersAllUids()
        {
            FeigBench.Tags.Add(new TH_ISO15693_STM("E002230000000001", new byte[64]));
            FeigBench.Tags.Add(new TH_ISO15693_STM_ST25DVxxK("E0022400000000A2", new byte[64]));
            Open();

            byte[] rx = Send(0xa9, 0x02);

            // In each expected answer the fourth byte counts the bytes after it: 16 here for two
            // 8-byte UIDs, and 11 and 10 + count for the write and read below.
            Assert.Equal(new byte[] { 0, 0xaa, 0x02, 16,
                0xE0, 0x02, 0x23, 0, 0, 0, 0, 0x01,
                0xE0, 0x02, 0x24, 0, 0, 0, 0, 0xA2 }, rx);
            FeigBench.Tags.Clear(); // taken away
            Assert.Empty(Send(0xa9, 0x02));
        }

        [Theory]
        [InlineData(true, 16)]  // transparent commands
        [InlineData(true, 20)]  // one block past the fourth
        [InlineData(false, 16)] // Read/WriteMultipleBlocks
        public void WriteThenReadBack(bool st25dv, byte count)
        {
            byte[] memory = new byte[256];
            string idd = "E0022400000000A2";
            FeigBench.Tags.Add(st25dv ? new TH_ISO15693_STM_ST25DVxxK(idd, memory) : new TH_ISO15693_STM(idd, memory));
            Open();
            Send(0xa9, 0x02);
            byte[] uid = { 0xE0, 0x02, 0x24, 0, 0, 0, 0, 0xA2 };
            byte[] data = new byte[count];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(0x30 + i);

            // The address bytes 32, 0 reach the tag as byte offset 32, block 8 of its 4-byte
            // blocks, as the check on memory below shows.
            byte[] wr = Send(0xa7, 0x03, uid.Concat(new byte[] { 32, 0 }).Concat(data).ToArray());
            byte[] rd = Send(0xa9, 0x03, uid.Concat(new byte[] { 32, 0, count }).ToArray());

            Assert.Equal(new byte[] { 0, 0xa8, 0x03, 11 }.Concat(uid).Concat(new byte[] { 32, 0, 0 }), wr);
            Assert.Equal(data, memory.Skip(32).Take(count));
            Assert.Equal(new byte[] { 0, 0xaa, 0x03, (byte)(10 + count) }.Concat(uid).Concat(new byte[] { 32, 0 }).Concat(data), rd);
            // The stub answers a transparent command for another UID with status 0x01, and in all
            // three cases the test expects an empty answer.
            uid[7] = 0xA3; // not in the field
            Assert.Empty(Send(0xa9, 0x03, uid.Concat(new byte[] { 32, 0, 16 }).ToArray()));
        }
    }
}
