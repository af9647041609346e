/*
 * Exercises opening, a failed open, closing and the response timeout through a ModbusRtu object,
 * with the device side played through a pty pair.
 */
using XD_BasicCommunication.IO.Ports;

namespace XD_BasicCommunication.Tests
{
    public class LoadBearingTests
    {
        [Fact]
        public void Open_reaches_the_device_and_Close_closes_the_port()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 0));
            modbus.ReadHoldingRegister(1, 0, 2);
            Assert.Equal("01 03 00 00 00 02 C4 0B", pty.Request(8));
            modbus.Close();
            // Once Close has run, a request throws InvalidOperationException instead of being
            // written.
            Assert.Throws<InvalidOperationException>(() => modbus.ReadHoldingRegister(1, 0, 2));
        }

        [Fact]
        public void A_port_that_fails_to_open_is_reported_through_the_error_event()
        {
            var modbus = new ModbusRtu(0, 0);
            string error = null;
            modbus.ErrorMessageEvent += (sender, e) => error = e.Message;
            Assert.False(modbus.Open("/nonexistent/tty", 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One));
            Assert.StartsWith("打开串口失败", error);
        }

        [Fact]
        public void A_missing_reply_times_out_and_a_late_one_is_dropped()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 100));
            modbus.ReadHoldingRegister(1, 0, 2);
            pty.Request(8);
            Assert.True(PtyPair.WaitUntil(() => pty.Errors.Contains("报文响应超时")));
            pty.Reply("01 03 04 12 34 FF FE 7E F5");
            // This reply only arrives after the timeout, and register 0 must stay at its initial
            // 0.
            Thread.Sleep(300);
            Assert.Equal(0, modbus.RegisterWordValue[0]);
        }

        [Fact]
        public void A_timeout_of_zero_never_times_out()
        {
            using var pty = new PtyPair();
            var modbus = pty.Open(new ModbusRtu(0, 0));
            modbus.ReadHoldingRegister(1, 0, 2);
            pty.Request(8);
            // With a timeout of 0 nothing times out, so a reply sent 300 ms later is still decoded
            // and no error is logged.
            Thread.Sleep(300);
            pty.Reply("01 03 04 12 34 FF FE 7E F5");
            Assert.True(PtyPair.WaitUntil(() => modbus.RegisterWordValue[0] == 0x1234));
            Assert.Empty(pty.Errors);
        }
    }
}
