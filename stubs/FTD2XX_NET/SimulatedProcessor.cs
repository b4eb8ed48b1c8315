// Stand-in for a DM processor plugged in behind its FTDI chip: not the real device nor its firmware.
// It opens a pseudo-terminal and links its port name (COM1..COM9) in the current folder to it, so that
// new SerialPort("COM7") opens it. It reads DM frames, drops those with a wrong checksum, prints what it got
// and answers each good frame with a frame of the same command byte. DM command 0x1F puts it in its bootloader.
// While Hung it reads and ignores everything, as a processor that has stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

using static System.Buffers.Binary.BinaryPrimitives;

namespace FTD2XX_NET
{
    public class SimulatedProcessor
    {
        public static readonly List<SimulatedProcessor> plugged = new List<SimulatedProcessor>();
        public readonly string SerialNumber, Description, PortName;
        readonly int master;
        List<byte> frame;
        bool escaped;
        bool bootloader;
        readonly List<byte> packet = new List<byte>();
        public readonly List<byte> Image = new List<byte>();
        public bool Hung;
        int imageAddress, imageSize;

        const int O_RDWR_NOCTTY = 0x102;
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] static extern nint write(int fd, byte[] buffer, nint count);

        // Plugs the processor in.
        public SimulatedProcessor(string serialNumber, string description, string portName)
        {
            SerialNumber = serialNumber;
            Description = description;
            PortName = portName;
            master = posix_openpt(O_RDWR_NOCTTY);
            grantpt(master);
            unlockpt(master);
            string terminal = Marshal.PtrToStringAnsi(ptsname(master));
            open(terminal, O_RDWR_NOCTTY); // kept open, so that the line stays up while the app's port is closed
            File.Delete(portName);
            File.CreateSymbolicLink(portName, terminal);
            plugged.Add(this);
            new Thread(Run) { IsBackground = true }.Start();
        }

        void Run()
        {
            var buffer = new byte[256];
            nint count;
            while ((count = read(master, buffer, buffer.Length)) > 0)
            {
                if (Hung) continue;
                foreach (byte b in buffer.Take((int)count))
                {
                    if (bootloader)
                        ReceiveBootloader(b);
                    else
                        Receive(b);
                }
            }
        }

        void Receive(byte b)
        {
            if (frame == null)
            {
                if (b == 0x12) frame = new List<byte>();
            }
            else if (escaped)
            {
                frame.Add(b);
                escaped = false;
            }
            else if (b == 0x7D)
            {
                escaped = true;
            }
            else if (b == 0x13)
            {
                Process(frame);
                frame = null;
            }
            else
            {
                frame.Add(b);
            }
        }

        void Process(List<byte> frame)
        {
            byte[] data = frame.Take(frame.Count - 1).ToArray();
            if (data.Length == 0 || data.Sum(b => b) / data.Length != frame[frame.Count - 1])
            {
                Console.WriteLine("Processor " + Description + ": wrong checksum, frame dropped");
                return;
            }
            Console.WriteLine("Processor " + Description + " got: " + BitConverter.ToString(data).Replace('-', ' '));
            Write(Frame(data[0]));
            bootloader = data[0] == 0x1F;
        }

        // Packets [size][checksum][command][data]; zero bytes between them are skipped. Answers ACK 0xCC or NAK 0x33.
        void ReceiveBootloader(byte b)
        {
            if (packet.Count == 0 && b == 0) return;
            packet.Add(b);
            if (packet.Count < 3 || packet.Count < packet[0]) return;

            byte command = packet[2];
            byte[] data = packet.Skip(3).ToArray();
            bool ok = ((command + data.Sum(x => x)) & 0xFF) == packet[1];
            packet.Clear();
            switch (command)
            {
                case 0x20: // ping
                    break;
                case 0x21: // download: address and size, big-endian
                    ok &= data.Length == 8;
                    if (ok)
                    {
                        imageAddress = ReadInt32BigEndian(data);
                        imageSize = ReadInt32BigEndian(data.AsSpan(4));
                        Image.Clear();
                    }
                    break;
                case 0x24: // send data
                    ok &= Image.Count + data.Length <= imageSize;
                    if (ok) Image.AddRange(data);
                    break;
                case 0x25: // reset
                    if (ok)
                    {
                        bootloader = false;
                        Console.WriteLine("Processor " + Description + " updated: " + Image.Count + " bytes at 0x" + imageAddress.ToString("X") +
                                          ", SHA-256 " + Convert.ToHexString(SHA256.HashData(Image.ToArray())).ToLowerInvariant());
                    }
                    break;
                default:
                    ok = false;
                    break;
            }
            Write(ok ? (byte)0xCC : (byte)0x33);
        }

        // A DM frame: start 0x12, the data and their average as checksum, 0x7D before each control byte, end 0x13.
        public static byte[] Frame(params byte[] data)
        {
            var bytes = new List<byte> { 0x12 };
            foreach (byte b in data.Append((byte)(data.Sum(x => x) / data.Length)))
            {
                if (b == 0x12 || b == 0x13 || b == 0x7D) bytes.Add(0x7D);
                bytes.Add(b);
            }
            bytes.Add(0x13);
            return bytes.ToArray();
        }

        // Sends bytes to the app as they are.
        public void Write(params byte[] data)
        {
            write(master, data, data.Length);
        }
    }
}
