using System;

namespace XD_BasicCommunication.IO.Ports
{
    /// <summary>
    /// 错误信息事件参数
    /// </summary>
    public class ErrorMessageEventArgs : EventArgs
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="message">错误信息</param>
        public ErrorMessageEventArgs(string message)
        {
            Message = message;
        }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string Message { get; }
    }
}
