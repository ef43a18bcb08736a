using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FirmwareUpdate
{
    /// <summary>
    /// UDP counterpart of TcpSend. It sends queued frames over one static socket, one reply
    /// datagram being one frame, and reports through the same kind of static events.
    /// </summary>
    class UdpSend
    {
        public delegate void ErrEvents(string errNo);
        public delegate void RecEvents(byte[] data);

        /// <summary>
        /// Raised on the send thread for each reply that passed the header, length and checksum
        /// checks.
        /// </summary>
        public static event RecEvents DevRecData;

        /// <summary>
        /// Codes raised here: T0013 no reply after all resends, T0017 checksum mismatch.
        /// </summary>
        public static event ErrEvents DevRecErr;

        public static Thread UpdateSendThd = new Thread(Send);

        public static ConcurrentQueue<byte[]> DevFrameList = new ConcurrentQueue<byte[]>();

        public static string ip = ""; //ip
        public static string localIP = ""; //ip
        /// <summary>
        /// Used both as the remote port and as the local port bound in ConnectUDP.
        /// </summary>
        public static int portNo = 0;	//端口号
        public static Socket socket = null;
        /// <summary>
        /// Clearing this ends the send loop after the current pass, without aborting the thread.
        /// </summary>
        public static bool isAppRunning = true;

        /// <summary>
        /// A frame is sent at most three times, each time with its own 2 s window; then T0013 is
        /// raised and the rest of the queue is dropped.
        /// </summary>
        private static void Send()
        {
            try
            {
                while (isAppRunning)
                {
                    if (DevFrameList.Count == 0)
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    DevFrameList.TryDequeue(out var data);
                    if (data == null) continue;
                    bool resucc = false;
                    for (int i = 0; i < 3 && !resucc; i++)
                    {
                        resucc = SendFrame(data);
                    }
                    if (!resucc)
                    {
                        while (DevFrameList.TryDequeue(out _)) { }
                        if (DevRecErr != null) DevRecErr("T0013");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private static bool SendFrame(byte[] data)
        {
            DateTime datetime = DateTime.Now;
            try
            {
                socket.Send(data);
                byte[] buf = new byte[4096];
                while (datetime.AddMilliseconds(2000) > DateTime.Now)
                {
                    if (!socket.Poll(10000, SelectMode.SelectRead)) continue;
                    int count = socket.Receive(buf);
                    if (count < 24 || Field(buf, 0) != 0x5aa65a65) continue;
                    uint len = Field(buf, 12);
                    if (16 + len * 4 + 4 != count) continue;
                    byte[] recData = new byte[count];
                    Array.Copy(buf, recData, count);
                    if (TcpSend.IsFrameIntegrity(recData, len))
                    {
                        if (DevRecData != null) DevRecData(recData);
                        return true;
                    }
                    if (DevRecErr != null) DevRecErr("T0017");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// A little-endian 4-byte field, read with TcpSend's helpers.
        /// </summary>
        private static uint Field(byte[] frame, int startIndex)
        {
            return Convert.ToUInt32(TcpSend.ByteArrToStr(TcpSend.GetByteData(frame, startIndex, 4), 4), 16);
        }

        /// <summary>
        /// An ended thread cannot be started again, so a new one is created.
        /// </summary>
        public static void SendThreadStart()
        {
            if ((UpdateSendThd.ThreadState & (ThreadState.Aborted | ThreadState.Stopped)) != 0)
            {
                UpdateSendThd = new Thread(Send);
            }
            if ((UpdateSendThd.ThreadState & ThreadState.Unstarted) != 0)
            {
                UpdateSendThd.Start();
            }
        }

        public static void SendThreadClose()
        {
            if (UpdateSendThd.ThreadState != ThreadState.Unstarted)
            {
                UpdateSendThd.Abort();
            }
        }

        /// <summary>
        /// Binds localIP:portNo and connects the socket to ip:portNo, the same port at both ends.
        /// </summary>
        public static bool ConnectUDP()
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Parse(localIP), portNo));
                socket.Connect(new IPEndPoint(IPAddress.Parse(ip), portNo));
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return false;
            }
        }

        public static void CloseUDP()
        {
            if (socket == null) return;
            socket.Close();
        }
    }
}
