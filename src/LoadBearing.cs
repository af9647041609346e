using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Timers;

namespace XD_BasicCommunication.IO.Ports
{
    /// <summary>
    /// 串口通信基类：串口、响应超时、接收缓存、数据处理线程和事件
    /// </summary>
    public class LoadBearing
    {
        #region 变量
        /// <summary>
        /// 串口
        /// </summary>
        protected SerialPort myCom = new SerialPort();
        /// <summary>
        /// 报文响应超时计时器
        /// </summary>
        protected System.Timers.Timer tmrTimeOut = new System.Timers.Timer();
        /// <summary>
        /// 接收缓存
        /// </summary>
        protected List<byte> receiveData = new List<byte>();
        /// <summary>
        /// 串口是否打开
        /// </summary>
        protected bool _state;
        /// <summary>
        /// 最近一次请求是否超时
        /// </summary>
        protected bool _timeOutState;
        /// <summary>
        /// 读线圈状态的字节数
        /// </summary>
        protected int _readCoilsStatusnumber;
        /// <summary>
        /// 读输入状态的字节数
        /// </summary>
        protected int _readInputStatusnumber;
        /// <summary>
        /// 读寄存器的个数
        /// </summary>
        protected int _readHoldingRegisternumber;
        /// <summary>
        /// 读双字寄存器的个数
        /// </summary>
        protected int _readDoubleHoldingRegisternumber;
        /// <summary>
        /// 读寄存器等待应答
        /// </summary>
        protected bool _readHoldingRegister;
        /// <summary>
        /// 读双字寄存器等待应答
        /// </summary>
        protected bool _readDoubleHoldingRegister;
        /// <summary>
        /// 线圈状态[字节, 位0-7]
        /// </summary>
        protected bool[,] _coilsStatusValue = new bool[256, 8];
        /// <summary>
        /// 输入状态[字节, 位0-7]
        /// </summary>
        protected bool[,] _inputStatusValue = new bool[256, 8];
        /// <summary>
        /// 寄存器值
        /// </summary>
        protected short[] _registerWordValue = new short[256];
        /// <summary>
        /// 双字寄存器值
        /// </summary>
        protected int[] _registerDoubleWordValue = new int[256];
        #endregion
        #region 构造函数
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receivedBytes">接收字节数 0表示接收到1个字节就触发</param>
        /// <param name="timeOut">报文响应超时（单位：毫秒） 0表示永不超时</param>
        public LoadBearing(int receivedBytes, double timeOut)
        {
            myCom.ReceivedBytesThreshold = receivedBytes < 1 ? 1 : receivedBytes;
            myCom.DataReceived += MyCom_DataReceived;
            tmrTimeOut.AutoReset = false;
            if (timeOut > 0)
            {
                tmrTimeOut.Interval = timeOut;
                tmrTimeOut.Elapsed += TmrTimeOut_Elapsed;
            }
            new Thread(ProcessingData) { IsBackground = true }.Start();
        }
        #endregion
        #region 属性
        /// <summary>
        /// 线圈状态[字节, 位0-7]
        /// </summary>
        public bool[,] CoilsStatusValue { get { return _coilsStatusValue; } }
        /// <summary>
        /// 输入状态[字节, 位0-7]
        /// </summary>
        public bool[,] InputStatusValue { get { return _inputStatusValue; } }
        /// <summary>
        /// 寄存器值
        /// </summary>
        public short[] RegisterWordValue { get { return _registerWordValue; } }
        /// <summary>
        /// 双字寄存器值
        /// </summary>
        public int[] RegisterDoubleWordValue { get { return _registerDoubleWordValue; } }
        #endregion
        #region 串口
        /// <summary>
        /// 打开串口
        /// </summary>
        /// <param name="portName">串口名</param>
        /// <param name="baudRate">波特率</param>
        /// <param name="parity">校验位</param>
        /// <param name="dataBits">数据位</param>
        /// <param name="stopBits">停止位</param>
        /// <returns>是否打开</returns>
        public bool Open(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            try
            {
                myCom.PortName = portName;
                myCom.BaudRate = baudRate;
                myCom.Parity = parity;
                myCom.DataBits = dataBits;
                myCom.StopBits = stopBits;
                myCom.Open();
                _state = true;
                return true;
            }
            catch (Exception error)
            {
                ErrorMessage(new ErrorMessageEventArgs("打开串口失败：" + error.Message));
                return false;
            }
        }
        /// <summary>
        /// 关闭串口
        /// </summary>
        public void Close()
        {
            _state = false;
            myCom.Close();
        }
        /// <summary>
        /// Com串口数据接收，存入接收缓存
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void MyCom_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                byte[] save = new byte[myCom.BytesToRead];
                myCom.Read(save, 0, save.Length);
                receiveData.AddRange(save);
            }
            catch (Exception error)
            {
                ErrorMessage(new ErrorMessageEventArgs("MyCom_DataReceived异常" + error.Message));
            }
        }
        /// <summary>
        /// 后台线程处理数据，构造时启动一次
        /// </summary>
        protected virtual void ProcessingData() { }
        /// <summary>
        /// 报文响应超时（AutoReset为false，计时器此时已停止）
        /// </summary>
        private void TmrTimeOut_Elapsed(object sender, ElapsedEventArgs e)
        {
            _timeOutState = true;
            ErrorMessage(new ErrorMessageEventArgs("报文响应超时"));
        }
        #endregion
        #region 事件
        /// <summary>
        /// 错误信息
        /// </summary>
        public event EventHandler<ErrorMessageEventArgs> ErrorMessageEvent;
        /// <summary>
        /// 收到报文
        /// </summary>
        public event EventHandler<ReceiveDataEventArgs> ReceiveDataEvent;
        /// <summary>
        /// 触发错误信息事件
        /// </summary>
        /// <param name="e">错误信息</param>
        protected void ErrorMessage(ErrorMessageEventArgs e)
        {
            ErrorMessageEvent?.Invoke(this, e);
        }
        /// <summary>
        /// 触发收到报文事件
        /// </summary>
        /// <param name="e">报文</param>
        protected void ReceiveData(ReceiveDataEventArgs e)
        {
            ReceiveDataEvent?.Invoke(this, e);
        }
        #endregion
    }
}
