/*
 * Runs MyDlfw over a pseudo-terminal against the simulated ISP bootloader and checks the state it
 * ends in and what the simulated flash holds. Flash is a dictionary keyed by address, so its count
 * is the number of distinct addresses written.
 */
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Stubs;
using Xunit;

namespace Config.Tests
{
    public class DlfwTests
    {
        const uint NDA102 = 0xB05720;
        const uint STM103 = 0xA55A0103;
        const byte Version = 0x27;
        static readonly uint[] NewConfig = { 0xFFFFFF7F, 0x4000 };
        /// <summary>
        /// These are 216 bytes of i * 7 + 1 cut to a byte (i = 40 gives 281, stored as 25), so a
        /// byte at the wrong address fails the comparison.
        /// </summary>
        static readonly byte[] Firmware = Enumerable.Range(0, 216).Select(i => (byte)(i * 7 + 1)).ToArray();

        static DlfwSta Download(IspBootloader isp, DlfwType type, byte[] firmware, int version, uint[] config = null)
        {
            using (var port = new SerialPort(isp.HostPort, 115200) { ReadTimeout = 100 })
            {
                var dlfw = new MyDlfw(port, config ?? NewConfig, type, 0);
                // Dlfw is called again while it returns true, up to 100 calls, so a download that
                // never ends still returns and the test fails on the state instead of hanging.
                for (int i = 0; i < 100 && dlfw.Dlfw(firmware, version); i++) { }
                return dlfw.dlfwSta;
            }
        }

        static void AssertHolds(IspBootloader isp, uint start, int len)
        {
            Assert.Equal(len, isp.Flash.Count);
            for (int i = 0; i < len; i++)
                Assert.Equal(Firmware[i], isp.Flash[start + (uint)i]);
            // Started is set on the bootloader's serving thread when the run command arrives,
            // hence the wait of up to two seconds.
            Assert.True(SpinWait.SpinUntil(() => isp.Started, 2000));
        }

        [Fact]
        public void DriverWithSameConfigGetsFirmwareAndIsStarted()
        {
            using (var isp = new IspBootloader(true) { DeviceId = NDA102, Version = Version, Config = (uint[])NewConfig.Clone() })
            {
                Assert.Equal(DlfwSta.STA_OK, Download(isp, DlfwType.DLFW_DRIVER, Firmware, Version));
                // The stub stores 48 bytes from the first APROM packet and at most 56 from each
                // later one, within the length the host announced: 48 + 56 + 56 + 40 = 200.
                AssertHolds(isp, 0, 200); // the 16 trailing bytes stay unsent
            }
        }

        [Fact]
        public void DmxWithOtherConfigIsErasedAndConfiguredFirst()
        {
            using (var isp = new IspBootloader(false) { DeviceId = NDA102, Version = Version, Config = new uint[] { 1, 2 } })
            {
                isp.Flash[0x3000] = 0x55;
                // The byte at 0x3000 lies outside the 200 written, so the count of 200 below holds
                // only if the stub's erase command cleared it.
                Assert.Equal(DlfwSta.STA_OK, Download(isp, DlfwType.DLFW_DMX, Firmware, Version));
                Assert.Equal(NewConfig, isp.Config);
                AssertHolds(isp, 0, 200);
            }
        }

        [Fact]
        public void ReaderStm32GetsWholeBufferFrom0x08008000()
        {
            using (var isp = new IspBootloader(false) { DeviceId = STM103, Version = Version })
            {
                byte[] firmware = Firmware.Take(200).ToArray();
                Assert.Equal(DlfwSta.STA_OK, Download(isp, DlfwType.DLFW_READER, firmware, Version));
                AssertHolds(isp, 0x08008000, 200);
            }
        }

        [Fact]
        public void DeviceFallingSilentMidTransferEndsInError()
        {
            using (var isp = new IspBootloader(false) { DeviceId = NDA102, Version = Version, Config = (uint[])NewConfig.Clone(), Answers = 7 })
            {
                Assert.Equal(DlfwSta.STA_ERROR, Download(isp, DlfwType.DLFW_DMX, Firmware, Version));
                // Requests after the seventh are read but neither stored nor answered, so 48 bytes
                // means the first APROM packet was among the seven.
                Assert.Equal(48, isp.Flash.Count); // the first packet only
                Assert.False(isp.Started);
            }
        }

        [Theory]
        [InlineData(Version + 1, 0x4000u)] // other bootloader version
        [InlineData(Version, 100u)]        // APROM smaller than the firmware
        public void ErrorEndsWithNothingWritten(int deviceVersion, uint config1)
        {
            // The same config goes to the bootloader and to MyDlfw, so each case differs from a
            // good download only in the version or the second config word.
            var config = new uint[] { NewConfig[0], config1 };
            using (var isp = new IspBootloader(true) { DeviceId = NDA102, Version = (byte)deviceVersion, Config = config })
            {
                Assert.Equal(DlfwSta.STA_ERROR, Download(isp, DlfwType.DLFW_DRIVER, Firmware, Version, config));
                Assert.Empty(isp.Flash);
            }
        }
    }
}
