/*
 * Builds fixed eight-byte motor command frames from bit strings and byte values, writes them to
 * the serial port, and accepts four-byte replies. SetParameter and RunCommand check every string
 * argument through StringDetection, which leaves the checked string's length in the shared number
 * field, so each length test must come straight after its own detection call. Valid input goes to
 * one of two CreateWriteHeader overloads. Each puts a fixed first byte, the packed fields, a
 * reserved zero and an XOR checksum of bytes 1 to 6 into the frame. SetParameter starts the
 * timeout timer, and MyCom_DataReceived stops it and raises ReceiveData only for a reply that
 * passes its header, length and XOR test.
 */
using System;
using System.Text;

namespace XD_BasicCommunication.IO.Ports
{
    /// <summary>
    /// 用于电机参数扫描参数设置
    /// </summary>
    [Serializable]
    public class CustomProtocolOne : LoadBearing
    {
        /// <summary>
        /// 保存串口发送的数据字节数[内部使用]
        /// </summary>
        private int number;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receivedBytes">接收字节数 0表示接收到1个字节就触发</param>
        /// <param name="timeOut">报文响应超时（单位：毫秒） 0表示永不超时</param>
        public CustomProtocolOne(int receivedBytes, double timeOut)
            : base(receivedBytes, timeOut)
        {
        }

        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="code">6位二进制 二进制：000101 码模式正转：000101  码模式反转： 000111   密码模式正转：110000 密码模式反转110011
        /// <para>备注：不需要校验，故可奇偶位可以固定为一样，码模式是一次性发6个脉冲，密码模式需要一个脉冲一个脉冲循序可以发，如果需要更改脉冲的数值，就需要改这个码+密码表。</para>
        /// </param>
        /// <param name="direction">1位二进制 0反转，1顺转</param>
        /// <param name="speed">电机转速 脉冲速度=mm/s*10（0-127）</param>
        /// <param name="delayed">电机延时</param>
        /// <param name="runTime">电机运行时间</param>
        /// <param name="controlModel">1位二进制 控制模式 0速度模式 1位置模式</param>
        /// <param name="timeDelayDoubles">2位二进制 位置：延时 速度模式 正幅频电压状态</param>
        /// <param name="runTimeDoubles">2位二进制 位置：运行时间 速度模式 负幅频电压状态</param>
        /// <returns></returns>
        public int SetParameter(string code, string direction, int speed, int delayed, int runTime, string controlModel, string timeDelayDoubles, string runTimeDoubles)
        {
            // Return codes name the argument that failed: -1 code, -2 direction, -3 speed, -4
            // delayed, -5 runTime, -6 controlModel, -8 timeDelayDoubles and -9 runTimeDoubles. A
            // throw while building or writing the frame gives -7. Checks run in this order and
            // stop at the first failure.
            if (StringDetection(code) == -1)  //StringDetection  返回-1则非法入侵输入非‘0’非‘1’或者‘ ’空格。
            {
                return -1;
            }
            else if (number != 6)
            {
                return -1;
            }
            else if (StringDetection(direction) == -1)
            {
                return -2;
            }
            else if (number != 1)
            {
                return -2;
            }
            else if (speed < 0 || speed > 127)
            {
                return -3;
            }
            else if (delayed < 0 || delayed > 127)
            {
                return -4;
            }
            else if (runTime < 0 || runTime > 127)
            {
                return -5;
            }
            else if (StringDetection(controlModel) == -1)
            {
                return -6;
            }
            else if (number != 1)
            {
                return -6;
            }
            else if (StringDetection(timeDelayDoubles) == -1)
            {
                return -8;
            }
            else if (number != 1)
            {
                return -8;
            }
            else if (StringDetection(runTimeDoubles) == -1)
            {
                return -9;
            }
            else if (number != 1)
            {
                return -9;
            }
            else
            {
                try
                {
                    // The frame is always eight bytes. The timer is enabled only after Write
                    // returns, so a write that throws returns -7 and leaves the timer as it was.
                    myCom.Write(CreateWriteHeader(code, direction, speed, delayed, runTime, controlModel, timeDelayDoubles, runTimeDoubles), 0, 8);
                    tmrTimeOut.Enabled = true;
                    return 0;
                }
                catch (Exception e)
                {
                    ErrorMessage(new ErrorMessageEventArgs("CreateWriteHeader异常" + e.Message));
                    return -7;
                }
            }
        }
        /// <summary>
        /// 写设置参数（自定义格式）
        /// </summary>
        private byte[] CreateWriteHeader(string code, string direction, int speed, int delayed, int runTime, string controlModel, string timeDelayDoubles, string runTimeDoubles)
        {
            byte[] WriteHeader = new byte[8];
            WriteHeader[0] = 0x85;     //第一个代表了地址  
            // Direction becomes the top bit of a seven-bit value: direction "1" and code "000101"
            // give "1000101", which is 0x45.
            WriteHeader[1] = Convert.ToByte(direction + code, 2);    //正反转 例如 001010 
            WriteHeader[2] = (byte)speed;    // 0~127(高位为0)
            WriteHeader[3] = (byte)delayed; //电机的延时 0~127
            WriteHeader[4] = (byte)runTime; //电机的运行时间 0~127
            // Three single bits are packed from high to low: "1" + "0" + "1" gives 0x05.
            WriteHeader[5] = Convert.ToByte(controlModel + timeDelayDoubles + runTimeDoubles, 2);
            WriteHeader[6] = 0x00;//预留

            // XOR of bytes 1 to 6, leaving out the 0x85 byte. For example, 0x45, 10, 20, 30, 5 and
            // 0 fold to 0x40.
            WriteHeader[7] = (byte)(WriteHeader[1] ^ WriteHeader[2] ^ WriteHeader[3] ^ WriteHeader[4] ^ WriteHeader[5] ^ WriteHeader[6]);     //异或判断          
            return WriteHeader;
        }


        /// <summary>
        /// 写设置参数运行电机
        /// </summary>
        private byte[] CreateWriteHeader(string one, string two, string three, string four, string five)
        {
            byte[] WriteHeader = new byte[8];
            WriteHeader[0] = 0x8A;     //第一个代表了地址  
            WriteHeader[1] = Convert.ToByte(one, 2);
            WriteHeader[2] = Convert.ToByte(two, 2);
            WriteHeader[3] = Convert.ToByte(three, 2);
            WriteHeader[4] = Convert.ToByte(four, 2);
            // The three-digit field is padded to eight digits, so "101" becomes 0x05. Bytes 1 to 4
            // come straight from the eight-digit strings checked in RunCommand.
            WriteHeader[5] = Convert.ToByte("00000" + five, 2);
            WriteHeader[6] = 0x00;//预留
            // Same XOR rule as the other overload, again leaving out the 0x8A byte.
            WriteHeader[7] = (byte)(WriteHeader[1] ^ WriteHeader[2] ^ WriteHeader[3] ^ WriteHeader[4] ^ WriteHeader[5] ^ WriteHeader[6]);     //异或判断          
            return WriteHeader;
        }


        /// <summary>
        /// 报文检测
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private int StringDetection(string data)
        {
            // Resetting first means a rejected string leaves number at 0. An empty string passes
            // with number 0, which then fails every length check in the callers. A null string
            // throws from GetBytes.
            number = 0;//初始话值为0
            byte[] ASCIIdata = Encoding.ASCII.GetBytes(data);
            for (int i = 0; i < ASCIIdata.Length; i++)
            {
                if (ASCIIdata[i] != 0x30 && ASCIIdata[i] != 0x31)      //如果不是'0'和'1' 返回-1
                {
                    return -1;
                }
            }
            number = ASCIIdata.Length;  //记录内容长度
            return 0;
        }





        /// <summary>
        /// Com串口数据接收
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void MyCom_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Waits so the rest of a reply can arrive before the buffer is read in one pass.
            System.Threading.Thread.Sleep(20);

            byte[] save = new byte[myCom.BytesToRead];
            myCom.Read(save, 0, save.Length);//读取串口数据
            // Bytes still unread at this point are dropped, not kept for the next event.
            myCom.DiscardInBuffer();  //清空串口数据 
            myCom.DiscardOutBuffer();
            try
            {
                // Only a four-byte frame that starts with 0x99 and whose last byte equals byte 1
                // XOR byte 2 is accepted. Any other frame is ignored and the timer keeps running.
                // An empty read throws at save[0] and is reported through ErrorMessage.
                if (save[0] == 0x99 && save.Length == 4 && save[3] == (save[1] ^ save[2]))  //判断帧头和长度，是否通过校验 
                {
                    tmrTimeOut.Enabled = false;     //如果接收到返回指令,关闭计时器           
                    ReceiveData(new ReceiveDataEventArgs(save));//触发数据接收事件       
                }
            }
            catch (Exception error)
            {
                ErrorMessage(new ErrorMessageEventArgs("MyCom_DataReceived异常" + error.Message));
            }

        }

        /// <summary>
        /// Sends a run frame built from four eight-digit bit strings and one three-digit string.
        /// Return codes -1 to -5 name the failing argument, and -6 means a failed build or write.
        /// Unlike SetParameter, it does not enable the timeout timer.
        /// </summary>
        public int RunCommand(string one, string two, string three, string four, string five)
        {
            if (StringDetection(one) == -1)  //StringDetection  返回-1则非法入侵输入非‘0’非‘1’或者‘ ’空格。
            {
                return -1;
            }
            else if (number != 8)
            {
                return -1;
            }
            else if (StringDetection(two) == -1)
            {
                return -2;
            }
            else if (number != 8)
            {
                return -2;
            }
            else if (StringDetection(three) == -1)
            {
                return -3;
            }
            else if (number != 8)
            {
                return -3;
            }
            else if (StringDetection(four) == -1)
            {
                return -4;
            }
            else if (number != 8)
            {
                return -4;
            }
            else if (StringDetection(five) == -1)
            {
                return -5;
            }
            else if (number != 3)
            {
                return -5;
            }
            else
            {
                try
                {
                    myCom.Write(CreateWriteHeader(one, two, three, four, five), 0, 8);
                    return 0;
                }
                catch (Exception e)
                {
                    ErrorMessage(new ErrorMessageEventArgs("CreateWriteHeader异常" + e.Message));
                    return -6;
                }
            }
        }
    }
}
