/*
 * Wraps bytes received from a device for event handlers, keeping every byte of the incoming buffer
 * except the first.
 */
using System;

namespace FirmwareUpdate
{
    class DataRecievedEventArgs:EventArgs
    {
        /// <summary>
        /// 接收到的数据
        /// </summary>
        public readonly byte[] data;


        /// <summary>
        /// 初始化DataRecievedEventArgs
        /// </summary>
        /// <param name="newData"></param>
        public DataRecievedEventArgs(byte[] newData)
        {
            // A 5-byte input gives data of length 4, holding input bytes 1 to 4.
            this.data = new byte[newData.Length - 1];
            for (int i = 0; i < this.data.Length; i++)
            {
                this.data[i] = newData[i + 1];
            }
        }
    }
}
