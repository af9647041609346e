/*
 * Checks CustomProtocolOne against the far end of a pty pair: the exact bytes of the 0x85
 * SetParameter and 0x8A RunCommand frames, the negative code each argument check returns, and
 * which replies raise ReceiveDataEvent. Frames are compared as space-separated hex, and the
 * object's errors are read from pty.Errors.
 */
using XD_BasicCommunication.IO.Ports;

namespace XD_BasicCommunication.Tests
{
    public class CustomProtocolOneTests
    {
        [Fact]
        public void SetParameter_sends_the_0x85_frame_and_starts_the_timeout()
        {
            using var pty = new PtyPair();
            var motor = pty.Open(new CustomProtocolOne(0, 100));
            Assert.Equal(0, motor.SetParameter("000101", "1", 10, 5, 16, "1", "0", "1"));
            // Byte 1 is 0x45, "1" ahead of "000101"; 10, 5 and 16 follow as 0A 05 10; the three
            // flags pack to 05; then 00, and the last byte is the XOR of bytes 1-6:
            // 45^0A^05^10^05^00 = 5F.
            Assert.Equal("85 45 0A 05 10 05 00 5F", pty.Request(8));
            Assert.True(PtyPair.WaitUntil(() => pty.Errors.Contains("报文响应超时")));
        }

        [Fact]
        public void SetParameter_returns_a_code_for_each_bad_argument()
        {
            // The object is never opened, so getting these codes without an exception means each
            // argument is checked before anything is written.
            var motor = new CustomProtocolOne(0, 0);
            Assert.Equal(-1, motor.SetParameter("00010", "1", 10, 5, 16, "1", "0", "1"));
            Assert.Equal(-1, motor.SetParameter("00010a", "1", 10, 5, 16, "1", "0", "1"));
            Assert.Equal(-2, motor.SetParameter("000101", "2", 10, 5, 16, "1", "0", "1"));
            Assert.Equal(-3, motor.SetParameter("000101", "1", 128, 5, 16, "1", "0", "1"));
            Assert.Equal(-4, motor.SetParameter("000101", "1", 10, -1, 16, "1", "0", "1"));
            Assert.Equal(-5, motor.SetParameter("000101", "1", 10, 5, 200, "1", "0", "1"));
            Assert.Equal(-6, motor.SetParameter("000101", "1", 10, 5, 16, "10", "0", "1"));
            Assert.Equal(-8, motor.SetParameter("000101", "1", 10, 5, 16, "1", "", "1"));
            Assert.Equal(-9, motor.SetParameter("000101", "1", 10, 5, 16, "1", "0", "x"));
        }

        [Fact]
        public void RunCommand_sends_the_0x8A_frame()
        {
            using var pty = new PtyPair();
            var motor = pty.Open(new CustomProtocolOne(0, 0));
            Assert.Equal(0, motor.RunCommand("00000001", "00000010", "00000100", "00001000", "101"));
            // Each eight-digit binary string becomes one byte and "101" becomes 05;
            // 01^02^04^08^05^00 gives the check byte 0A.
            Assert.Equal("8A 01 02 04 08 05 00 0A", pty.Request(8));
        }

        [Fact]
        public void RunCommand_returns_a_code_for_each_bad_argument()
        {
            var motor = new CustomProtocolOne(0, 0);
            Assert.Equal(-1, motor.RunCommand("0000001", "00000010", "00000100", "00001000", "101"));
            Assert.Equal(-2, motor.RunCommand("00000001", "0000001x", "00000100", "00001000", "101"));
            Assert.Equal(-3, motor.RunCommand("00000001", "00000010", "000001000", "00001000", "101"));
            Assert.Equal(-4, motor.RunCommand("00000001", "00000010", "00000100", "", "101"));
            Assert.Equal(-5, motor.RunCommand("00000001", "00000010", "00000100", "00001000", "1010"));
        }

        [Fact]
        public void A_reply_with_its_xor_raises_the_frame_event_and_any_other_is_dropped()
        {
            using var pty = new PtyPair();
            var motor = pty.Open(new CustomProtocolOne(0, 300));
            var frames = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
            motor.ReceiveDataEvent += (sender, e) => frames.Enqueue(e.Data);

            motor.SetParameter("000101", "1", 10, 5, 16, "1", "0", "1");
            pty.Request(8);
            // The last byte should be 12^34 = 26, so this reply is dropped and the timeout still
            // fires.
            pty.Reply("99 12 34 00");
            Assert.True(PtyPair.WaitUntil(() => pty.Errors.Contains("报文响应超时")));
            Assert.Empty(frames);

            motor.SetParameter("000101", "1", 10, 5, 16, "1", "0", "1");
            pty.Request(8);
            pty.Reply("99 12 34 26");
            Assert.True(PtyPair.WaitUntil(() => frames.Count == 1));
            // The wait outlasts the 300 ms timeout, and the one error is the earlier timeout, so
            // the accepted reply stopped the timer.
            Thread.Sleep(500);
            Assert.Single(pty.Errors);
            Assert.Equal(new byte[] { 0x99, 0x12, 0x34, 0x26 }, frames.Single());
        }
    }
}
