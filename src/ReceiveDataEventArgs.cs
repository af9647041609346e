using System;

namespace XD_BasicCommunication.IO.Ports
{
    /// <summary>
    /// 接收报文事件参数
    /// </summary>
    public class ReceiveDataEventArgs : EventArgs
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="data">收到的报文</param>
        public ReceiveDataEventArgs(byte[] data)
        {
            Data = data;
        }
        /// <summary>
        /// 收到的报文
        /// </summary>
        public byte[] Data { get; }
    }
}
