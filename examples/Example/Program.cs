// Plays the tool's part: drives the reader with MyFeig and a firmware download with MyDlfw,
// on the stand-ins in stubs/ (a FEIG USB reader with an ST25DV tag, and an ISP bootloader).
using System;
using System.IO.Ports;
using System.Linq;
using Config;
using FEDM.Core.TagHandler;
using Stubs;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// Frames cmd1/cmd2 and data with index 0 into tx, sends the ntx framed bytes, and prints
        /// only the rxlen reply bytes. It returns the whole 256-byte rx buffer, so callers slice it
        /// themselves.
        /// </summary>
        static byte[] Send(MyFeig feig, MyCmd cmd, byte cmd1, byte cmd2, byte[] data)
        {
            byte[] tx = new byte[256], rx = new byte[256];
            byte ndata, ntx;
            cmd.set_cmd(cmd1, cmd2, (byte)data.Length, data, tx, out ndata, out ntx, 0);
            byte rxlen = feig.write(tx, ntx, false, true, rx);
            Console.WriteLine("{0:X2}/{1:X2} -> {2}", cmd1, cmd2, BitConverter.ToString(rx, 0, rxlen));
            return rx;
        }

        static void Main()
        {
            FeigBench.Readers.Add(1001);
            FeigBench.Tags.Add(new TH_ISO15693_STM_ST25DVxxK("E002240012345678", new byte[256]));

            var cmd = new MyCmd();
            var feig = new MyFeig(cmd, "reader connected", "reader removed", false);
            string reader = feig.getLdev(1)[0];
            feig.OpenDev(reader);
            feig.timer_tick();
            Console.WriteLine("reader {0} ready: {1}", reader, feig.bfindDev);

            // The uid is reply bytes 4 to 11, which is eight bytes.
            byte[] uid = Send(feig, cmd, 0xa9, 0x02, new byte[0]).Skip(4).Take(8).ToArray();
            byte[] data = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            // Payload is the uid, two zero bytes and the values 1..16. That makes 26 bytes and a
            // 31-byte frame.
            Send(feig, cmd, 0xa7, 0x03, uid.Concat(new byte[] { 0, 0 }).Concat(data).ToArray());
            // Payload is the uid followed by 0, 0, 16, which is 11 bytes.
            Send(feig, cmd, 0xa9, 0x03, uid.Concat(new byte[] { 0, 0, 16 }).ToArray());
            Console.WriteLine("current 3000 as the driver's float: 0x{0:X4}", MyFloat.current2float(3000, true));
            feig.CloseObj();

            uint[] config = { 0xFFFFFF7F, 0x4000 };
            // The firmware image is 216 bytes holding 0..215.
            byte[] firmware = Enumerable.Range(0, 216).Select(i => (byte)i).ToArray();
            using (var isp = new IspBootloader(true) { DeviceId = 0xB05720, Version = 0x27, Config = config })
            using (var port = new SerialPort(isp.HostPort, 115200) { ReadTimeout = 1000 })
            {
                var dlfw = new MyDlfw(port, config, DlfwType.DLFW_DRIVER, 0);
                // All the work is in the condition. Dlfw is called until it returns false, or at
                // most 100 times.
                for (int i = 0; i < 100 && dlfw.Dlfw(firmware, 0x27); i++) { }
                Console.WriteLine("firmware download: {0}, bootloader holds {1} bytes", dlfw.dlfwSta, isp.Flash.Count);
            }
        }
    }
}
