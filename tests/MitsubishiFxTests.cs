/*
 * Checks MitsubishiFx on a 7-bit even-parity pty pair by comparing each request with its exact
 * ASCII frame: STX, command digit, four hex address digits, byte count, data, ETX and a two-digit
 * sum. Replies are fed back to see what is decoded. Covered are each device type's address base,
 * ACK and NAK, a bad sum, and false for an unsupported type.
 */
using System.IO.Ports;
using XD_BasicCommunication.IO.Ports;

namespace XD_BasicCommunication.Tests
{
    public class MitsubishiFxTests
    {
        private static MitsubishiFx Open(PtyPair pty, double timeOut = 0)
        {
            return pty.Open(new MitsubishiFx(0, timeOut), 7, Parity.Even);
        }

        [Fact]
        public void ReadHoldingRegister_decodes_words()
        {
            using var pty = new PtyPair();
            var fx = Open(pty);
            Assert.True(fx.ReadHoldingRegister("D", 0, 1));
            // Read command 0, address 1000 for D0, and count 02 bytes for one word;
            // AsciiRequest(11) covers STX, seven characters, ETX and the sum.
            Assert.Equal("\u00020100002\u000356", pty.AsciiRequest(11));
            pty.AsciiReply("\u00023412\u0003CD");
            // Data 3412 is low byte first, giving 0x1234; its sum is 33+34+31+32+03 = 0xCD.
            Assert.True(PtyPair.WaitUntil(() => fx.RegisterWordValue[0] == 0x1234));
        }

        [Fact]
        public void Register_addresses_follow_each_device_type()
        {
            using var pty = new PtyPair();
            var fx = Open(pty);
            fx.ReadHoldingRegister("T", 5, 1);
            // Substring(2, 4) is the address after STX and command digit; word types take two
            // bytes per number from their base, so T5 is 0x0800 + 10 = 080A.
            Assert.Equal("080A", pty.AsciiRequest(11).Substring(2, 4));
            fx.ReadHoldingRegister("C", 10, 1);
            Assert.Equal("0A14", pty.AsciiRequest(11).Substring(2, 4));
            fx.ReadDoubleWordRegister("C", 201, 1);
            Assert.Equal("0C04", pty.AsciiRequest(11).Substring(2, 4));
            fx.ReadHoldingRegister("D", 8001, 1);
            Assert.Equal("0E02", pty.AsciiRequest(11).Substring(2, 4));
            fx.ReadByteStatus("M", 16, 1);
            // Bit types are read by the byte, so M16 is byte 16 / 8 = 2 past 0x0100, and M8008 is
            // byte 1 past 0x01E0.
            Assert.Equal("0102", pty.AsciiRequest(11).Substring(2, 4));
            fx.ReadByteStatus("M", 8008, 1);
            Assert.Equal("01E1", pty.AsciiRequest(11).Substring(2, 4));
            fx.ReadByteStatus("Y", 40, 1);
            // Y numbers are octal: Y40 is 32, byte 4 past 0x00A0.
            Assert.Equal("00A4", pty.AsciiRequest(11).Substring(2, 4));
            fx.ReadByteStatus("T", 16, 1);
            Assert.Equal("00C2", pty.AsciiRequest(11).Substring(2, 4));
            fx.ForceSingleCoil_ON("X", 10);
            // Forcing addresses a single bit: X10 is octal 8, giving 0x0400 + 8.
            Assert.Equal("0408", pty.AsciiRequest(9).Substring(2, 4));
            fx.ForceSingleCoil_ON("M", 8002);
            Assert.Equal("0F02", pty.AsciiRequest(9).Substring(2, 4));
        }

        [Fact]
        public void ReadDoubleWordRegister_decodes_32_bit_values()
        {
            using var pty = new PtyPair();
            var fx = Open(pty);
            Assert.True(fx.ReadDoubleWordRegister("D", 100, 1));
            // D100 is 0x1000 + 2 × 100 = 10C8, and one 32-bit value asks for 04 bytes; the reply's
            // bytes 78 56 34 12 are low first, giving 0x12345678.
            Assert.Equal("\u0002010C804\u000373", pty.AsciiRequest(11));
            pty.AsciiReply("\u000278563412\u0003A7");
            Assert.True(PtyPair.WaitUntil(() => fx.RegisterDoubleWordValue[0] == 0x12345678));
        }

        [Fact]
        public void ReadByteStatus_puts_the_bits_into_the_coil_values()
        {
            using var pty = new PtyPair();
            var fx = Open(pty);
            Assert.True(fx.ReadByteStatus("Y", 0, 2));
            Assert.Equal("\u0002000A002\u000366", pty.AsciiRequest(11));
            pty.AsciiReply("\u0002A501\u0003DA");
            // Reply byte A5 is 10100101, so row 0 has bits 0 and 7 set and bit 1 clear; 01 sets
            // bit 0 of row 1.
            Assert.True(PtyPair.WaitUntil(() => fx.CoilsStatusValue[1, 0]));
            Assert.True(fx.CoilsStatusValue[0, 0]);
            Assert.False(fx.CoilsStatusValue[0, 1]);
            Assert.True(fx.CoilsStatusValue[0, 7]);
        }

        [Fact]
        public void PresetSingleRegister_writes_the_word_low_byte_first()
        {
            using var pty = new PtyPair();
            var fx = Open(pty);
            fx.PresetSingleRegister(0, 0x1234);
            // Write command 1, address 1000, count 02, then 0x1234 as 34 12; AsciiRequest(15) is
            // STX, 11 characters, ETX and sum.
            Assert.Equal("\u000211000023412\u000321", pty.AsciiRequest(15));
        }

        [Fact]
        public void PresetMultipleRegister_writes_a_32_bit_value()
        {
            using var pty = new PtyPair();
            var fx = Open(pty);
            fx.PresetMultipleRegister(100, 0x12345678);
            Assert.Equal("\u0002110C80478563412\u000318", pty.AsciiRequest(19));
        }

        [Fact]
        public void ForceSingleCoil_sends_7_for_on_and_8_for_off()
        {
            using var pty = new PtyPair();
            var fx = Open(pty);
            Assert.True(fx.ForceSingleCoil_ON("Y", 10));
            Assert.Equal("\u000270508\u000307", pty.AsciiRequest(9));
            Assert.True(fx.ForceSingleCoil_OFF("M", 100));
            // M100 off is command 8 at 0x0800 + 100 = 0864.
            Assert.Equal("\u000280864\u00030D", pty.AsciiRequest(9));
        }

        [Fact]
        public void Replies_ack_stops_the_timeout_nak_is_reported_and_a_bad_sum_is_not_decoded()
        {
            using var pty = new PtyPair();
            var fx = Open(pty, 200);
            fx.PresetSingleRegister(0, 1);
            pty.AsciiRequest(15);
            pty.Reply("06");
            // No error after 400 ms, twice the timeout, shows the ACK stopped the timer.
            Thread.Sleep(400);
            Assert.Empty(pty.Errors);

            fx.PresetSingleRegister(0, 1);
            pty.AsciiRequest(15);
            pty.Reply("15");
            Assert.True(PtyPair.WaitUntil(() => pty.Errors.Contains("报文返回错误代码：15H 原因：发送报文错误")));

            fx.ReadHoldingRegister("D", 0, 1);
            pty.AsciiRequest(11);
            // The correct sum is CD, so a reply ending in CE is ignored and the read times out
            // with register 0 unchanged.
            pty.AsciiReply("\u00023412\u0003CE");
            Assert.True(PtyPair.WaitUntil(() => pty.Errors.Contains("报文响应超时")));
            Assert.Equal(0, fx.RegisterWordValue[0]);
        }

        [Fact]
        public void A_read_after_a_timeout_is_answered_and_decoded()
        {
            using var pty = new PtyPair();
            var fx = Open(pty, 100);
            fx.ReadByteStatus("Y", 0, 1);
            pty.AsciiRequest(11);
            Assert.True(PtyPair.WaitUntil(() => pty.Errors.Contains("报文响应超时")));
            // The reply to this read must be decoded as a word, even though the byte read before
            // it was never answered.
            fx.ReadHoldingRegister("D", 0, 1);
            pty.AsciiRequest(11);
            pty.AsciiReply("\u00023412\u0003CD");
            Assert.True(PtyPair.WaitUntil(() => fx.RegisterWordValue[0] == 0x1234));
        }

        [Fact]
        public void An_unknown_device_type_returns_false()
        {
            var fx = new MitsubishiFx(0, 0);
            // Each method returns false for a type it does not serve, on an unopened object, so
            // the check comes before any write.
            Assert.False(fx.ReadHoldingRegister("X", 0, 1));
            Assert.False(fx.ReadDoubleWordRegister("T", 0, 1));
            Assert.False(fx.ReadByteStatus("D", 0, 1));
            Assert.False(fx.ForceSingleCoil_ON("D", 0));
            Assert.False(fx.ForceSingleCoil_OFF("D", 0));
        }
    }
}
