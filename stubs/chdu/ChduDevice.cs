// Stand-in for the CHDU device (protected storage with a receipt printer on a serial port).
// socat bridges a pty, which the driver opens as its serial port, to this program's stdin and
// stdout:   socat pty,raw,echo=0,link=PTY EXEC:"mono ChduDevice.exe BLOCKS PRINT"
// It speaks the protocol as ChduDriver uses it: 8-byte commands, 8-byte replies, integers
// big-endian. Blocks are kept in the file BLOCKS (appended, so they survive restarts); every
// printed payload (DP) is appended to the file PRINT. While the file PRINT.off exists, the
// printer reports not ready.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ChduDevice
{
    static class Program
    {
        const uint SerialNumber = 20190001;
        const int Version = 101;

        static readonly List<KeyValuePair<uint, byte[]>> blocks = new List<KeyValuePair<uint, byte[]>>();
        static string blockFile;
        static string printFile;

        static int Main(string[] args)
        {
            blockFile = args[0];
            printFile = args[1];
            Load();

            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            byte[] command;
            while ((command = Read(input, 8)) != null)
            {
                byte[] reply = Execute(command, input);
                if (reply == null)
                    return 0;
                output.Write(reply, 0, reply.Length);
                output.Flush();
            }
            return 0;
        }

        static byte[] Read(Stream input, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = input.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        static uint Number(byte[] bytes, int offset, int count)
        {
            uint value = 0;
            for (int i = 0; i < count; i++)
                value = (value << 8) | bytes[offset + i];
            return value;
        }

        static byte[] Reply(string code, int word, uint dword, byte[] data = null)
        {
            List<byte> reply = new List<byte>(Encoding.ASCII.GetBytes(code));
            reply.Add((byte)(word >> 8));
            reply.Add((byte)word);
            for (int shift = 24; shift >= 0; shift -= 8)
                reply.Add((byte)(dword >> shift));
            if (data != null)
                reply.AddRange(data);
            return reply.ToArray();
        }

        static byte[] Execute(byte[] command, Stream input)
        {
            string code = Encoding.ASCII.GetString(command, 0, 2);
            uint number = Number(command, 4, 4);
            switch (code)
            {
                case "TR":
                    return Reply(File.Exists(printFile + ".off") ? "-0" : "+1", Version, (uint)blocks.Count);
                case "Tr":
                    return Reply("+1", 0, SerialNumber);
                case "S2":
                case "VT":
                    return Reply("+1", 0, 0);
                case "RI":
                    return number < blocks.Count ? Reply("+1", 0, blocks[(int)number].Key) : Reply("ER", 0, 0);
                case "RD":
                    return number < blocks.Count ? Reply("+1", blocks[(int)number].Value.Length, 0, blocks[(int)number].Value) : Reply("ER", 0, 0);
                case "DS":
                case "DP":
                    byte[] data = Read(input, (int)Number(command, 2, 2));
                    if (data == null)
                        return null;
                    uint blockNumber = (uint)blocks.Count;
                    Store(number, data);
                    if (code == "DP")
                    {
                        using (FileStream print = new FileStream(printFile, FileMode.Append))
                            print.Write(data, 0, data.Length);
                    }
                    return Reply("+1", 0, blockNumber);
                default:
                    return Reply("EB", 0, 0);
            }
        }

        /// <summary>
        /// Block file records: 4-byte block index, 2-byte length, data.
        /// </summary>
        static void Load()
        {
            if (!File.Exists(blockFile))
                return;

            byte[] file = File.ReadAllBytes(blockFile);
            for (int pos = 0; pos + 6 <= file.Length;)
            {
                uint index = Number(file, pos, 4);
                int length = (int)Number(file, pos + 4, 2);
                byte[] data = new byte[length];
                Array.Copy(file, pos + 6, data, 0, length);
                blocks.Add(new KeyValuePair<uint, byte[]>(index, data));
                pos += 6 + length;
            }
        }

        static void Store(uint index, byte[] data)
        {
            blocks.Add(new KeyValuePair<uint, byte[]>(index, data));
            using (FileStream file = new FileStream(blockFile, FileMode.Append))
            {
                byte[] header = { (byte)(index >> 24), (byte)(index >> 16), (byte)(index >> 8), (byte)index, (byte)(data.Length >> 8), (byte)data.Length };
                file.Write(header, 0, header.Length);
                file.Write(data, 0, data.Length);
            }
        }
    }
}
