/*
 * Sends queued firmware frames to a board over TCP, one at a time, waiting for each reply before
 * the next. The Send loop on UpdateSendThd hands a frame to BeginSend, blocks on sendDone until
 * SendCallback completes, posts a receive and then polls _resucc. ReceiveCallback sets _resucc
 * once buffer holds a frame whose header, length and checksum all check out. The send thread and
 * the socket callbacks share buffer, received_count and _resucc, so the send thread clears them
 * before every attempt. The connection is built by ConnectTCP or RestConnectTCP and probed by
 * checkSocketState, and a frame that gets no reply after three sends tears it down.
 */
using System;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net;

namespace FirmwareUpdate
{
    /// <summary>
    /// TCP counterpart of DataSend. It sends queued frames over one static socket, accepts replies
    /// through asynchronous receive callbacks, and reports through the same kind of static events.
    /// ConnectCallback sets _tcpConnected, and ConnectTCP, the send loop and CloseTCP clear it.
    /// </summary>
    class TcpSend
    {
        /// <summary>
        /// Handler types match those of DataSend: DevRecErr passes a code, and DevRecData passes a
        /// whole checked frame.
        /// </summary>
        public delegate void ErrEvents(string errNo);
        public delegate void OffLine();
        public delegate void RecEvents(byte[] data);

        /// <summary>
        /// Becomes true only after EndConnect succeeds in ConnectCallback. While it is false, Send
        /// sends nothing and raises DevOffLine instead.
        /// </summary>
        private static bool _tcpConnected = false;

        public static event OffLine DevOffLine;

        /// <summary>
        /// Raised from ReceiveCallback on a socket callback thread after _resucc is set, so the
        /// send thread may already be moving on while the handlers run.
        /// </summary>
        public static event RecEvents DevRecData;

        /// <summary>
        /// Codes raised here: T0013 no reply after all resends, T0015 receive overflow, T0016
        /// length field unreadable, T0017 checksum mismatch, T0018 exception in the receive
        /// callback while the link is up.
        /// </summary>
        public static event ErrEvents DevRecErr;

        /// <summary>
        /// Created unstarted. SendThreadStart starts it, and setting isAppRunning to false ends its
        /// loop.
        /// </summary>
        public static Thread UpdateSendThd = new Thread(Send);

        /// <summary>
        /// Frames waiting to go out. Producers enqueue them, and Send dequeues each one and sends
        /// it with a single BeginSend.
        /// </summary>
        public static ConcurrentQueue<byte[]> DevFrameList = new ConcurrentQueue<byte[]>();

        /// <summary>
        /// ReceiveCallback sets this when a good reply arrives, and Send clears it before each
        /// attempt and polls it to decide whether to resend.
        /// </summary>
        private static bool _resucc = false;//是否收到返回
        private static long received_count = 0;//receive counter
        /// <summary>
        /// Reply assembly area of 4096 bytes, of which received_count bytes are in use.
        /// ReceiveCallback writes it, and Send clears it before each attempt.
        /// </summary>
        private static byte[] buffer = new byte[4096];
        /// <summary>
        /// Where each receive lands. ReceiveCallback appends what arrived to buffer, so a reply
        /// split over several segments is assembled there.
        /// </summary>
        private static byte[] recBuffer = new byte[4096];
        /// <summary>
        /// True from PostReceive until its callback runs, so a resend posts no second receive.
        /// </summary>
        private static bool receiving = false;
        /// <summary>
        /// Set by SendCallback. Send waits on it with no timeout before it posts the receive.
        /// </summary>
        private static ManualResetEvent sendDone = new ManualResetEvent(false);
        /// <summary>
        /// Set at the start of each ReceiveCallback. Send waits on it for at most 1000 ms, so it
        /// shows only that some receive finished, not that a reply is whole.
        /// </summary>
        private static ManualResetEvent receiveDone = new ManualResetEvent(false);
        /// <summary>
        /// Held by ConnectCallback, so two connect completions cannot update _tcpConnected and
        /// connecting at the same time.
        /// </summary>
        private static object lockObj_IsConnectSuccess = new object();
        /// <summary>
        /// True from ConnectTCP until ConnectCallback finishes, and checkSocketState reports not
        /// connected during that time.
        /// </summary>
        private static bool connecting = false;

        /// <summary>
        /// Both addresses are parsed with IPAddress.Parse, so each must hold IPv4 text before
        /// ConnectTCP runs. portNo serves as both the remote and the local port.
        /// </summary>
        public static string ip = ""; //ip
        public static string localIP = ""; //ip
        public static int portNo = 0;	//端口号
        public static Socket socket = null;
        /// <summary>
        /// Turns on timing traces of connect attempts.
        /// </summary>
        private static bool isTesting = false;
        /// <summary>
        /// Checked once per pass of the Send loop. When it is false, the loop ends after the frames
        /// already being drained, and the thread finishes without Abort.
        /// </summary>
        public static bool isAppRunning = true;

        /// <summary>
        /// Each frame gets up to three sends. An attempt clears the shared reply state, sends,
        /// waits for SendCallback, posts a receive, and then polls _resucc until 2000 ms after the
        /// attempt began; the 1000 ms receiveDone wait falls inside those 2000 ms. A reply ends the
        /// frame, and the next one is dequeued.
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
                    }
                    else
                    {
                        if (_tcpConnected)
                        {
                            while (DevFrameList.Count > 0)
                            {
                                // A 2 ms pause before each frame leaves a short gap between the
                                // reply to one frame and the next send.
                                Thread.Sleep(2);
                                try
                                {
                                    DevFrameList.TryDequeue(out var data);
                                    if (data == null)
                                    {
                                        Thread.Sleep(1);
                                        continue;
                                    }
                                    // Cleared before sending, so that only a reply arriving for
                                    // this attempt can set _resucc.
                                    received_count = 0;//receive counter
                                    Array.Clear(buffer, 0, 4096);
                                    _resucc = false;//是否收到返回
                                    string strt = DateTime.Now.ToString("HH:mm:ss fff");
                                    // Start of the 2000 ms reply window for the first send.
                                    DateTime datetime = DateTime.Now;
                                    try
                                    {
                                        sendDone.Reset();
                                        socket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), socket);
                                        // Blocks until SendCallback runs. SendCallback also sets
                                        // sendDone when the send fails, so this wait returns on a
                                        // failed send as well.
                                        sendDone.WaitOne();
                                        receiveDone.Reset();
                                        // PostReceive posts nothing while an earlier receive is
                                        // still pending, and that pending receive then delivers
                                        // into buffer as usual.
                                        PostReceive(socket);
                                        receiveDone.WaitOne(1000);
                                    }
                                    catch
                                    {
                                        // An exception here empties the queue and raises
                                        // DevOffLine, but the current frame still goes through the
                                        // wait and the resends below.
                                        while (DevFrameList.TryDequeue(out _)) { }
                                        SetOnlineState();
                                    }
                                    while (datetime.AddMilliseconds(2000) > DateTime.Now)
                                    {
                                        Thread.Sleep(1);
                                        if (_resucc)
                                        {
                                            break;
                                        }
                                    }
                                    // With no reply in 2000 ms, two more attempts follow (i = 0
                                    // and i = 1), so the frame is sent three times in all.
                                    if (!_resucc)
                                    {
                                        Console.WriteLine("发送或接收失败，开始发送时间：{0}， 第1次失败时间：{1}", strt, DateTime.Now.ToString("HH:mm:ss fff"));
                                        for (int i = 0; i < 2; i++)
                                        {
                                            received_count = 0;//receive counter
                                            Array.Clear(buffer, 0, 4096);
                                            _resucc = false;//是否收到返回
                                            DateTime datetime_again = DateTime.Now;
                                            strt = DateTime.Now.ToString("HH:mm:ss fff");
                                            try
                                            {
                                                sendDone.Reset();
                                                socket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), socket);
                                                sendDone.WaitOne();
                                                receiveDone.Reset();
                                                PostReceive(socket);
                                                receiveDone.WaitOne(1000);
                                            }
                                            catch
                                            {
                                                while (DevFrameList.TryDequeue(out _)) { }
                                                SetOnlineState();
                                            }
                                            bool replied = false;
                                            while (datetime_again.AddMilliseconds(2000) > DateTime.Now)
                                            {
                                                Thread.Sleep(1);
                                                if (_resucc)
                                                {
                                                    replied = true;
                                                    break;
                                                }
                                            }
                                            if (!_resucc) Console.WriteLine("发送或接收失败，开始发送时间：{0}， 第{2}次失败时间：{1}", strt, DateTime.Now.ToString("HH:mm:ss fff"),i+2);
                                            // Each failed resend empties the queue, clears
                                            // _tcpConnected and raises DevOffLine, and the loop
                                            // still makes the i = 1 attempt after an i = 0
                                            // failure.
                                            if (!_resucc)
                                            {
                                                // When the third send fails, T0013 is raised and the
                                                // socket is shut down, closed and set to null. A
                                                // later connect must then build a new socket through
                                                // ConnectTCP or RestConnectTCP.
                                                if (!replied && i == 1)//第二次都没有回来
                                                {
                                                    Console.WriteLine("接收超时，发送时间：" + strt);
                                                    if (DevRecErr != null) DevRecErr("T0013");
                                                    if (socket.Connected) socket.Shutdown(SocketShutdown.Both);
                                                    socket.Close();
                                                    socket = null;
                                                    // socket is already null at this point, so CloseTCP
                                                    // only clears _tcpConnected.
                                                    tcp_OnDeviceRemoved();
                                                }
                                                while (DevFrameList.TryDequeue(out _)) { }
                                                _tcpConnected = false;
                                                SetOnlineState();
                                            }
                                            // A reply to a resend ends the retries, and the frame
                                            // counts as answered.
                                            if (_resucc)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any other exception in handling the frame is logged and
                                    // DevOffLine is raised, and the loop goes on with the next
                                    // queued frame.
                                    Console.WriteLine(ex.ToString());
                                    Application.DoEvents();
                                    SetOnlineState();
                                }
                            }
                        }
                        else
                        {
                            // While not connected, frames stay queued and DevOffLine is raised on
                            // each pass.
                            SetOnlineState();
                        }

                        Thread.Sleep(1);
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }





        /// <summary>
        /// Runs on a socket callback thread for every posted receive. It appends the new bytes to
        /// buffer, then checks the header, the length at bytes 12 to 15 and the checksum. A short
        /// frame posts another receive, and a whole good frame sets _resucc and raises DevRecData.
        /// Once a whole frame has been handled, good or not, no receive is posted; the next send
        /// posts one.
        /// </summary>
        private static void ReceiveCallback(IAsyncResult iar)
        {
            Socket remote = (Socket)iar.AsyncState;
            try
            {
                // Set first, so Send stops its 1000 ms wait even if this callback returns early or
                // throws below.
                receiveDone.Set();
                receiving = false;
                if (!remote.Connected) return;
                int recBytesCount = remote.EndReceive(iar);
                // No bytes: the board closed the connection, so no further receive is posted.
                if (recBytesCount == 0) return;
                byte[] buf = new byte[4096];
                Array.Copy(recBuffer, 0, buf, 0, recBytesCount);
                if (buf == null)
                {
                    if (DevRecErr != null) DevRecErr("T0014");
                    return;
                }   

                // Example of an overflow: received_count 4090 plus a 10-byte segment is more than
                // 4096, so T0015 is raised and the count is reset.
                if (received_count + recBytesCount > buffer.Length)
                {
                    if (DevRecErr != null) DevRecErr("T0015");
                    Array.Clear(buffer, 0, 65);
                    received_count = 0;
                    return;
                }
                else
                {
                    if (received_count == 0)
                    {

                        // 0x65 is the first byte of the little-endian header 0x5aa65a65. A first
                        // segment without it adds nothing to buffer. Example: a 40-byte segment
                        // with 0x65 at index 3 adds 37 bytes.
                        int startIndex = Array.IndexOf(buf, Convert.ToByte("65", 16));
                        if (startIndex >= 0)
                        {
                            Array.Copy(buf, startIndex, buffer, received_count, buf.Length - startIndex);
                            received_count += recBytesCount - startIndex;
                        }
                    }
                    else
                    {
                        Array.Copy(buf, 0, buffer, received_count, recBytesCount);
                        received_count += recBytesCount;
                    }
                    // Fewer than 24 bytes (a frame with one data word) cannot hold the header and
                    // length field, so nothing is parsed yet and the next receive is posted.
                    if (received_count < 24) { PostReceive(remote); return; }
                    var frameheader = GetByteData(buffer, 0, 4);
                    string strFh = ByteArrToStr(frameheader, 4);
                    uint splitcharact = Convert.ToUInt32(strFh, 16);
                    // A wrong header drops everything held and posts no receive. Send then waits
                    // out its 2000 ms and resends.
                    if (frameheader == null || splitcharact != 0x5aa65a65)
                    {
                        Array.Clear(buffer, 0, 4096);
                        Console.WriteLine("帧头不正确");
                        received_count = 0;
                        return;
                    }
                    var length = GetByteData(buffer, 12, 4);
                    if (length == null)
                    {
                        if (DevRecErr != null) DevRecErr("T0016");
                        return;
                    }
                    string strLen = ByteArrToStr(length, 4);
                    uint len = Convert.ToUInt32(strLen, 16);
                    // Total frame size from the word count: len 3 gives 16 + 12 + 4 = 32 bytes. If
                    // fewer bytes are held, another receive is posted, and any bytes past reclen
                    // are discarded with the buffer.
                    UInt32 reclen = 16 + len * 4 + 4;
                    if (reclen > received_count) { PostReceive(remote); return; }
                    byte[] recData = new byte[reclen];
                    Array.Copy(buffer, 0, recData, 0, reclen);
                    if (IsFrameIntegrity(recData, len))
                    {
                        received_count = 0;
                        // Marks the current attempt as answered, and Send's polling loop sees it
                        // within about 1 ms.
                        _resucc = true;
                        //接收数据传输给窗体                        
                        if (DevRecData != null)
                        {
                            DevRecData(recData);
                        }
                        Array.Clear(buffer, 0, 4096);
                    }
                    else
                    {
                        Array.Clear(buffer, 0, 4096);//2015-12-7 清空接收缓存，以免出错，重新接收并显示当次接收的数据
                        received_count = 0;//2015-12-7 同 上
                        // On a checksum mismatch no receive is posted, so Send's timeout and
                        // resend decide what happens next.
                        if (DevRecErr != null) DevRecErr("T0017");
                    }
                    Array.Clear(buffer, 0, 4096);
                    received_count = 0;
                }
            }
            catch(Exception ex)
            {
                // As at the top: a receive ended by a closed or reset link is no reply error (the
                // check is made again, since the link may go down while EndReceive waits).
                if (!remote.Connected) return;
                if (DevRecErr != null) DevRecErr("T0018");
                return;
            }
        }

        /// <summary>
        /// Posts a receive into recBuffer unless one is still pending, so a resend never has two
        /// receives appending to buffer.
        /// </summary>
        private static void PostReceive(Socket remote)
        {
            if (receiving) return;
            receiving = true;
            remote.BeginReceive(recBuffer, 0, recBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), remote);
        }

        /// <summary>
        /// Completion of BeginSend. sendDone is set when EndSend returns or throws, since the send
        /// thread waits on it without a timeout.
        /// </summary>
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket remote = (Socket)ar.AsyncState;
                // Complete sending the data to the remote device.
                remote.EndSend(ar);
                sendDone.Set();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                sendDone.Set();
            }
        }


        /// <summary>
        /// Returns false when the checksum word does not match or when VerifyCheckSum throws.
        /// Datalen is the data word count.
        /// </summary>
        public static bool IsFrameIntegrity(byte[] buffer, uint Datalen)
        {
            try
            {
                if (VerifyCheckSum(buffer, Datalen))//2015-12-9 验证校验和
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the header, the length word and the checksum. The bytes are reversed so the hex
        /// string reads high byte first, and null is returned if the range runs past the end of
        /// frame. Example: 65 5A A6 5A at index 0 becomes 5A A6 5A 65.
        /// </summary>
        public static byte[] GetByteData(byte[] frame, int startIndex, int len)
        {
            byte[] data = new byte[len];
            if (frame.Length < startIndex + len) return null;
            for (int i = 0; i < len; i++)//返回的数据高字节在高位，低字节在低位，msp430的高字节对应高位，数据
            {
                data[len - 1 - i] = frame[startIndex + i];
            }
            return data;
        }

        /// <summary>
        /// Adds size and each data word modulo 2^32, negates the sum in two's complement and
        /// compares the result with the checksum word after the data. Reversing the whole block
        /// also swaps the word order, which does not change the sum. Example: size 2 with words 1
        /// and 2 gives 2 + 3 = 5, so the checksum must be 0xFFFFFFFB, sent as FB FF FF FF.
        /// </summary>
        private static bool VerifyCheckSum(byte[] frame, uint size)
        {
            try
            {
                uint sum = size;//添加累加变量，暂定为4字节
                byte[] data = GetByteData(frame, 16, 4 * (int)size);
                if (data == null) return false;
                byte[] d = new byte[4];
                for (int i = 0; i < 4 * size; i++)
                {
                    if (i % 4 == 0)
                    {
                        d = new byte[4];
                    }
                    d[i % 4] = data[i];
                    if (i % 4 == 3)
                    {
                        string st = ByteArrToStr(d, 4);
                        uint si = Convert.ToUInt32(st, 16);
                        sum += si;
                    }
                }
                sum = ~sum + 1;
                byte[] chksum = GetByteData(frame, 16 + 4 * (int)size, 4);//最后4个字节为检验和                
                if (chksum == null) return false;
                string strChksum = ByteArrToStr(chksum, 4);
                uint rev_sum = Convert.ToUInt32(strChksum, 16);
                if (sum == rev_sum) return true;
            }
            catch (Exception ex)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Recreates an aborted or ended thread, resumes a suspended one, and calls Start only
        /// from Unstarted. A thread in the Running or Background state is left alone.
        /// </summary>
        public static void SendThreadStart()
        {
            if ((UpdateSendThd.ThreadState & (ThreadState.Aborted | ThreadState.Stopped)) != 0)
            {
                UpdateSendThd = new Thread(Send);
            }
            else if(UpdateSendThd.ThreadState == ThreadState.Suspended)
            {
                UpdateSendThd.Resume();
            }
            // Running is zero, so a started foreground thread reports Running and a started
            // background thread reports just Background, and both are left alone. A sleeping
            // thread reports WaitSleepJoin, which is neither, but it is not Unstarted either, so
            // Start is not called.
            if (UpdateSendThd.ThreadState == ThreadState.Background || UpdateSendThd.ThreadState == ThreadState.Running)
            {

            }
            else
            {
                if (UpdateSendThd.ThreadState == ThreadState.Unstarted)
                    UpdateSendThd.Start();
            }
        }

        /// <summary>
        /// Aborts the send thread unless it was never started or is suspended. The catch blocks in
        /// Send log the abort exception before the thread ends.
        /// </summary>
        public static void SendThreadClose()
        {
            if (UpdateSendThd.ThreadState != ThreadState.Unstarted && UpdateSendThd.ThreadState != ThreadState.Suspended)
            {
                UpdateSendThd.Abort();
            }
        }

        public static void SetOnlineState()
        {
            if (DevOffLine != null)
            {
                DevOffLine();
            }
        }


        /// <summary>
        /// Builds a new socket bound to localIP:portNo, starts an asynchronous connect to
        /// ip:portNo, and waits at most 100 ms, polling every 10 ms, for ConnectCallback to set
        /// _tcpConnected. A connect that completes later still sets the flag, though this call has
        /// already returned false. Parse and Bind run outside the try, so their exceptions reach
        /// the caller.
        /// </summary>
        public static bool ConnectTCP()
        {

            IPEndPoint svrEndPoint = new IPEndPoint(IPAddress.Parse(ip), portNo);
            //构建一个基于IP的Socket
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            //构建一个本机指定端口的EndPoint
            EndPoint localPoint = new IPEndPoint(IPAddress.Parse(localIP),portNo);
            //将Socket绑定到本机指定端口    
            // The port may still be held by the last connection's TIME_WAIT after a close here.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(localPoint);
            // SendTimeout applies to synchronous sends, such as the probe in IsSocketConnected,
            // not to BeginSend.
            socket.SendTimeout = 1000;
            connecting = true;
            // A new socket is neither connected nor receiving, whatever the last one was.
            _tcpConnected = false;
            receiving = false;
            DateTime datetime = DateTime.Now;
            try
            {
                if (isTesting) Console.WriteLine("Time:{1}   Connecting {0}", ip, DateTime.Now.ToString("HH:mm:ss fff"));
                socket.BeginConnect(svrEndPoint, new AsyncCallback(ConnectCallback), socket);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return false;
            }

            while (datetime.AddMilliseconds(100) > DateTime.Now)
            {
                Thread.Sleep(10);
                if (_tcpConnected)
                {
                    break;
                }
            }
            if (_tcpConnected)
            {
                return true;
            }
            else
            {
                if (isTesting) Console.WriteLine("Time:{1}   Connecting {0}  Fail!", ip, DateTime.Now.ToString("HH:mm:ss fff"));
                return false;
            }

        }

        /// <summary>
        /// Drops the current socket, shutting it down first if it is connected, and builds a new
        /// one with ConnectTCP. Any exception, including a bad address, gives false.
        /// </summary>
        public static bool RestConnectTCP()
        {
            try
            {  
                 if (socket == null) return ConnectTCP();
                 if (socket.Connected) socket.Shutdown(SocketShutdown.Both);
                 socket.Close();
                 socket = null;
                 return ConnectTCP();                
            }
            catch(Exception e)
            {
                Console.WriteLine(e.ToString());
                return false;
            }
 
        }

        /// <summary>
        /// Runs when a connect started by ConnectTCP or checkSocketState completes. When the socket
        /// reports not connected, EndConnect is skipped and _tcpConnected keeps its value, but the
        /// finally block still clears connecting.
        /// </summary>
        private static void ConnectCallback(IAsyncResult ar)
        {
            lock (lockObj_IsConnectSuccess)
            {
                Socket remote = (Socket)ar.AsyncState;
                try
                {
                    if (!remote.Connected) return;//如果没有连接则直接返回
                    remote.EndConnect(ar);
                    _tcpConnected = true;
                    if (isTesting) Console.WriteLine("Time:{1}   Socket connected to {0}", remote.RemoteEndPoint.ToString(), DateTime.Now.ToString("HH:mm:ss fff"));
                }
                catch (Exception e)
                {
                    _tcpConnected = false;
                    Console.WriteLine(e.ToString());
                }
                finally
                {
                    connecting = false;
                }
            }
        }

        /// <summary>
        /// Probes the link by sending zero bytes without blocking. On a socket error other than
        /// 10035, a socket that was already non-blocking is rebuilt with RestConnectTCP, and a
        /// successful rebuild counts as connected.
        /// </summary>
        private static bool IsSocketConnected()
        {
            if (socket == null) return false;
            bool isSocketConnected = true;
            bool oldBlocking = socket.Blocking;
            try
            {
                byte[] tmp = new byte[1];
                socket.Blocking = false;
                socket.Send(tmp, 0, SocketFlags.None);
                isSocketConnected = true;
            }
            catch (SocketException e)
            {
                // 产生 10035 == WSAEWOULDBLOCK 错误，说明被阻止了，但是还是连接的
                if (e.NativeErrorCode.Equals(10035))
                {
                    isSocketConnected = true;
                }
                else
                {
                    if (!oldBlocking && RestConnectTCP())
                        isSocketConnected = true;
                    else
                        isSocketConnected = false;
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
                isSocketConnected = false;
            }
            finally
            {
                // RestConnectTCP may have put a new socket, or null, in the field, so Blocking is
                // restored on whatever socket is there now.
                try
                {
                    if (socket != null)
                        socket.Blocking = oldBlocking;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    isSocketConnected = false;
                }
            }
            return isSocketConnected;
        }

        /// <summary>
        /// Returns false while no socket exists or a connect is in progress. With both Connected
        /// and _tcpConnected true it returns at once. Otherwise it tries the zero-byte probe, then
        /// a fresh BeginConnect on the same socket with the same 100 ms wait as ConnectTCP. Only
        /// SocketException is caught here.
        /// </summary>
        public static bool checkSocketState()
        {  
            try
            {
                if (socket == null || connecting)
                {
                    return false;
                }
                else
                {
                    if (socket.Connected && _tcpConnected)
                    {                        
                        return true;
                    }
                    else
                    {
                        if (IsSocketConnected()) return true;
                        DateTime datetime = DateTime.Now;
                        try
                        {
                            IPAddress remoteIP = IPAddress.Parse(TcpSend.ip);
                            IPEndPoint svrEndPoint = new IPEndPoint(remoteIP, TcpSend.portNo);
                            socket.BeginConnect(svrEndPoint, new AsyncCallback(ConnectCallback), socket);
                        }
                        catch(Exception e)
                        {
                            Console.WriteLine(e.ToString());
                            return false;
                        }
                        while (datetime.AddMilliseconds(100) > DateTime.Now)
                        {
                            Thread.Sleep(10);
                            if (_tcpConnected)
                            {
                                break;
                            }
                        }
                        if (_tcpConnected)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }

                }

            }
            catch (SocketException ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Clears _tcpConnected first, so Send stops using the socket. The socket is closed but
        /// left in the field, so checkSocketState still sees it.
        /// </summary>
        public static void CloseTCP()
        {
            _tcpConnected = false;
            if (socket == null) return;
            if (socket.Connected) socket.Shutdown(SocketShutdown.Both);
            socket.Close();

        }

        /// <summary>
        /// Called by Send when a frame gets no reply after three sends.
        /// </summary>
        private static void tcp_OnDeviceRemoved()
        {
            CloseTCP();
        }

        /// <summary>
        /// Two uppercase hex digits for each of the first len bytes. For example, 00 00 00 03 gives
        /// 00000003, which Convert.ToUInt32(..., 16) reads as 3.
        /// </summary>
        public static string ByteArrToStr(byte[] b, int len)
        {
            string strBuf = "";
            for (int i = 0; i < len; i++)
            {
                strBuf += b[i].ToString("X2");
            }
            return strBuf;
        }
    }
}
