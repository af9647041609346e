/*
 * Builds Modbus RTU request frames, writes them to myCom, and decodes the slave's replies into the
 * inherited value arrays. Each public read or write method frames its request with a CRC from
 * Check, sends it, enables tmrTimeOut and clears _timeOutState. Read methods first record how many
 * data bytes the reply should carry. ProcessingData polls receiveData, checks the trailing CRC and
 * passes each valid frame to ParseProtocol. ParseProtocol picks the reply type from the function
 * code, the byte count and the read flags, then hands the frame to a Processing overload.
 * ModbusRtu1 also passes each decoded word-register reply frame to its RecByte event.
 */
using System;
using System.Linq;
using System.Text;

namespace XD_BasicCommunication.IO.Ports
{
    /// <summary>
    /// Modbus Rtu协议
    /// </summary>
    public class ModbusRtu : LoadBearing
    {
        #region 变量
        //功能色定义
        /// <summary>
        /// 功能码1--线圈状态
        /// </summary>
        private const byte _fctReadCoil = 0x01;
        /// <summary>
        /// 功能码2--输入开关状态
        /// </summary>
        private const byte _fctReadDiscreteInputs = 0x02;
        /// <summary>
        /// 功能码3--保持寄存器
        /// </summary>
        private const byte _fctReadHoldingRegister = 0x03;
        /// <summary>
        /// 功能码4--输入寄存器
        /// </summary>
        private const byte _fctReadInputRegister = 0x04;
        /// <summary>
        /// 功能码5--写单一线圈
        /// </summary>
        private const byte _fctWriteSingleCoil = 0x05;
        /// <summary>
        /// 功能码6--写单一寄存器
        /// </summary>
        private const byte _fctWriteSingleRegister = 0x06;
        /// <summary>
        /// 功能码15--写多重线圈
        /// </summary>
        private const byte _fctWriteMultipleCoils = 0x0F;
        /// <summary>
        /// 功能码16--写多重寄存器
        /// </summary>
        private const byte _fctWriteMultipleRegister = 0x10;
        #endregion
        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="receivedBytes">读取的字节数</param>
        /// <param name="timeOut">超时时间</param>
        public ModbusRtu(int receivedBytes, double timeOut) : base(receivedBytes, timeOut) { }
        #endregion
        #region 继承方法
        /// <summary>
        /// 数据处理函数
        /// </summary>
        protected override void ProcessingData()
        {
            // The loop has no exit, so this method keeps polling for the life of the thread that
            // runs it.
            while (true)
            {
                // Polls every 15 ms. A frame that arrives in pieces is left to grow in receiveData
                // between checks.
                System.Threading.Thread.Sleep(15);
                // Frames of 4 bytes or fewer are never checked; the fifth byte must arrive before
                // the CRC test. Nothing is processed while _state is false.
                if (receiveData.Count > 4 && _state)
                {
                    try
                    {
                        // While _timeOutState is set, received bytes are discarded rather than
                        // parsed, so a late reply cannot fill the value arrays.
                        if (_timeOutState)
                        {
                            receiveData.Clear();
                        }
                        else
                        {
                            // Takes a snapshot so the CRC check and parsing work on a fixed copy
                            // while receiveData may still change.
                            byte[] Databuff = receiveData.ToArray();
                            byte[] crc = new byte[2];
                            //检验CRC
                            Check.Crc16(Databuff, Databuff.Length - 2);
                            // The CRC is compared low byte first, matching the order in which the
                            // last two bytes of an RTU frame arrive.
                            crc[0] = Check._crcLo;
                            crc[1] = Check._crcHi;
                            // On a mismatch the buffer is kept, not cleared, so the next poll
                            // retries once more bytes have joined a partial frame.
                            if (crc[0] == Databuff[Databuff.Length - 2] && crc[1] == Databuff[Databuff.Length - 1])
                            {
                                // A frame with a valid CRC that fits no expected reply is reported
                                // through ErrorMessage.
                                if (!ParseProtocol(Databuff))
                                {
                                    ErrorMessage(new ErrorMessageEventArgs("解析报文失败"));
                                }
                                // Runs after every CRC-valid frame, parsed or not, so each reply
                                // is handled once.
                                receiveData.Clear();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors such as a short frame indexed by ParseProtocol are reported, and
                        // polling goes on with the same buffer.
                        ErrorMessage(new ErrorMessageEventArgs("ProcessingData异常：" + ex.Message));
                    }
                }
            }
        }
        /// <summary>
        /// 协议处理
        /// </summary>
        /// <param name="data">data</param>
        /// <returns>返回值</returns>
        private bool ParseProtocol(byte[] data)
        {
            //读线圈状态
            if (data[1] == _fctReadCoil && data[2] == _readCoilsStatusnumber)
            {
                // A coil reply is recognised when data[2] equals the byte count that
                // ReadCoilStatus computed, e.g. 2 bytes for 10 coils. Stopping tmrTimeOut marks
                // the request as answered.
                tmrTimeOut.Enabled = false;
                // The reply's data bytes begin at index 3, after address, function code and byte
                // count, and are unpacked into _coilsStatusValue.
                Processing(_readCoilsStatusnumber, data, _coilsStatusValue);
                return true;
            }
            //读离散输入状态
            else if (data[1] == _fctReadDiscreteInputs && data[2] == _readInputStatusnumber)
            {
                // Same test as for coils, against the byte count from ReadInputStatus, e.g. 1 byte
                // for 8 inputs.
                tmrTimeOut.Enabled = false;
                // Unpacks the input bits into _inputStatusValue in the same bit order as coils.
                Processing(_readInputStatusnumber, data, _inputStatusValue);
                return true;
            }
            //读保持2通道长的寄存器
            else if (_readHoldingRegister && data[1] == _fctReadHoldingRegister && data[2] == _readHoldingRegisternumber * 2)
            {
                // Function 3 serves both word and double-word reads. The flags set by the read
                // methods tell them apart, since for example 4 words and 2 double words both give
                // 8 bytes. The word branch is tested first.
                tmrTimeOut.Enabled = false;
                // Each register is 2 bytes, so _readHoldingRegisternumber values go into
                // _registerWordValue.
                Processing(_readHoldingRegisternumber, data, _registerWordValue);
                // Clearing the flag keeps a later frame with the same function and byte count from
                // being taken as this reply.
                _readHoldingRegister = false;
                return true;
            }
            //读保持4通道长的寄存器
            else if (_readDoubleHoldingRegister && data[1] == _fctReadHoldingRegister && data[2] == _readDoubleHoldingRegisternumber * 4)
            {
                tmrTimeOut.Enabled = false;
                // Each value spans 4 bytes (two registers), so _readDoubleHoldingRegisternumber
                // ints go into _registerDoubleWordValue.
                Processing(_readDoubleHoldingRegisternumber, data, _registerDoubleWordValue);
                // Cleared for the same reason as _readHoldingRegister, so the frame is consumed
                // only once.
                _readDoubleHoldingRegister = false;
                return true;
            }
            //处理命令返回
            else if (data[1] == _fctWriteMultipleCoils || data[1] == _fctWriteMultipleRegister || data[1] == _fctWriteSingleCoil || data[1] == _fctWriteSingleRegister)
            {
                // Write replies are accepted on their function code alone. Their echoed address
                // and quantity are not compared with the request.
                tmrTimeOut.Enabled = false;
                return true;
            }
            else return false;
        }
        /// <summary>
        /// 处理得到数据
        /// </summary>
        /// <param name="number">字节数</param>
        /// <param name="value">值</param>
        /// <param name="statusvalue">处理结果</param>
        private void Processing(int number, byte[] value, bool[,] statusvalue)
        {
            // Number is the byte count. Each byte i fills row i of statusvalue with 8 bits.
            for (int i = 0; i < number; i++)
            {
                // Convert.ToString with base 2 drops leading zeros, e.g. 0x05 becomes "101", so
                // the next step pads it to 8 characters.
                string s = Convert.ToString(value[3 + i], 2);
                if (s.Length != 8)
                {
                    for (int j = s.Length; j < 8; j++)
                    {
                        s = "0" + s;
                    }
                }
                // Column j holds bit j, with the least significant bit in column 0. For 0x05
                // ("00000101"), j=0 reads s[7]='1', j=1 reads s[6]='0' and j=2 reads s[5]='1'. So
                // column j of row i is the point 8*i+j past the start address.
                for (short j = 7; j >= 0; j--)
                {
                    if (s.Substring(7 - j, 1) == "1") statusvalue[i, j] = true;
                    else statusvalue[i, j] = false;
                }
            }
        }
        /// <summary>
        /// 处理得到数据
        /// </summary>
        /// <param name="number">字节数</param>
        /// <param name="value">值</param>
        /// <param name="statusvalue">处理结果</param>
        protected virtual void Processing(int number, byte[] value, short[] statusvalue)
        {
            // Number is the register count. Register i occupies bytes 3+2i (high) and 4+2i (low).
            for (int i = 0; i < number; i++)
            {
                // Combines the bytes big-endian, e.g. 0x01,0x2C gives 300. The short cast turns
                // values above 32767 into negatives, e.g. 0xFF,0xFE gives -2.
                statusvalue[i] = (short)(value[3 + 2 * i] * 256 + (value[4 + 2 * i]));
            }
        }
        /// <summary>
        /// 处理得到数据
        /// </summary>
        /// <param name="number">字节数</param>
        /// <param name="value">值</param>
        /// <param name="statusvalue">处理结果</param>
        private void Processing(int number, byte[] value, int[] statusvalue)
        {
            for (int i = 0; i < number; i++)
            {
                // Four bytes per value, big-endian, so the first register of each pair is the high
                // word. For example 00 01 00 02 gives 0x00010002 = 65538.
                statusvalue[i] = value[3 + 4 * i] * 0x1000000 + value[4 + 4 * i] * 0x10000 + value[5 + 4 * i] * 0x100 + value[6 + 4 * i];
            }
        }
        /// <summary>
        /// 创建写报文头
        /// </summary>
        /// <param name="slaveAddress">从站器地址</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="value">值</param>
        /// <param name="function">功能码</param>
        /// <returns>报文</returns>
        private byte[] CreateWriteHeader(byte slaveAddress, ushort startAddress, int value, byte function)
        {
            // Builds a fixed 8-byte frame: address, function, start address high/low, value
            // high/low, CRC low/high.
            byte[] header = new byte[8];
            header[0] = slaveAddress;
            header[1] = function;
            header[2] = (byte)(startAddress >> 8 & 0xFF);
            header[3] = (byte)(startAddress & 0xFF);
            // Only the low 16 bits of value are sent. A short of -2 widened to int still yields
            // 0xFF,0xFE.
            header[4] = (byte)(value >> 8 & 0xFF);
            header[5] = (byte)(value & 0xFF);
            // The CRC covers the first 6 bytes; its result is read from Check._crcLo and _crcHi.
            Check.Crc16(header, 6);
            header[6] = Check._crcLo;
            header[7] = Check._crcHi;
            return header;
        }
        /// <summary>
        /// 创建写报文头
        /// </summary>
        /// <param name="slaveAddress">从站器地址</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="numData">字节数</param>
        /// <param name="numBytes">其他字节数</param>
        /// <param name="function">功能码</param>
        /// <returns>报文</returns>
        private byte[] CreateWriteHeader(byte slaveAddress, ushort startAddress, ushort numData, ushort numBytes, byte function)
        {
            // The length covers 7 header bytes, numBytes data bytes and 2 CRC bytes. The data
            // bytes start at index 7, and the caller must fill them and append the CRC itself.
            byte[] header = new byte[numBytes + 9];
            header[0] = slaveAddress;
            header[1] = function;
            header[2] = (byte)(startAddress >> 8 & 0xFF);
            header[3] = (byte)(startAddress & 0xFF);
            header[4] = (byte)(numData >> 8 & 0xFF);
            header[5] = (byte)(numData & 0xFF);
            // Byte count field. The cast keeps only the low 8 bits of numBytes.
            header[6] = (byte)numBytes;
            return header;
        }
        /// <summary>
        /// 创建读报文头
        /// </summary>
        /// <param name="slaveAddress">从站器地址</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="length">字节数</param>
        /// <param name="function">功能码</param>
        /// <returns>报文</returns>
        private byte[] CreateReadHeader(byte slaveAddress, ushort startAddress, ushort length, byte function)
        {
            // Same layout as the 8-byte write frame, with the quantity to read in bytes 4 and 5.
            byte[] header = new byte[8];
            header[0] = slaveAddress;
            header[1] = function;
            header[2] = (byte)(startAddress >> 8 & 0xFF);
            header[3] = (byte)(startAddress & 0xFF);
            header[4] = (byte)(length >> 8 & 0xFF);
            header[5] = (byte)(length & 0xFF);
            Check.Crc16(header, 6);
            header[6] = Check._crcLo;
            header[7] = Check._crcHi;
            return header;
        }
        #endregion
        #region 读取
        /// <summary>
        /// 读取线圈状态
        /// </summary>
        /// <param name="slaveAddress">从站器地址</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="number">数量</param>
        public void ReadCoilStatus(ushort slaveAddress, ushort startAddress, ushort number)
        {
            // A quantity of 0 is raised to 1, so at least one coil is always requested.
            if (number < 1) number = 1;
            if (number % 8 == 0)
            {
                // Expected reply byte count is the coil count rounded up to whole bytes, e.g. 16
                // gives 2 and 17 gives 3. ParseProtocol matches data[2] against it.
                _readCoilsStatusnumber = number / 8;
            }
            else
            {
                _readCoilsStatusnumber = number / 8 + 1;
            }
            // The ushort slave address is cast to byte, so only its low 8 bits reach the frame.
            myCom.Write(CreateReadHeader((byte)slaveAddress, startAddress, number, _fctReadCoil), 0, 8);
            tmrTimeOut.Enabled = true;
            // Cleared after enabling the timer so ProcessingData parses this request's reply
            // instead of discarding it.
            _timeOutState = false;
        }
        /// <summary>
        /// 读取输入状态
        /// </summary>
        /// <param name="slaveAddress">从站器地址</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="number">数量</param>
        public void ReadInputStatus(ushort slaveAddress, ushort startAddress, ushort number)
        {
            if (number < 1) number = 1;
            if (number % 8 == 0)
            {
                // Same rounding as for coils: 8 inputs give 1 byte and 9 give 2.
                _readInputStatusnumber = number / 8;
            }
            else
            {
                _readInputStatusnumber = number / 8 + 1;
            }
            myCom.Write(CreateReadHeader((byte)slaveAddress, startAddress, number, _fctReadDiscreteInputs), 0, 8);
            tmrTimeOut.Enabled = true;
            _timeOutState = false;
        }
        /// <summary>
        /// 读寄存器
        /// </summary>
        /// <param name="slaveAddress">从站器地址</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="number">数量</param>
        public void ReadHoldingRegister(ushort slaveAddress, ushort startAddress, ushort number)
        {
            // The flag is dropped before the count changes and set again only after the request is
            // sent. ParseProtocol therefore never tests the word branch while the count is being
            // changed.
            _readHoldingRegister = false;
            if (number < 1) number = 1;
            // ParseProtocol expects twice this many bytes, e.g. 5 registers give 10.
            _readHoldingRegisternumber = number;
            myCom.Write(CreateReadHeader((byte)slaveAddress, startAddress, number, _fctReadHoldingRegister), 0, 8);
            tmrTimeOut.Enabled = true;
            _timeOutState = false;
            _readHoldingRegister = true;
        }
        /// <summary>
        /// 读寄存器
        /// </summary>
        /// <param name="slaveAddress">从站器地址</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="number">数量</param>
        public void ReadDoubleHoldingRegister(ushort slaveAddress, ushort startAddress, int number)
        {
            _readDoubleHoldingRegister = false;
            // A word read that timed out would otherwise take a reply of the same byte count.
            _readHoldingRegister = false;
            // Number counts 32-bit values. ParseProtocol expects 4 bytes per value, e.g. 3 values
            // give 12 bytes.
            _readDoubleHoldingRegisternumber = number < 1 ? 1 : number;
            // Two 16-bit registers are requested per value, so 3 values ask for 6 registers. A
            // count below 1 asks for 2 registers, matching the count of 1 stored just above.
            if (number < 1) number = 2; else number = number * 2;
            myCom.Write(CreateReadHeader((byte)slaveAddress, startAddress, (ushort)number, _fctReadHoldingRegister), 0, 8);
            tmrTimeOut.Enabled = true;
            _timeOutState = false;
            _readDoubleHoldingRegister = true;
        }
        /// <summary>
        /// 强制单一线圈为开
        /// </summary>
        /// <param name="slaveAddress">从站器地址</param>
        /// <param name="startAddress">起始地址</param>
        public void ForceSingleCoil_ON(ushort slaveAddress, ushort startAddress)
        {
            // 0xFF00 is the Modbus value for switching a coil on.
            myCom.Write(CreateWriteHeader((byte)slaveAddress, startAddress, 0xFF00, _fctWriteSingleCoil), 0, 8);
            tmrTimeOut.Enabled = true;
            _timeOutState = false;
        }
        /// <summary>
        /// 强制单一线圈为关
        /// </summary>
        /// <param name="slaveAddress">从站器地址</param>
        /// <param name="startAddress">起始地址</param>
        public void ForceSingleCoil_OFF(ushort slaveAddress, ushort startAddress)
        {
            // 0x0000 switches the coil off. The reply is accepted in ParseProtocol on function
            // code 5 alone.
            myCom.Write(CreateWriteHeader((byte)slaveAddress, startAddress, 0x0000, _fctWriteSingleCoil), 0, 8);
            tmrTimeOut.Enabled = true;
            _timeOutState = false;
        }
        /// <summary>
        /// 预设单一寄存器数据
        /// </summary>
        /// <param name="slaveAddress">从站器地址</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="value">值</param>
        public void PresetSingleRegister(ushort slaveAddress, ushort startAddress, short value)
        {
            // The short is widened to int, and CreateWriteHeader sends its low 16 bits as the
            // register value.
            myCom.Write(CreateWriteHeader((byte)slaveAddress, startAddress, value, _fctWriteSingleRegister), 0, 8);
            tmrTimeOut.Enabled = true;
            _timeOutState = false;
        }
        /// <summary>
        /// 预设单一双通道寄存器数据
        /// </summary>
        /// <param name="slaveAddress">从站器地址</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="value">值</param>
        public void PresetMultipleRegister(ushort slaveAddress, ushort startAddress, int value)
        {
            // Function 16 with quantity 2 and byte count 4 gives a 13-byte frame that writes one
            // int across two consecutive registers.
            byte[] header = CreateWriteHeader((byte)slaveAddress, startAddress, 2, 4, _fctWriteMultipleRegister);
            byte[] bdata = BitConverter.GetBytes(value);
            // BitConverter follows machine byte order. On a little-endian machine bdata[3] is the
            // most significant byte, so 0x12345678 goes out as 12 34 56 78. That puts 0x1234 in
            // the start register and 0x5678 in the next.
            header[7] = bdata[3];
            header[8] = bdata[2];
            header[9] = bdata[1];
            header[10] = bdata[0];
            // The CRC covers the 7 header bytes plus 4 data bytes, and fills bytes 11 and 12.
            Check.Crc16(header, 11);
            header[11] = Check._crcLo;
            header[12] = Check._crcHi;
            myCom.Write(header, 0, 13);
            tmrTimeOut.Enabled = true;
            _timeOutState = false;
        }
        /// <summary>
        /// 预设多重线圈数据
        /// </summary>
        /// <param name="slaveAddress">从站器地址</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="value">值</param>
        public void ForceMultipleCoils(ushort slaveAddress, ushort startAddress, string value)
        {
            // Always writes 16 coils from startAddress, packed into 2 data bytes.
            byte[] header = CreateWriteHeader((byte)slaveAddress, startAddress, 0x10, 0x02, _fctWriteMultipleCoils);
            // A string longer than 16 characters is replaced by all zeros, turning all 16 coils
            // off.
            if (value.Length > 16) value = "0000000000000000";
            if (value.Length != 16)
            {
                // Shorter strings are left-padded with '0', e.g. "101" becomes "0000000000000101".
                for (int i = value.Length; i < 16; i++)
                {
                    value = "0" + value;
                }
            }
            // The rightmost 8 characters form the first data byte, whose least significant bit is
            // the coil at startAddress. So the last character drives startAddress and the first
            // drives startAddress+15. Any character other than '0' or '1' makes Convert.ToByte
            // throw.
            header[7] = Convert.ToByte(value.Substring(8, 8), 2);
            header[8] = Convert.ToByte(value.Substring(0, 8), 2);
            // The CRC covers the 7 header bytes and 2 data bytes, giving an 11-byte frame.
            Check.Crc16(header, 9);
            header[9] = Check._crcLo;
            header[10] = Check._crcHi;
            myCom.Write(header, 0, 11);
            tmrTimeOut.Enabled = true;
            _timeOutState = false;
        }
        #endregion
    }
    /// <summary>
    /// 对Modbus数据解析数据进行进一步处理
    /// </summary>
    public class ModbusRtu1 : ModbusRtu
    {
        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="receivedBytes">读取的字节数</param>
        /// <param name="timeOut">超时时间</param>
        public ModbusRtu1(int receivedBytes, double timeOut) : base(receivedBytes, timeOut) { }
        #endregion
        #region 继承函数
        /// <summary>
        /// 处理得到数据
        /// </summary>
        /// <param name="number">字节数</param>
        /// <param name="value">值</param>
        /// <param name="statusvalue">处理结果</param>
        protected override void Processing(int number, byte[] value, short[] statusvalue)
        {
            // Decodes into _registerWordValue first, so RecByte handlers see the updated values.
            base.Processing(number, value, statusvalue);
            // Passes the whole frame, including address, function code, byte count and CRC. Only
            // word-register replies come through here; coil, input and double-word replies do not
            // raise this event.
            if (RecByte != null) RecByte(value);
        }
        #endregion
        #region 事件
        /// <summary>
        /// 收到的原有字节
        /// </summary>
        public event Action<byte[]> RecByte;
        #endregion
    }
}
