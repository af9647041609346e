/*
 * Tests for the Modbus RTU hosts, run over a pseudo-terminal pair. Each test opens a host, reads
 * the request frame it sends on the device end and compares the hex bytes, trailing CRC included.
 * It then writes a reply and polls until the decoded value arrays or the error queue change. A
 * nonzero second constructor argument is used where a test expects the response-timeout error.
 */
using XD_BasicCommunication.IO.Ports;

namespace XD_BasicCommunication.Tests
{
    public class ModbusRtuTests
    {
        [Fact]
        public void ReadCoilStatus_puts_the_reply_bits_into_the_coil_values()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 0));
            modbus.ReadCoilStatus(1, 0, 10);
            // Slave 1, function 1, start 0, quantity 10, then the two CRC bytes.
            Assert.Equal("01 01 00 00 00 0A BC 0D", pty.Request(8));
            // Byte count 2, data 05 01. 0x05 is 00000101, so coils 0 and 2 are on and coil 1 is
            // off; 0x01 sets the first bit of the second byte.
            pty.Reply("01 01 02 05 01 7B 6C");
            // Waits on the second byte's bit because it is only set once the second data byte has
            // been decoded.
            Assert.True(PtyPair.WaitUntil(() => modbus.CoilsStatusValue[1, 0]));
            Assert.True(modbus.CoilsStatusValue[0, 0]);
            Assert.False(modbus.CoilsStatusValue[0, 1]);
            Assert.True(modbus.CoilsStatusValue[0, 2]);
        }

        [Fact]
        public void ReadInputStatus_puts_the_reply_bits_into_the_input_values()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 0));
            modbus.ReadInputStatus(1, 0, 8);
            Assert.Equal("01 02 00 00 00 08 79 CC", pty.Request(8));
            // 0xA0 is 10100000, so bits 7 and 5 are set and bit 0 is clear.
            pty.Reply("01 02 01 A0 A1 F0");
            Assert.True(PtyPair.WaitUntil(() => modbus.InputStatusValue[0, 7]));
            Assert.True(modbus.InputStatusValue[0, 5]);
            Assert.False(modbus.InputStatusValue[0, 0]);
        }

        [Fact]
        public void ReadHoldingRegister_decodes_words_and_ModbusRtu1_raises_RecByte()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu1(0, 0));
            byte[] raw = null;
            modbus.RecByte += data => raw = data;
            modbus.ReadHoldingRegister(1, 0, 2);
            Assert.Equal("01 03 00 00 00 02 C4 0B", pty.Request(8));
            // Registers are big-endian: 12 34 gives 0x1234, and FF FE read as a signed short gives
            // -2.
            pty.Reply("01 03 04 12 34 FF FE 7E F5");
            Assert.True(PtyPair.WaitUntil(() => raw != null));
            // Only the first two entries are compared, because the array may hold more than the
            // requested count.
            Assert.Equal(new short[] { 0x1234, -2 }, modbus.RegisterWordValue.Take(2));
            Assert.Equal("01-03-04-12-34-FF-FE-7E-F5", BitConverter.ToString(raw));
        }

        [Fact]
        public void ReadDoubleHoldingRegister_decodes_32_bit_values()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 0));
            modbus.ReadDoubleHoldingRegister(1, 0, 2);
            // Two 32-bit values need four registers, so the quantity field is 00 04.
            Assert.Equal("01 03 00 00 00 04 44 09", pty.Request(8));
            // High word first: 0001 0002 gives 65538, and FFFF FFFE gives -2.
            pty.Reply("01 03 08 00 01 00 02 FF FF FF FE 3C 83");
            Assert.True(PtyPair.WaitUntil(() => modbus.RegisterDoubleWordValue[1] == -2));
            Assert.Equal(65538, modbus.RegisterDoubleWordValue[0]);
        }

        [Fact]
        public void ReadDoubleHoldingRegister_with_number_0_reads_one_value()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 0));
            modbus.ReadDoubleHoldingRegister(1, 0, 0);
            // A count of 0 still requests two registers; the empty error queue shows the reply
            // matched the request.
            Assert.Equal("01 03 00 00 00 02 C4 0B", pty.Request(8));
            pty.Reply("01 03 04 00 01 00 02 2A 32");
            Assert.True(PtyPair.WaitUntil(() => modbus.RegisterDoubleWordValue[0] == 65538));
            Assert.Empty(pty.Errors);
        }

        [Fact]
        public void A_double_read_after_a_word_read_timed_out_is_decoded_as_double()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 100));
            modbus.ReadHoldingRegister(1, 0, 2);
            pty.Request(8);
            Assert.True(PtyPair.WaitUntil(() => pty.Errors.Contains("报文响应超时")));
            // This sends the same frame as the timed-out word read, so only the host's record of
            // the latest request makes the reply decode as one 32-bit value rather than two words.
            modbus.ReadDoubleHoldingRegister(1, 0, 1);
            pty.Request(8);
            pty.Reply("01 03 04 00 01 00 02 2A 32");
            Assert.True(PtyPair.WaitUntil(() => modbus.RegisterDoubleWordValue[0] == 65538));
        }

        [Fact]
        public void ForceSingleCoil_sends_FF00_for_on_and_0000_for_off()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 0));
            modbus.ForceSingleCoil_ON(1, 5);
            // Address 5 with FF 00 turns the coil on; the off request below sends 00 00.
            Assert.Equal("01 05 00 05 FF 00 9C 3B", pty.Request(8));
            modbus.ForceSingleCoil_OFF(1, 5);
            Assert.Equal("01 05 00 05 00 00 DD CB", pty.Request(8));
        }

        [Fact]
        public void PresetSingleRegister_sends_function_6()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 0));
            modbus.PresetSingleRegister(1, 3, -1);
            // -1 goes out as FF FF.
            Assert.Equal("01 06 00 03 FF FF 78 7A", pty.Request(8));
        }

        [Fact]
        public void PresetMultipleRegister_sends_a_32_bit_value_in_two_registers()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 0));
            modbus.PresetMultipleRegister(1, 4, 0x12345678);
            // Function 0x10, start 4, two registers, four bytes, high word 1234 before 5678.
            Assert.Equal("01 10 00 04 00 02 04 12 34 56 78 89 68", pty.Request(13));
        }

        [Fact]
        public void ForceMultipleCoils_sends_16_coils_from_the_string()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 0));
            modbus.ForceMultipleCoils(1, 0, "101");
            // The first character maps to bit 0, so "101" gives 0x05, padded with a zero byte to
            // 16 coils.
            Assert.Equal("01 0F 00 00 00 10 02 05 00 E1 70", pty.Request(11));
        }

        [Fact]
        public void Replies_echo_stops_the_timeout_bad_crc_is_not_decoded_and_unexpected_is_reported()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 200));
            modbus.PresetSingleRegister(1, 3, 7);
            // Echoes the write request back. The 400 ms sleep outlasts the 200 ms timeout, so an
            // empty queue shows the echo was accepted.
            pty.Reply(pty.Request(8));
            Thread.Sleep(400);
            Assert.Empty(pty.Errors);

            // A function 4 reply arrives when none was requested, so it is reported.
            pty.Reply("01 04 02 00 00 B9 30");
            Assert.True(PtyPair.WaitUntil(() => pty.Errors.Contains("解析报文失败")));

            modbus.ReadHoldingRegister(1, 0, 2);
            pty.Request(8);
            // The last CRC byte differs from the valid reply in the word-read test, so the data is
            // dropped, the timeout fires and register 0 stays 0.
            pty.Reply("01 03 04 12 34 FF FE 7E F4");
            Assert.True(PtyPair.WaitUntil(() => pty.Errors.Contains("报文响应超时")));
            Assert.Equal(0, modbus.RegisterWordValue[0]);
        }
    }
}
