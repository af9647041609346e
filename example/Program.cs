/*
 * Runs one pass against three serial devices, taking their port names from args in order: a Modbus
 * RTU slave, a Mitsubishi FX PLC and a motor controller. Each block opens its port, writes some
 * points, reads them back and prints the values left in the object's public arrays. Errors from
 * all three objects reach the console through PrintError.
 */
using System;
using System.IO.Ports;
using System.Threading;
using XD_BasicCommunication.IO.Ports;

namespace Example
{
    /// <summary>
    /// 示例：对Modbus从站、三菱FX PLC和电机控制器各执行一次写入和读回
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// 参数：Modbus串口、FX串口、电机控制器串口
        /// </summary>
        private static void Main(string[] args)
        {
            var modbus = new ModbusRtu1(0, 1000);
            modbus.ErrorMessageEvent += PrintError;
            modbus.RecByte += data => Console.WriteLine("Modbus raw reply: " + BitConverter.ToString(data));
            // Open raises ErrorMessageEvent and returns false when the port cannot be opened, so
            // that device's whole block is skipped.
            if (modbus.Open(args[0], 9600, Parity.None, 8, StopBits.One))
            {
                Console.WriteLine("Modbus writes: coils 0 and 2 on, coil 1 on, coil 2 off, register 0 = 1234, 32-bit value at 10 = 123456789");
                Step(() => modbus.ForceMultipleCoils(1, 0, "101"));
                Step(() => modbus.ForceSingleCoil_ON(1, 1));
                Step(() => modbus.ForceSingleCoil_OFF(1, 2));
                Step(() => modbus.PresetSingleRegister(1, 0, 1234));
                Step(() => modbus.PresetMultipleRegister(1, 10, 123456789));
                Step(() => modbus.ReadCoilStatus(1, 0, 8));
                // The value arrays are indexed [byte of the read, bit], so after reading eight
                // coils from coil 0 the first byte's bits 0-2 are coils 0-2.
                Console.WriteLine($"Modbus coils 0-2: {modbus.CoilsStatusValue[0, 0]} {modbus.CoilsStatusValue[0, 1]} {modbus.CoilsStatusValue[0, 2]}");
                Step(() => modbus.ReadInputStatus(1, 0, 8));
                Console.WriteLine($"Modbus inputs 0-2: {modbus.InputStatusValue[0, 0]} {modbus.InputStatusValue[0, 1]} {modbus.InputStatusValue[0, 2]}");
                Step(() => modbus.ReadHoldingRegister(1, 0, 1));
                Console.WriteLine($"Modbus register 0: {modbus.RegisterWordValue[0]}");
                Step(() => modbus.ReadDoubleHoldingRegister(1, 10, 1));
                Console.WriteLine($"Modbus 32-bit value at 10: {modbus.RegisterDoubleWordValue[0]}");
                modbus.Close();
            }

            // The FX port uses 7 data bits and even parity, where the Modbus and motor lines use 8
            // data bits and no parity.
            var fx = new MitsubishiFx(0, 1000);
            fx.ErrorMessageEvent += PrintError;
            if (fx.Open(args[1], 9600, Parity.Even, 7, StopBits.One))
            {
                Console.WriteLine("FX writes: D0 = 1234, D10 (32-bit) = 123456789, Y1 on, Y2 on then off, M100 on");
                Step(() => fx.PresetSingleRegister(0, 1234));
                Step(() => fx.PresetMultipleRegister(10, 123456789));
                Step(() => fx.ForceSingleCoil_ON("Y", 1));
                Step(() => fx.ForceSingleCoil_ON("Y", 2));
                Step(() => fx.ForceSingleCoil_OFF("Y", 2));
                Step(() => fx.ForceSingleCoil_ON("M", 100));
                Step(() => fx.ReadHoldingRegister("D", 0, 1));
                Console.WriteLine($"FX D0: {fx.RegisterWordValue[0]}");
                Step(() => fx.ReadDoubleWordRegister("D", 10, 1));
                Console.WriteLine($"FX D10 (32-bit): {fx.RegisterDoubleWordValue[0]}");
                Step(() => fx.ReadByteStatus("Y", 0, 1));
                // Reading one byte from Y0 puts Y0-Y7 in row 0, so Y1 and Y2 are bits 1 and 2.
                Console.WriteLine($"FX Y1 Y2: {fx.CoilsStatusValue[0, 1]} {fx.CoilsStatusValue[0, 2]}");
                Step(() => fx.ReadByteStatus("M", 100, 1));
                // The byte read for M100 is the one holding M96-M103, so M100 is bit 100 % 8 = 4
                // of row 0.
                Console.WriteLine($"FX M100: {fx.CoilsStatusValue[0, 100 % 8]}");
                fx.Close();
            }

            var motor = new CustomProtocolOne(0, 1000);
            motor.ErrorMessageEvent += PrintError;
            motor.ReceiveDataEvent += (sender, e) => Console.WriteLine("Motor reply: " + BitConverter.ToString(e.Data));
            if (motor.Open(args[2], 9600, Parity.None, 8, StopBits.One))
            {
                Step(() => Console.WriteLine("SetParameter: " + motor.SetParameter("000101", "1", 10, 5, 16, "1", "0", "1")));
                Step(() => Console.WriteLine("RunCommand: " + motor.RunCommand("00000001", "00000010", "00000100", "00001000", "101")));
                // A five-character first code is rejected with -1 by the argument check, as the
                // tests show, so no reply is awaited and the call goes without Step.
                Console.WriteLine("SetParameter with a 5-bit code: " + motor.SetParameter("00010", "1", 10, 5, 16, "1", "0", "1"));
                motor.Close();
            }
        }

        /// <summary>
        /// 发送一个请求，并等待设备应答
        /// </summary>
        private static void Step(Action request)
        {
            request();
            // Replies are decoded on another thread after the request call returns, so this pause
            // gives each reply time to land before the next request or print.
            Thread.Sleep(250);
        }

        private static void PrintError(object sender, ErrorMessageEventArgs e)
        {
            // The raising object's type name tells the three devices' errors apart.
            Console.WriteLine(sender.GetType().Name + " error: " + e.Message);
        }
    }
}
