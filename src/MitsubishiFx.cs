/*
 * Talks to a Mitsubishi FX PLC over the serial port using ASCII frames: STX, a command character,
 * four hex address characters, two hex count characters, optional data, ETX and two checksum
 * characters from Check.Summation. Read methods clear and then set one of three flags, store the
 * requested count, write the frame, start tmrTimeOut and clear _timeOutState. ProcessingData polls
 * receiveData. It treats a lone 0x06 or 0x15 as acknowledge or refusal and passes a
 * checksum-matched STX frame to GetValue. GetValue decodes the frame by whichever flag is set into
 * _coilsStatusValue, _registerWordValue or _registerDoubleWordValue. Register writes and coil
 * forces expect only the one-byte acknowledge.
 */
using System;
using System.Linq;
using System.Text;

namespace XD_BasicCommunication.IO.Ports
{
    /// <summary>
    /// 三菱FX系列PLC通信
    /// </summary>
    [Serializable]
    public class MitsubishiFx : LoadBearing
    {
        /// <summary>
        /// 内部使用，功能为标记指令是否为读取字节状态
        /// </summary>
        bool _readByteState = false;//初始化为FALSE,
       
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receivedBytes">接收字节数 0表示接收到1个字节就触发</param>
        /// <param name="timeOut">报文响应超时（单位：毫秒） 0表示永不超时</param>
        public MitsubishiFx(int receivedBytes, double timeOut)
            : base(receivedBytes, timeOut)
        {
            
        }

        //-------------三菱PLC指令帧-----------------
        //ACSII码报文标头STX     03H
        //请求代码        2位ACSII码
        //（此包含%字符）
        //起始地址             4位的ASCII码
        //软元件代码（十六进制）2位的ASCII码
        //ETX命令：03H   变换结果 ASCII 码
        //末三字节（SUM值） +结果（4）+ETL+SUM1  SUM2  求和校验SUM值
        /// <summary>
        /// 读指令帧
        /// </summary>
        /// <param name="strASCIIaddress">ACSII码地址</param>
        /// <param name="strASCIInumber">报文个数的ASCII码</param>
        private byte[] CreateReadHeader(byte[] strASCIIaddress, byte[] strASCIInumber)
        {
            // Eleven bytes: STX, '0', four address characters, two count characters, ETX and two
            // checksum characters.
            byte[] WriteHeader = new byte[11];
            byte[] checkSum;        //从‘0’开始校验,目的是除去帧头2个字节5位数据            
            WriteHeader[0] = 0x02;     //帧头STX           
            WriteHeader[1] = 0x30;  // '0'     //固定FX系列，表示对位元件进行读操作指令COMMAND       
            WriteHeader[2] = strASCIIaddress[0];
            WriteHeader[3] = strASCIIaddress[1];
            WriteHeader[4] = strASCIIaddress[2];
            WriteHeader[5] = strASCIIaddress[3];
            WriteHeader[6] = strASCIInumber[0]; //报文个数
            WriteHeader[7] = strASCIInumber[1]; //报文个数
            WriteHeader[8] = 0x03;     //帧尾ETX
            // Summation is given the whole array while bytes 9 and 10 are still zero, and only the
            // first two characters of its result are used.
            string stringCheckSum = Check.Summation(WriteHeader);
            checkSum = Encoding.Default.GetBytes(stringCheckSum);
            WriteHeader[9] = checkSum[0];        //校验和   
            WriteHeader[10] = checkSum[1];
            return WriteHeader;
        }

        /// <summary>
        /// ACSII码写指令帧
        /// </summary>
        /// <param name="strASCIIaddress">ACSII码地址</param>
        /// <param name="strASCIIvalue">ACSII码值</param>
        private byte[] CreateWriteHeader(byte[] strASCIIaddress, byte[] strASCIIvalue)
        {
            // The frame grows with the data: four hex characters (one word) give 15 bytes and
            // eight give 19, the lengths PresetSingleRegister and PresetMultipleRegister write.
            byte[] WriteHeader = new byte[11 + strASCIIvalue.Length];
            byte[] checkSum;        //启用校验
            WriteHeader[0] = 0x02;     //帧头STX
            WriteHeader[1] = 0x31; //'1'     //固定FX系列，表示对位元件进行写操作指令COMMAND	
            WriteHeader[2] = strASCIIaddress[0];
            WriteHeader[3] = strASCIIaddress[1];
            WriteHeader[4] = strASCIIaddress[2];
            WriteHeader[5] = strASCIIaddress[3];
            // The count is in data bytes, two hex characters per byte, so eight characters give
            // "04".
            byte[] count = Encoding.Default.GetBytes((strASCIIvalue.Length / 2).ToString("X2"));
            WriteHeader[6] = count[0]; //报文个数【设置部分的字节数】，两位十六进制
            WriteHeader[7] = count[1];
            for (int i = 0; i < strASCIIvalue.Length; i++)
            {
                WriteHeader[8 + i] = strASCIIvalue[i];
            }
            // ETX comes right after the data, leaving the last two places for the checksum.
            WriteHeader[WriteHeader.Length - 3] = 0x03;     //帧尾ETX
            string stringCheckSum = Check.Summation(WriteHeader);
            checkSum = Encoding.Default.GetBytes(stringCheckSum);
            WriteHeader[WriteHeader.Length - 2] = checkSum[0];        //校验和   
            WriteHeader[WriteHeader.Length - 1] = checkSum[1];
            return WriteHeader;
        }


        /// <summary>
        /// 强制
        /// </summary>
        /// <param name="strASCIIaddress"></param>
        /// <returns></returns>
        private byte[] CreateCoilWriteHeader(byte[] strASCIIaddress, ushort command)
        {
            byte[] WriteHeader = new byte[9];
            byte[] checkSum;        //从‘0’开始校验,目的是除去帧头2个字节5位数据            
            WriteHeader[0] = 0x02;     //帧头STX           
            // Only the low byte of command is used. The callers pass 0x37 ('7') for ON and 0x38
            // ('8') for OFF.
            WriteHeader[1] = (byte)command;// '7'/'8'     //固定FX系列，表示对位元件进行强制操作指令COMMAND       
            WriteHeader[2] = strASCIIaddress[0];
            WriteHeader[3] = strASCIIaddress[1];
            WriteHeader[4] = strASCIIaddress[2];
            WriteHeader[5] = strASCIIaddress[3];
            WriteHeader[6] = 0x03;     //帧尾ETX
            string stringCheckSum = Check.Summation(WriteHeader);
            checkSum = Encoding.Default.GetBytes(stringCheckSum);
            WriteHeader[7] = checkSum[0];        //校验和   
            WriteHeader[8] = checkSum[1];
            return WriteHeader;
        }

        /// <summary>
        /// PLC数据寄存器地址(字类型)
        ///累积计时器T、计数器C、数据寄存器D地址变换   PLC  PC
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="startAdress"></param>
        /// <returns></returns>
        private byte[] RegisterAddress(string dataType, ushort startAdress)
        {
            byte[] dataAdress;          //存放地址数据
            int intAddress;
            string stringAddress = "";
            // Each register takes two address bytes, so the number is doubled: D100 gives 0x1000 +
            // 200 = 0x10C8, sent as "10C8".
            switch (dataType)
            {
                case "D":
                    if (startAdress < 8000)  //D
                    {
                        intAddress = startAdress * 2 + 0x1000;
                        stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    }
                    else   //D8000以后 特殊数据寄存器
                    {
                        // D8000 gives 0xE00, padded to "0E00" below.
                        intAddress = (startAdress - 8000) * 2 + 0xE00;
                        stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    }
                    break;
                case "C":
                    if (startAdress < 200) //C0-C199 普通用计数器           
                    {
                        intAddress = startAdress * 2 + 0xA00;
                        stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    }
                    else   //C200-C255  断电保持型计数器
                    {
                        // C200 and above take four bytes each: C201 gives 0xC00 + 4 = 0xC04.
                        intAddress = (startAdress - 200) * 4 + 0xC00;
                        stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    }
                    break;
                case "T":
                    // T5 gives 0x800 + 10 = 0x80A.
                    intAddress = startAdress * 2 + 0x800;
                    stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    break;
            }

            //修正4位数
            if (stringAddress.Length != 4)
                for (int j = stringAddress.Length; j < 4; j++)
                    stringAddress = "0" + stringAddress;
            // Short results are padded to four characters. A dataType that matches no case leaves
            // stringAddress empty, which the padding turns into "0000".
            dataAdress = Encoding.Default.GetBytes(stringAddress);
            return dataAdress;
        }

        /// <summary>
        /// PLC位元件地址(位类型) ACILL
        /// 累积TMCYXS计算公式
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="startAddress"></param>
        /// <returns></returns>
        private byte[] ByteAddress(string dataType, ushort startAddress)
        {
            byte[] dataAdress;          //存放地址数据
            int intAddress;
            string stringAddress = "";
            switch (dataType)
            {
                case "Y":
                    // Y and X numbers are octal, as on the force path. Eight points share one
                    // address byte: Y20 is point 16, 16/8 = 2, so 0xA2 is sent as "00A2", and Y20
                    // to Y27 map to the same address.
                    intAddress = Convert.ToUInt16(Convert.ToString(startAddress), 8) / 8 + 0xA0; // A0 二进制表达方式对应10100000
                    stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    break;
                case "X":
                    // X17 is octal 15, and 15 / 8 = 1, giving 0x81, sent as "0081". A number
                    // containing the digit 8 or 9 makes the octal conversion throw, and the
                    // caller's catch reports it.
                    intAddress = Convert.ToUInt16(Convert.ToString(startAddress), 8) / 8 + 0x80; //80 2进制  10000000
                    stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    break;
                case "S":
                    // S, T, C and M numbers are decimal, not octal: S20 gives 20 / 8 = 2, so S16
                    // to S23 share address 0x02.
                    intAddress = startAddress / 8 + 0x0; //  0  2进制  00000000
                    stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    break;
                case "C":
                    // Like X, Y, S and M, C and T contacts are grouped by 8.
                    intAddress = startAddress / 8 + 0x1C0;  //1C0 2进制 0000 0001 1100 0000
                    stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    break;
                case "T":
                    // T16 gives 2 + 0xC0 = 0xC2.
                    intAddress = startAddress / 8 + 0xC0;  //C0  2进制  0000 0000 1100 0000
                    stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    break;
                case "M":
                    if (startAddress < 8000)
                    {
                        // M100 gives 100 / 8 + 0x100 = 0x10C.
                        intAddress = startAddress / 8 + 0x100; //100 2进制  0000 0001 0000 0000
                        stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    }
                    else   //M8000以后 特殊辅助继电器
                    {
                        // M8000 to M8007 share 0x1E0.
                        intAddress = (startAddress - 8000) / 8 + 0x1E0;
                        stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    }
                    break;
            }
            //修正4位数
            if (stringAddress.Length != 4)
                for (int j = stringAddress.Length; j < 4; j++)
                    stringAddress = "0" + stringAddress;
            // Same four-character padding as RegisterAddress; a dataType that matches no case
            // yields "0000".
            dataAdress = Encoding.Default.GetBytes(stringAddress);

            return dataAdress;
        }

        /// <summary>
        /// PLC位数据地址
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="startAddress"></param>
        /// <returns></returns>
        private byte[] CoilAddress(string dataType, ushort startAddress)
        {
            byte[] dataAdress;          //存放地址数据
           int intAddress;
            string stringAddress = "";
            // A force addresses a single point, not a group of eight, so the number is added to
            // the base without dividing.
            switch (dataType)
            {
                case "Y":
                   
                    string address = Convert.ToString(startAddress);
                    ushort startData = Convert.ToUInt16(address, 8);
                    // Y10 gives 0x508, sent as "0508".
                    intAddress = startData + 0x500; //  500 2进制 0000 0101 0000 0000
                    stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    break;
                case "X":
                    // X7 gives 0x407. As in ByteAddress, X and Y pass through octal, so the digits
                    // 8 and 9 throw.
                    intAddress = Convert.ToUInt16(Convert.ToString(startAddress), 8) + 0x400; //  400 2进制 0000 0100 0000 0000
                    stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    break;
                case "M":
                    if (startAddress < 8000)
                    {
                        // M100 gives 0x864.
                        intAddress = startAddress + 0x800; // 800 2进制 0000 1000 0000 0000
                        stringAddress = Convert.ToString(intAddress, 16).ToUpper();                    
                    }
                    else   //M8000以后 特殊辅助继电器
                    {
                        // M8000 gives 8000 - 8000 + 0xF00 = 0xF00, sent as "0F00".
                        intAddress = startAddress - 8000 + 0xF00; // F00 2进制 0000 1111 0000 0000
                        stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    }
                    break;
                case "S":
                    // S5 gives "5", padded to "0005".
                    intAddress = startAddress + 0; // 0 2进制 0000 0000 0000 0000
                    stringAddress = Convert.ToString(intAddress, 16).ToUpper();                  
                    break;
                case "T":
                    // T5 gives 0x605, and C5 in the next case gives 0xE05.
                    intAddress = startAddress + 0x600; // 600 2进制 0000 0110 0000 0000
                    stringAddress = Convert.ToString(intAddress, 16).ToUpper();                  
                    break;
                case "C":
                    intAddress = startAddress + 0xE00;  // E00 2进制 0000 1110 0000 0000
                    stringAddress = Convert.ToString(intAddress, 16).ToUpper();
                    break;
            }
            //修正4位数
            if (stringAddress.Length != 4)
                for (int j = stringAddress.Length; j < 4; j++)
                    stringAddress = "0" + stringAddress;
            dataAdress = Encoding.Default.GetBytes(stringAddress);
            return dataAdress;
        }

        /// <summary> 读数据寄存器，向PLC读取数据，启动并解析是否成功读取
        /// PLC 数据寄存器地址设置
        /// 数据寄存器包括D T C
        /// </summary>
        /// <param name="dataType">数据类型，D,C,T</param>
        /// <param name="startAdress">起始地址</param>
        /// <param name="number">读取数据的个数 </param>
        /// <returns></returns>
        public bool ReadHoldingRegister(string dataType, ushort startAdress, ushort number)
        {
            // Any type other than D, C or T returns false without sending. A true result only
            // means the frame was written; the values arrive later through ProcessingData and
            // GetValue.
            if ((dataType != "D") && (dataType != "C") && (dataType != "T"))
            {
                return false;
            }
            else
            {
                //向PLC读数据
                _readHoldingRegister = false;
                // A flag left by a read that timed out would take this reply first in GetValue.
                _readByteState = false;
                try
                {
                    if (number < 1)
                        number = 1;                           //将字数量转为字符变量
                    // The PLC count is in bytes, two per word: 3 words give 6, sent as "06".
                    string AmountWord = Convert.ToString(number * 2, 16).ToUpper();//每个字2个字节,后面对16进制转为字符串
                    // GetValue reads this many words from the reply.
                    _readHoldingRegisternumber = number;
                    if (AmountWord.Length != 2)                            //以两位十六进制表达
                    {
                        for (int j = AmountWord.Length; j < 2; j++)
                            AmountWord = "0" + AmountWord;
                    }
                    byte[] asciiNumber = Encoding.Default.GetBytes(AmountWord);
                    myCom.Write(CreateReadHeader(RegisterAddress(dataType, startAdress), asciiNumber), 0, 11);//对地址进行编码
                    // Set only after the write succeeds. Clearing _timeOutState lets
                    // ProcessingData keep the reply instead of discarding it.
                    _readHoldingRegister = true;
                    tmrTimeOut.Enabled = true;
                    _timeOutState = false;
                    return true;
                }
                catch (Exception error) { ErrorMessage(new ErrorMessageEventArgs(error.Message)); return false; }
            }
        }

        /// <summary>
        /// 读双字节
        /// C200-C255 dataType为D或C
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="startAdress"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        public bool ReadDoubleWordRegister(string dataType, ushort startAdress, ushort number)
        {
            // Only D and C are accepted. RegisterAddress spaces C200 and above four bytes apart,
            // which matches the four bytes read per value here.
            if (dataType != "D" && dataType != "C")
            {
                return false;
            }
            else
            {
                try
                {
                    _readDoubleHoldingRegister = false;
                    _readByteState = false;
                    // All three flags are cleared so that GetValue takes the double-word branch
                    // for this reply.
                    _readHoldingRegister = false;
                    if (number < 1)
                        number = 1;                           //一个字
                    // Four bytes per value: 2 values give 8, sent as "08".
                    string AmountWord = Convert.ToString(number * 4, 16).ToUpper();
                    _readDoubleHoldingRegisternumber = number;
                    if (AmountWord.Length != 2)           //变为两字
                    {
                        for (int j = AmountWord.Length; j < 2; j++)
                            AmountWord = "0" + AmountWord;
                    }
                    byte[] asciiNumber = Encoding.Default.GetBytes(AmountWord);
                    myCom.Write(CreateReadHeader(RegisterAddress(dataType, startAdress), asciiNumber), 0, 11);
                    _readDoubleHoldingRegister = true;
                    tmrTimeOut.Enabled = true;
                    _timeOutState = false;
                    return true;
                }
                catch (Exception error) { ErrorMessage(new ErrorMessageEventArgs(error.Message)); return false; }
            }
        }

        /// <summary>
        /// 读字节状态
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="startAdress"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        public bool ReadByteStatus(string dataType, ushort startAdress, ushort number)
        {
            // Accepts the six bit types. ByteAddress gives the address of the group of eight that
            // contains startAdress.
            if ((dataType != "Y") && (dataType != "X") && (dataType != "S") && (dataType != "C") && (dataType != "T") && (dataType != "M"))
            {
                return false;
            }
            else
            {
                try
                {
                    _readByteState = false;
                    if (number < 1)
                        number = 1;                                      //如果读取数量小于1，则取1。实际上读取数量范围就是1-128，
                    // Here the count is in bytes of eight points each and is not doubled: 2 reads
                    // 16 points, sent as "02".
                    string AmountWord = Convert.ToString(number, 16).ToUpper();     //将字数量转为字符变量，读取数量不超过128，
                    _readCoilsStatusnumber = number;//程序运行过程中，变量一直存在，直到程序关闭，所以必须把这个变量写在这里。
                    if (AmountWord.Length != 2)                                     //字节数即count
                    {
                        for (int j = AmountWord.Length; j < 2; j++)
                            AmountWord = "0" + AmountWord;
                    }
                    byte[] asciiNumber = Encoding.Default.GetBytes(AmountWord);
                    myCom.Write(CreateReadHeader(ByteAddress(dataType, startAdress), asciiNumber), 0, 11);
                    // Set after the write, so a write that throws leaves the bit flag clear.
                    _readByteState = true;
                    tmrTimeOut.Enabled = true;
                    _timeOutState = false;
                    return true;
                }
                catch (Exception error) { ErrorMessage(new ErrorMessageEventArgs(error.Message)); return false; }
            }
        }

        /// <summary>
        /// 单个写入数据寄存器
        /// </summary>
        /// <param name="startAddress"></param>
        /// <param name="value"></param>
        public void PresetSingleRegister(ushort startAddress, short value)
        {
            try
            {
                byte[] values = new byte[2];
                string stringLow = "";
                string stringhigh = "";
                // Split into low and high byte, and the low byte's hex goes first: 0x1234 is sent
                // as "3412" and -1 as "FFFF".
                values[1] = (byte)((value >> 8) & 0xFF);
                values[0] = (byte)(value & 0xFF);
                stringLow = Convert.ToString(values[0], 16).ToUpper();
                //按字写入，模拟计数、定时器
                if (stringLow.Length != 2)    //以两位表达,每个寄存器是16位
                {
                    for (int i = stringLow.Length; i < 2; i++)
                        stringLow = "0" + stringLow;
                }
                stringhigh = Convert.ToString(values[1], 16).ToUpper();
                if (stringhigh.Length != 2)    //以两位表达,每个寄存器是16位
                {
                    for (int i = stringhigh.Length; i < 2; i++)
                        stringhigh = "0" + stringhigh;
                }
                stringLow += stringhigh;
                byte[] asciiValue = Encoding.Default.GetBytes(stringLow); //写入发送数据
                // Always targets a D register, and 15 bytes is the frame for four data characters.
                // Only an acknowledge is expected, so no read flag is set.
                myCom.Write(CreateWriteHeader(RegisterAddress("D", startAddress), asciiValue), 0, 15);//个数传输ASCII码

                tmrTimeOut.Enabled = true;
                _timeOutState = false;
            }
            catch(Exception error) { ErrorMessage(new ErrorMessageEventArgs(error.Message)); }
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="startAddress"></param>
        /// <param name="value"></param>
        public void PresetMultipleRegister(ushort startAddress, int value)
        {
            try
            {
                byte[] values;
                // BitConverter.GetBytes follows machine byte order; on a little-endian machine
                // values[0] is the lowest byte.
                values = BitConverter.GetBytes(value);
                string stringLow = "";      //存放低位
                string stringHigh = "";     //存放高位
                string StringLowMore = "";  //存放低位
                string StringHighMore = "";     //存放高位
                //按字写入，模拟计数、定时器       
                stringLow = Convert.ToString(values[0], 16).ToUpper();   //把低位存放到字符型stringLow
                if (stringLow.Length != 2)    //以两位表达,每个寄存器是16位
                {
                    for (int i = stringLow.Length; i < 2; i++)
                        stringLow = "0" + stringLow;
                }

                stringHigh = Convert.ToString(values[1], 16).ToUpper();
                if (stringHigh.Length != 2)    //以两位表达,每个寄存器是16位
                {
                    for (int i = stringHigh.Length; i < 2; i++)
                        stringHigh = "0" + stringHigh;
                }

                StringLowMore = Convert.ToString(values[2], 16).ToUpper();
                if (StringLowMore.Length != 2)    //以两位表达,每个寄存器是16位
                {
                    for (int i = StringLowMore.Length; i < 2; i++)
                        StringLowMore = "0" + StringLowMore;
                }

                StringHighMore = Convert.ToString(values[3], 16).ToUpper();
                if (StringHighMore.Length != 2)    //以两位表达,每个寄存器是16位
                {
                    for (int i = StringHighMore.Length; i < 2; i++)
                        StringHighMore = "0" + StringHighMore;
                }

                // Bytes go lowest first: 0x12345678 becomes "78563412", sent as four bytes
                // starting at D startAddress with count "04", 19 bytes in all.
                stringLow = stringLow + stringHigh + StringLowMore + StringHighMore;
                byte[] asciiValue = Encoding.Default.GetBytes(stringLow); //写入发送数据
                myCom.Write(CreateWriteHeader(RegisterAddress("D", startAddress), asciiValue), 0, 19);//个数传输ASCII码
                tmrTimeOut.Enabled = true;
                _timeOutState = false;
            }
            catch (Exception error) { ErrorMessage(new ErrorMessageEventArgs(error.Message)); }

        }



        /// <summary>
        /// 强制线圈ON
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="startAddress"></param>
        public bool ForceSingleCoil_ON(string dataType, ushort startAddress)
        {
            if ((dataType != "Y") && (dataType != "X") && (dataType != "S") && (dataType != "C") && (dataType != "T") && (dataType != "M"))
            {
                return false;
            }
            else
            {
                try
                {
                    // '7' in the command byte forces the point on. The frame is 9 bytes and
                    // carries no count or data.
                    myCom.Write(CreateCoilWriteHeader(CoilAddress(dataType, startAddress), 0x37), 0, 9);
                    tmrTimeOut.Enabled = true;
                    _timeOutState = false;
                    return true;
                }
                catch(Exception error) { ErrorMessage(new ErrorMessageEventArgs(error.Message)); return false; }
            }
        }

        /// <summary>
        /// 强制线圈OFF
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="startAddress"></param>
        /// <returns></returns>
        public bool ForceSingleCoil_OFF(string dataType, ushort startAddress)
        {
            if ((dataType != "Y") && (dataType != "X") && (dataType != "S") && (dataType != "C") && (dataType != "T") && (dataType != "M"))
            {
                return false;
            }
            else
            {
                try
                {
                    // '8' in the command byte forces the point off.
                    myCom.Write(CreateCoilWriteHeader(CoilAddress(dataType, startAddress), 0x38), 0, 9);
                    tmrTimeOut.Enabled = true;
                    _timeOutState = false;
                    return true;
                }
                catch (Exception error) { ErrorMessage(new ErrorMessageEventArgs(error.Message)); return false; }
            }
        }

        /// <summary>
        /// 后台线程处理数据
        /// 返回结果-线圈的应答格式：STX 工作站编码  命令代码  D?  H00  H00  状态/错误  响应状态 结果2字节  ETX 校验和2字节
        /// 一直运行，只要有数据就执行数据清空处理
        /// </summary>
        protected override void ProcessingData()
        {
            while (true)
            {
                // Checks every 15 ms. receiveData is filled elsewhere, so the wait lets a reply
                // build up before it is inspected.
                System.Threading.Thread.Sleep(15);//延迟等待数据填充
                // Nothing is inspected unless _state is true.
                if (receiveData.Count > 0 && _state)
                {
                    try
                    {
                        //如果超时了，则清空数据值
                        if (_timeOutState)
                        {
                            // After a timeout, any late reply is thrown away so that it is not
                            // decoded against the next request's flags.
                            receiveData.Clear();
                            continue;//开启下一次循环
                        }
                        //接收返回数据  ASCII码数据
                        byte[] dateTemp = receiveData.ToArray();
                        // A lone 0x06 is the acknowledge for writes and forces. Any further bytes
                        // after it make this test fail.
                        if (dateTemp[0] == 0x06 && dateTemp.Length == 1)     //返回判断  代表正确ACK
                        {                           
                            tmrTimeOut.Enabled = false;//关闭计时器
                            receiveData.Clear();
                        }
                        else if (dateTemp[0] == 0x15 && dateTemp.Length == 1)//否定ACK
                        {  
                            tmrTimeOut.Enabled = false;
                            receiveData.Clear();
                            ErrorMessage(new ErrorMessageEventArgs("报文返回错误代码：15H 原因：发送报文错误"));
                        }
                        else if (dateTemp[0] == 0x02 && dateTemp.Length > 4)//判断是数据采集
                        {
                            byte[] dataWord;
                            //校验和 至少4个字节
                            byte[] checkSumByte = new byte[dateTemp.Length - 2];    //除去末尾2位校验和
                            for (int i = 0; i < checkSumByte.Length; i++)
                            {
                                checkSumByte[i] = dateTemp[i];
                            }
                            string checkSumString = Check.Summation(checkSumByte);
                            dataWord = Encoding.Default.GetBytes(checkSumString);    //生成ASCII码
                            // If the checksum does not match, the buffer is kept and checked again
                            // in full on the next pass, which covers a frame that has only partly
                            // arrived. Frames that match none of the three cases also stay in
                            // receiveData.
                            if (dataWord[0] == dateTemp[dateTemp.Length - 2] && dataWord[1] == dateTemp[dateTemp.Length - 1])  //正确读取
                            {
                                tmrTimeOut.Enabled = false;
                                // GetValue runs before Clear and reads from the array copy, not
                                // from receiveData.
                                GetValue(dateTemp);                  //检验判断，读取寄存器                          
                                receiveData.Clear();
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        ErrorMessage(new ErrorMessageEventArgs("ProcessingData异常：" + error.Message));
                    }
                }
            }

        }


        /// <summary>
        /// 读取值
        /// </summary>
        /// <param name="receiveData"></param>
        private void GetValue(byte[] receiveData)
        {
            string stringValue = "";
            // The flags are tested in this order, and only the first one set is handled and then
            // cleared, so one reply fills one result array.
            if (_readByteState)   //16进制转二进制 byte
            {                    //对比较特殊的寄存器，线圈状态进行解读                
                _readByteState = false;
                for (int i = 0; i < _readCoilsStatusnumber; i++)
                {
                    stringValue = "";
                    string strBinary = ""; //存放临时的2进制数据
                    // Data starts after STX at index 1, two hex characters per byte, so byte i
                    // sits at 1 + 2i and 2 + 2i.
                    stringValue += (char)receiveData[1 + i * 2];
                    stringValue += (char)receiveData[2 + i * 2];  //高四位 +低四位    
                    int hex = Convert.ToInt32(stringValue, 16);     //把这个16进制数据存放到整数hex变量当中
                    // Padded to eight binary digits, most significant first. Column j then gets
                    // bit j: "A5" is 10100101, so j = 0, 2, 5 and 7 are true.
                    strBinary = Convert.ToString(hex, 2);       //转为2进制字符串 ‘00000000’
                    if (strBinary.Length != 8)         //确保字符串是8位的，因为数据读取是8位的         
                    {
                        for (int j = strBinary.Length; j < 8; j++)
                        {
                            strBinary = "0" + strBinary; //不足补0
                        }
                    }
                    //数据存放
                    for (short j = 7; j >= 0; j--)
                    {
                        //_coilsStatusValue二维线圈定义的数据为[x,0-7]
                        _coilsStatusValue[i,j]=strBinary.Substring(7 - j, 1) == "1"; //7-j  从j开始取一个字符
                    }
                }
            }
            else if (_readHoldingRegister)
            {
                _readHoldingRegister = false;
                // The reply must hold four characters per word after STX. A shorter one makes the
                // indexing throw, which ProcessingData catches and reports.
                for (int i = 0; i < _readHoldingRegisternumber; i++)
                {
                    stringValue = "";
                    byte[] stemp = new byte[2];
                    // Each word is four characters sent low byte first. Taking characters 3, 4, 1,
                    // 2 puts the high byte first: "3412" becomes "1234", which is 0x1234 = 4660.
                    stringValue += (char)receiveData[3 + i * 4];

                    stringValue += (char)receiveData[4 + i * 4];
                    stringValue += (char)receiveData[1 + i * 4];
                    stringValue += (char)receiveData[2 + i * 4];
                    for (int j = 0; j < 2; j++)
                    {
                        stemp[j] = Convert.ToByte(stringValue.Substring(j * 2, 2), 16);
                    }
                    // The cast to Int16 makes values above 0x7FFF negative: "FFFF" gives -1.
                    _registerWordValue[i] = (Int16)(stemp[0] * 256 + stemp[1]);   
                }
            }
            else if (_readDoubleHoldingRegister)
            {
                _readDoubleHoldingRegister = false;
                for (int i = 0; i < _readDoubleHoldingRegisternumber; i++)
                {
                    stringValue = "";
                    byte[] longValue = new byte[4];           //存放4个字节
                    // Eight characters per value, low byte first. The reorder turns "78563412"
                    // into the bytes 56, 78, 12, 34.
                    stringValue += (char)receiveData[3 + i * 8];
                    stringValue += (char)receiveData[4 + i * 8];
                    stringValue += (char)receiveData[1 + i * 8];
                    stringValue += (char)receiveData[2 + i * 8];
                    stringValue += (char)receiveData[7 + i * 8];
                    stringValue += (char)receiveData[8 + i * 8];
                    stringValue += (char)receiveData[5 + i * 8];
                    stringValue += (char)receiveData[6 + i * 8];

                    for (int j = 0; j < 4; j++)
                    {
                        longValue[j] = Convert.ToByte(stringValue.Substring(j * 2, 2), 16);
                    }
                    // longValue[2] and [3] hold the high word and [0] and [1] the low word, so the
                    // example gives 0x12345678. This reverses PresetMultipleRegister's encoding.
                    _registerDoubleWordValue[i] = longValue[2] * 0x1000000 + longValue[3] * 0x10000 + longValue[0] * 0x100 + longValue[1];
                }
            }         
        }
    }
}
