// Stand-in for an MCU's ISP bootloader on a serial line (the device is not to be had here).
// It joins two pseudo-terminals with socat, serves one end through a SerialPort on a
// background thread and hands the other end's path to the caller, for MyDlfw to download into.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Stubs
{
    public class IspBootloader : IDisposable
    {
        const uint CMD_UPDATE_APROM = 0xA000A55A;
        const uint CMD_UPDATE_CONFIG = 0xA100A55A;
        const uint CMD_READ_CONFIG = 0xA200A55A;
        const uint CMD_ERASE_ALL = 0xA300A55A;
        const uint CMD_SYNC_PACKNO = 0xA400A55A;
        const uint CMD_READ_VERSION = 0xA600A55A;
        const uint CMD_NEXT_APROM = 0xA700A55A;
        const uint CMD_CONNECT_DRIVER = 0xA900A55A;
        const uint CMD_RUN_APROM = 0xAB00A55A;
        const uint CMD_CONNECT = 0xAE00A55A;
        const uint CMD_READ_DEVICE_ID = 0xB100A55A;
        const uint CMD_RESEND = 0xFF00A55A;

        public uint DeviceId;
        public byte Version;
        public uint[] Config = new uint[2];
        public readonly Dictionary<uint, byte> Flash = new Dictionary<uint, byte>(); // address -> byte
        public volatile bool Started;
        public int Answers = int.MaxValue; // requests it takes before it falls silent

        private readonly bool echo;
        private readonly string dir;
        private readonly Process socat;
        private readonly SerialPort port;
        private readonly Thread thread;
        private volatile bool stop;
        private uint packNo, writeAddr, remaining;

        public string HostPort { get { return Path.Combine(dir, "host"); } }

        // echo: a single-wire line (DLFW_DRIVER), on which the host reads back its own request first
        public IspBootloader(bool echo)
        {
            this.echo = echo;
            dir = Path.Combine(Path.GetTempPath(), "isp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string dev = Path.Combine(dir, "device");
            socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + dev + " pty,raw,echo=0,link=" + HostPort) { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(dev) && File.Exists(HostPort)); i++)
                Thread.Sleep(50);
            port = new SerialPort(dev, 115200) { ReadTimeout = 100 };
            port.Open();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        private void Serve()
        {
            byte[] req = new byte[64];
            int n = 0;
            while (!stop)
            {
                try
                {
                    n += port.Read(req, n, req.Length - n);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                if (n < req.Length)
                    continue;
                n = 0;
                if (Answers-- <= 0)
                    continue;
                byte[] reply = Answer(req);
                if (reply == null)
                    continue;
                if (echo)
                    port.Write(req, 0, req.Length);
                port.Write(reply, 0, reply.Length);
            }
        }

        private static uint U32(byte[] buf, int i)
        {
            return BitConverter.ToUInt32(buf, i);
        }

        private void Store(byte[] req, int offset, uint len)
        {
            for (int i = 0; i < len; i++)
                Flash[writeAddr++] = req[offset + i];
            remaining -= len;
        }

        // a reply: the 16-bit sum of the request, 2 spare bytes, the packet number + 1, up to 8 payload bytes
        private byte[] Answer(byte[] req)
        {
            uint cmd = U32(req, 0);
            var payload = new List<uint>();
            switch (cmd)
            {
                case CMD_CONNECT:
                case CMD_CONNECT_DRIVER:
                    packNo = U32(req, 4);
                    payload.Add(DeviceId);
                    break;
                case CMD_SYNC_PACKNO:
                    packNo = U32(req, 8);
                    break;
                case CMD_READ_VERSION:
                    payload.Add(Version);
                    break;
                case CMD_READ_DEVICE_ID:
                    payload.Add(DeviceId);
                    break;
                case CMD_READ_CONFIG:
                    payload.AddRange(Config);
                    break;
                case CMD_ERASE_ALL:
                    Flash.Clear();
                    break;
                case CMD_UPDATE_CONFIG:
                    Config = new uint[] { U32(req, 8), U32(req, 12) };
                    payload.AddRange(Config);
                    break;
                case CMD_UPDATE_APROM:
                    writeAddr = U32(req, 8);
                    remaining = U32(req, 12);
                    Store(req, 16, Math.Min(remaining, 48));
                    break;
                case CMD_NEXT_APROM:
                    Store(req, 8, Math.Min(remaining, 56));
                    break;
                case CMD_RESEND:
                    break;
                case CMD_RUN_APROM:
                    Started = true;
                    return null;
                default:
                    return null;
            }
            ushort sum = 0;
            foreach (byte b in req)
                sum += b;
            byte[] reply = new byte[16];
            BitConverter.GetBytes(sum).CopyTo(reply, 0);
            BitConverter.GetBytes(packNo + 1).CopyTo(reply, 4);
            for (int i = 0; i < payload.Count; i++)
                BitConverter.GetBytes(payload[i]).CopyTo(reply, 8 + 4 * i);
            packNo += 2;
            return reply;
        }

        public void Dispose()
        {
            stop = true;
            thread.Join();
            port.Close();
            if (!socat.HasExited)
                socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
