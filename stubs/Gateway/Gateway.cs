// Stand-in for the serial-to-network gateway, a device: it opens a pseudo-terminal pair, prints the
// port path to give SerialTool, and answers SET: frames as the gateway does.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using com.mytools.framework.tools.collection;

namespace Gateway
{
    public class Gateway
    {
        [DllImport("libc")]
        private static extern int posix_openpt(int flags);
        [DllImport("libc")]
        private static extern int grantpt(int fd);
        [DllImport("libc")]
        private static extern int unlockpt(int fd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);
        [DllImport("libc")]
        private static extern int read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        private static extern int write(int fd, byte[] buffer, IntPtr count);

        private static readonly byte[] Header = new byte[] { (byte)'S', (byte)'E', (byte)'T', (byte)':' };
        // The body size of each command the PC sends.
        private static readonly Dictionary<int, int> BodySize = new Dictionary<int, int> { { 7, 8 }, { 1, 20 }, { 2, 6 }, { 3, 0 }, { 4, 1 }, { 6, 0 }, { 5, 2 } };

        // The 34 parameter bytes as command 3 answers them: gateway, mask, MAC, local IP, local
        // port, remote IP, remote port, device id. Command 1 sets the first 20, 2 the next 6, 7 the last 8.
        public byte[] Parameters = new byte[] { 192, 168, 1, 1, 255, 255, 255, 0, 0x00, 0x11, 0x22, 0x33, 0x44, 0x55,
            192, 168, 1, 100, 0x1F, 0x40, 192, 168, 1, 10, 0x23, 0x28, 0, 0, 0, 0, 0, 0, 0, 1 };
        // Work mode and serial type.
        public byte[] Mode = new byte[] { 1, 0 };
        public int BaudIndex = 3;
        public readonly string PortName;
        private readonly int master;

        public Gateway()
        {
            this.master = posix_openpt(0x102); // O_RDWR | O_NOCTTY
            if (this.master < 0 || grantpt(this.master) != 0 || unlockpt(this.master) != 0)
            {
                throw new InvalidOperationException("no pseudo-terminal");
            }
            this.PortName = Marshal.PtrToStringAnsi(ptsname(this.master));
        }

        public static void Main()
        {
            Gateway gateway = new Gateway();
            Console.WriteLine(gateway.PortName);
            gateway.Run();
        }

        public void Run()
        {
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[256];
            while (true)
            {
                int length = read(this.master, chunk, (IntPtr)chunk.Length);
                if (length <= 0)
                {
                    // No one holds the port open.
                    Thread.Sleep(100);
                    continue;
                }
                buffer.AddRange(new ArraySegment<byte>(chunk, 0, length));
                while (this.Take(buffer))
                {
                }
            }
        }

        /// <summary>Takes one frame off the front of buffer and answers it; false while none is whole.</summary>
        private bool Take(List<byte> buffer)
        {
            while (buffer.Count >= 4 && !ByteUtil.Equal(Header, buffer.GetRange(0, 4).ToArray()))
            {
                buffer.RemoveAt(0);
            }
            int size;
            if (buffer.Count < 5)
            {
                return false;
            }
            if (!BodySize.TryGetValue(buffer[4], out size))
            {
                buffer.RemoveAt(0);
                return true;
            }
            if (buffer.Count < 7 + size)
            {
                return false;
            }
            byte[] frame = buffer.GetRange(0, 7 + size).ToArray();
            buffer.RemoveRange(0, frame.Length);
            int command = frame[4];
            byte[] body = new byte[size];
            Array.Copy(frame, 5, body, 0, size);
            if (ByteUtil.CRC16(frame, 0, 5 + size) != ByteUtil.Byte2Int(new byte[] { frame[5 + size], frame[6 + size] }))
            {
                Console.WriteLine("命令 " + command + ": CRC 错误，不应答");
                return true;
            }
            Console.WriteLine("命令 " + command + ": " + BitConverter.ToString(body));
            byte[] answer = new byte[0];
            switch (command)
            {
                case 1:
                case 2:
                case 7:
                    Array.Copy(body, 0, this.Parameters, command == 1 ? 0 : command == 2 ? 20 : 26, size);
                    break;
                case 3:
                    answer = this.Parameters;
                    break;
                case 4:
                    this.BaudIndex = body[0];
                    break;
                case 5:
                    this.Mode = body;
                    break;
                case 6:
                    answer = this.Mode;
                    break;
            }
            List<byte> reply = new List<byte>(Header);
            reply.Add((byte)command);
            reply.AddRange(answer);
            reply.AddRange(ByteUtil.Short2Byte((short)ByteUtil.CRC16(reply.ToArray(), 0, reply.Count)));
            this.Send(reply.ToArray());
            return true;
        }

        public void Send(byte[] bytes)
        {
            write(this.master, bytes, (IntPtr)bytes.Length);
        }
    }
}
