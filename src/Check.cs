/*
 * Computes the two frame checks used on these serial lines: the Modbus RTU CRC-16, whose result is
 * read back from two per-thread byte fields, and the Mitsubishi FX sum as two hex characters.
 */
using System;

namespace XD_BasicCommunication.IO.Ports
{
    /// <summary>
    /// 报文校验
    /// </summary>
    public static class Check
    {
        /// <summary>
        /// 最近一次Crc16结果的低字节（每个线程各自一份）
        /// </summary>
        [ThreadStatic]
        public static byte _crcLo;
        /// <summary>
        /// 最近一次Crc16结果的高字节（每个线程各自一份）
        /// </summary>
        [ThreadStatic]
        public static byte _crcHi;

        /// <summary>
        /// Modbus RTU CRC-16（初值0xFFFF，多项式0xA001），结果存入_crcLo和_crcHi
        /// </summary>
        /// <param name="data">报文</param>
        /// <param name="length">参与校验的字节数</param>
        public static void Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    // When the low bit is set, the shift is followed by an XOR with the reflected
                    // polynomial 0xA001.
                    if ((crc & 0x0001) != 0) crc = (ushort)((crc >> 1) ^ 0xA001);
                    else crc = (ushort)(crc >> 1);
                }
            }
            // The fields are [ThreadStatic], so they must be read on the thread that called Crc16;
            // for 01 03 00 00 00 02 the CRC 0x0BC4 splits into lo C4, hi 0B.
            _crcLo = (byte)(crc & 0xFF);
            _crcHi = (byte)(crc >> 8);
        }

        /// <summary>
        /// 三菱FX求和校验：STX之后的所有字节相加，取低8位，以两位大写十六进制表示
        /// </summary>
        /// <param name="data">报文</param>
        /// <returns>校验和</returns>
        public static string Summation(byte[] data)
        {
            int sum = 0;
            // Index 0, the STX, is skipped; an ETX in the array is summed.
            for (int i = 1; i < data.Length; i++)
            {
                sum += data[i];
            }
            // For 0100002 plus ETX the sum is 0x156, so the low byte gives 56.
            return (sum & 0xFF).ToString("X2");
        }
    }
}
