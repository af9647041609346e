// A stand-in for the devices on the serial lines, which can't be had here: a Modbus RTU slave, a
// Mitsubishi FX PLC on its programming port and the motor controller. Each listens on one end of
// a pty pair and answers from memory it keeps, computed from each request. Not part of the library.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    internal static class Program
    {
        /// <summary>
        /// Modbus coils (the discrete inputs mirror them) and holding registers.
        /// </summary>
        private static readonly bool[] coils = new bool[65536];
        private static readonly ushort[] registers = new ushort[65536];
        /// <summary>
        /// FX memory, byte-addressed; bit n is bit n%8 of byte n/8.
        /// </summary>
        private static readonly byte[] memory = new byte[65536];

        /// <summary>
        /// Arguments: the Modbus port, the FX port and the motor controller's port.
        /// </summary>
        private static void Main(string[] args)
        {
            Serve(args[0], 8, Parity.None, ModbusSlave);
            Serve(args[1], 7, Parity.Even, FxPlc);
            Serve(args[2], 8, Parity.None, MotorController);
            Console.WriteLine("ready");
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Serve(string portName, int dataBits, Parity parity, Action<SerialPort> device)
        {
            var port = new SerialPort(portName, 9600, parity, dataBits, StopBits.One);
            port.Open();
            new Thread(() => device(port)) { IsBackground = true }.Start();
        }

        private static byte Read(SerialPort port)
        {
            return (byte)port.ReadByte();
        }

        private static void ModbusSlave(SerialPort port)
        {
            while (true)
            {
                var frame = new List<byte> { Read(port), Read(port) };
                bool multiple = frame[1] == 0x0F || frame[1] == 0x10;
                while (frame.Count < (multiple ? 7 : 8)) frame.Add(Read(port));
                if (multiple)
                {
                    for (int i = frame[6] + 2; i > 0; i--) frame.Add(Read(port));
                }
                byte[] request = frame.ToArray();
                if (request[0] != 1 || !Crc(request, request.Length - 2).SequenceEqual(request.Skip(request.Length - 2)))
                {
                    port.DiscardInBuffer();
                    continue;
                }
                int start = request[2] << 8 | request[3], value = request[4] << 8 | request[5];
                var reply = new List<byte> { request[0], request[1] };
                switch (request[1])
                {
                    case 0x01:
                    case 0x02:
                        reply.Add((byte)((value + 7) / 8));
                        for (int i = 0; i < value; i += 8)
                        {
                            int bits = 0;
                            for (int j = 0; j < 8 && i + j < value; j++) bits |= coils[start + i + j] ? 1 << j : 0;
                            reply.Add((byte)bits);
                        }
                        break;
                    case 0x03:
                        reply.Add((byte)(value * 2));
                        for (int i = 0; i < value; i++) reply.AddRange(new[] { (byte)(registers[start + i] >> 8), (byte)registers[start + i] });
                        break;
                    case 0x05:
                        coils[start] = value == 0xFF00;
                        break;
                    case 0x06:
                        registers[start] = (ushort)value;
                        break;
                    case 0x0F:
                        for (int i = 0; i < value; i++) coils[start + i] = (request[7 + i / 8] >> (i % 8) & 1) == 1;
                        break;
                    case 0x10:
                        for (int i = 0; i < value; i++) registers[start + i] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
                        break;
                    default:
                        continue;
                }
                // Writes answer with their address and value or count, as the request had them.
                if (request[1] >= 0x05) reply.AddRange(request.Skip(2).Take(4));
                reply.AddRange(Crc(reply.ToArray(), reply.Count));
                port.Write(reply.ToArray(), 0, reply.Count);
            }
        }

        private static byte[] Crc(byte[] data, int length)
        {
            int crc = 0xFFFF;
            foreach (byte b in data.Take(length))
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) == 1 ? crc >> 1 ^ 0xA001 : crc >> 1;
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }

        private static void FxPlc(SerialPort port)
        {
            while (true)
            {
                if (Read(port) != 0x02) continue;
                var body = new StringBuilder();
                for (char c = (char)Read(port); c != '\u0003'; c = (char)Read(port)) body.Append(c);
                string sum = "" + (char)Read(port) + (char)Read(port);
                string text = body.ToString();
                string reply = "\u0015";
                try
                {
                    if (Sum(text) == sum) reply = FxExecute(text);
                }
                catch (FormatException) { }
                catch (ArgumentException) { }
                port.Write(reply);
            }
        }

        /// <summary>
        /// Runs one FX command; ACK (06) for a write, the data frame for a read, NAK (15) when the
        /// frame's length does not fit its command and count.
        /// </summary>
        private static string FxExecute(string text)
        {
            int address = Convert.ToInt32(text.Substring(1, 4), 16);
            int count = text.Length >= 7 ? Convert.ToInt32(text.Substring(5, 2), 16) : 0;
            if (text[0] == '0' && text.Length == 7)
            {
                string data = Convert.ToHexString(memory, address, count);
                return "\u0002" + data + "\u0003" + Sum(data);
            }
            if (text[0] == '1' && text.Length == 7 + 2 * count)
            {
                Convert.FromHexString(text.Substring(7)).CopyTo(memory, address);
                return "\u0006";
            }
            if ((text[0] == '7' || text[0] == '8') && text.Length == 5)
            {
                if (text[0] == '7') memory[address / 8] |= (byte)(1 << address % 8);
                else memory[address / 8] &= (byte)~(1 << address % 8);
                return "\u0006";
            }
            return "\u0015";
        }

        /// <summary>
        /// The FX sum of a frame's text and its ETX, as two hex digits.
        /// </summary>
        private static string Sum(string text)
        {
            return ((text + "\u0003").Sum(c => c) & 0xFF).ToString("X2");
        }

        private static void MotorController(SerialPort port)
        {
            while (true)
            {
                byte first = Read(port);
                if (first != 0x85 && first != 0x8A) continue;
                byte[] frame = new byte[8];
                frame[0] = first;
                for (int i = 1; i < 8; i++) frame[i] = Read(port);
                if (frame.Skip(1).Take(6).Aggregate((a, b) => (byte)(a ^ b)) != frame[7]) continue;
                port.Write(new byte[] { 0x99, frame[1], frame[2], (byte)(frame[1] ^ frame[2]) }, 0, 4);
            }
        }
    }
}
