/*
 * Sends firmware frames over the serial port in PortHelper.ComPort and waits for each reply before
 * the next frame goes out. Callers put frames in DevFrameList and start the worker with
 * SendThreadStart. Send drains the queue on that thread: it writes one frame and calls
 * ReceiveData, which reads the reply into the shared buffer, checks its header, length and
 * checksum, and raises DevRecData for a good frame. A frame with no good reply is written once
 * more, and if that also fails the queue is emptied and DevOffLine is raised. Errors go out as
 * codes through DevRecErr, and all events are raised on the send thread, not the UI thread.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;


namespace FirmwareUpdate
{
    class DataSend
    {
        /// <summary>
        /// Handler type for DevRecErr, which passes a short code naming the failure, such as T0014
        /// when no byte arrives before the timeout.
        /// </summary>
        public delegate void ErrEvents(string errNo);

        public delegate void OffLine();

        /// <summary>
        /// Handler type for DevRecData, which passes a copy of one whole frame, from the header
        /// through the checksum word, after it has passed the checksum.
        /// </summary>
        public delegate void RecEvents(byte[] data);


        /// <summary>
        /// Raised through SetOnlineState in three cases: the port is closed, IsOpen throws, or a
        /// frame fails twice.
        /// </summary>
        public static event OffLine DevOffLine;

        public static event RecEvents DevRecData;

        public static event ErrEvents DevRecErr;

        /// <summary>
        /// Created unstarted with Send as its body, so nothing is sent until SendThreadStart runs
        /// it.
        /// </summary>
        public static Thread UpdateSendThd = new Thread(Send);

        /// <summary>
        /// Outgoing frames. Other threads fill the queue, and Send drains it in order, writing each
        /// entry to the port as one whole frame.
        /// </summary>
        public static ConcurrentQueue<byte[]> DevFrameList = new ConcurrentQueue<byte[]>();

        /// <summary>
        /// Count of reply bytes held in buffer. ReceiveData resets it to zero at its start and
        /// whenever it gives up on a reply.
        /// </summary>
        private static long received_count = 0;//receive counter

        /// <summary>
        /// Reassembly area for one reply. A reply longer than these 4096 bytes is rejected with
        /// T0015.
        /// </summary>
        static byte[] buffer = new byte[4096];

        /// <summary>
        /// Runs without end on UpdateSendThd. Only an exception, such as the one Abort raises,
        /// leaves the loop, and the outer catch lets the thread finish.
        /// </summary>
        private static void Send()
        {

            try
            {
                bool result;
                // Milliseconds that ReceiveData waits, with no byte available, before it gives up
                // on a reply.
                int timeout = 5000;
                bool isPortOpen;
                while (true)
                {
                    if (DevFrameList.Count == 0)
                    {
                        Thread.Sleep(1);
                    }
                    else
                    {
                        // Reset on each pass, so an IsOpen that throws counts as a closed port and
                        // takes the offline branch below.
                        isPortOpen = false;
                        try
                        {
                            isPortOpen = PortHelper.ComPort.IsOpen;//this one throw exception sometimes;
                        }
                        catch
                        {
                            Thread.Sleep(1);
                        }
                        if (isPortOpen)
                        {
                            // Frames go out one at a time: the next frame is dequeued only after
                            // ReceiveData has accepted the reply to this one or given up on it.
                            while (DevFrameList.Count > 0)
                            {
                                try
                                {
                                    // TryDequeue leaves data null when the queue was emptied
                                    // between the count check and this call, and the loop then
                                    // checks again.
                                    DevFrameList.TryDequeue(out var data);
                                    if (data == null)
                                    {
                                        Thread.Sleep(1);
                                        continue;
                                    }
                                    PortHelper.ComPort.Write(data, 0, data.Count());
                                    result = ReceiveData(timeout);
                                    if (!result)
                                    {
                                        // One resend of the same frame, so each frame is written
                                        // at most twice, each time with its own 5000 ms wait.
                                        PortHelper.ComPort.Write(data, 0, data.Count());
                                        bool result2=ReceiveData(timeout);
                                        if (!result2)//第二次接收错误
                                        {
                                            // After two failures every frame still queued is
                                            // dropped, so nothing more is sent until callers
                                            // enqueue again.
                                            while (DevFrameList.TryDequeue(out _)) { }
                                            SetOnlineState();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception while writing or reading is reported as
                                    // offline, and the loop then goes on with the next queued
                                    // frame.
                                    Application.DoEvents();
                                    SetOnlineState();
                                }
                            }
                        }
                        else
                        {
                            // While the port is closed, frames stay queued and DevOffLine is
                            // raised on each pass.
                            SetOnlineState();
                        }
                        Thread.Sleep(1);
                    }

                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads one reply into buffer and returns true only when a whole frame passes the
        /// checksum. A frame is 16 header bytes, then 4 bytes per data word, then a 4-byte
        /// checksum, and the word count sits at bytes 12 to 15. The port is polled about every
        /// millisecond, and the timeout counts from the start of the call, not from the last byte
        /// received.
        /// </summary>
        private static bool ReceiveData(int timeout)
        {
            try
            {
                received_count = 0;//receive counter
                // Each reply starts from an empty buffer, so bytes of an earlier reply cannot be
                // taken as part of this one.
                Array.Clear(buffer, 0, 4096);
                byte[] buf = new byte[4096];
                DateTime dttimebeg = DateTime.Now;
                while (true)
                {
                    int bytescount = PortHelper.ComPort.BytesToRead;
                    if (bytescount == 0)
                    {
                        // The timeout is checked only while no bytes are waiting. With a timeout
                        // of 5000 and nothing arriving, T0014 is raised about 5 s after the call
                        // began.
                        if (dttimebeg.AddMilliseconds(timeout) < DateTime.Now)
                        {
                            if (DevRecErr != null) DevRecErr("T0014");
                            Array.Clear(buffer, 0, 4096);
                            received_count = 0;
                            return false;
                        }
                        Thread.Sleep(1);
                    }
                    else
                    {
                        int recBytesCount = PortHelper.ComPort.Read(buf, 0, bytescount);

                        // Example of an overflow: 4090 bytes held plus a 10-byte read is more than
                        // 4096, so the partial reply is dropped with T0015.
                        if (received_count + recBytesCount > buffer.Length)
                        {
                            if (DevRecErr != null) DevRecErr("T0015");
                            Array.Clear(buffer, 0, 4096);//2015-12-7 清空接收缓存，以免出错，重新接收并显示当次接收的数据
                            received_count = 0;//2015-12-7 同 上
                            return false;
                        }
                        else
                        {
                            // The first chunk of a reply is kept from the header's first byte
                            // 0x65 on. A chunk without it is dropped and reading goes on.
                            if (received_count == 0)
                            {

                                // 0x65 is the low byte of the header word 0x5aa65a65, and it comes
                                // first because fields are little-endian. Example: a 30-byte read
                                // with 0x65 at index 2 keeps 28 bytes.
                                int startIndex = Array.IndexOf(buf, Convert.ToByte("65", 16));
                                if (startIndex < 0)
                                {
                                    Thread.Sleep(1);
                                    continue;
                                }
                                Array.Copy(buf, startIndex, buffer, received_count, recBytesCount - startIndex);
                                received_count += recBytesCount - startIndex;
                            }
                            else
                            {
                                Array.Copy(buf, 0, buffer, received_count, recBytesCount);
                                received_count += recBytesCount;
                            }
                            Array.Clear(buf, 0, 4096);

                            //每次将读到的数据都进行一次完整性检查，以防读到的虽是一段固定长度，但不是包含一个完整帧
                            if (received_count < 24) { Thread.Sleep(1); continue; }
                            // The header word at bytes 0 to 3 is read here. GetByteData reverses
                            // it, so the hex string of a good frame reads 5AA65A65. A wrong header
                            // ends the call with false and no error code.
                            var frameheader = GetByteData(buffer, 0, 4);
                            string strFh = ByteArrToStr(frameheader, 4);
                            uint splitcharact = Convert.ToUInt32(strFh, 16);
                            if (frameheader == null || splitcharact != 0x5aa65a65)//2015-12-7 帧头不正确则丢弃
                            {
                                Array.Clear(buffer, 0, 4096);
                                received_count = 0;
                                return false;
                            }
                            // Bytes 12 to 15 give the number of 4-byte data words. Example: len =
                            // 2 gives reclen = 16 + 8 + 4 = 28 bytes.
                            var length = GetByteData(buffer, 12, 4);
                            if (length == null)
                            {
                                if (DevRecErr != null) DevRecErr("T0016");
                                return false;
                            }
                            string strLen = ByteArrToStr(length, 4);
                            uint len = Convert.ToUInt32(strLen, 16);
                            UInt32 reclen = 16 + len * 4 + 4;
                            // Reading goes on until exactly reclen bytes are held, and the header
                            // check repeats on each pass.
                            if (reclen != received_count)
                            {
                                Thread.Sleep(1);
                                continue;
                            }
                            else
                            {
                                // The event gets its own copy of the frame, because buffer is
                                // cleared right after and reused for the next reply.
                                byte[] recData = new byte[reclen];
                                Array.Copy(buffer, 0, recData, 0, reclen);
                                if (IsFrameIntegrity(recData, len))
                                {
                                    if (DevRecData != null)
                                    {
                                        DevRecData(recData);
                                    }
                                    Array.Clear(buffer, 0, 4096);
                                    received_count = 0;
                                    return true;
                                }
                                else
                                {
                                    if (DevRecErr != null) DevRecErr("T0017");

                                    Array.Clear(buffer, 0, 4096);//2015-12-7 清空接收缓存，以免出错，重新接收并显示当次接收的数据
                                    received_count = 0;//2015-12-7 同 上
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the port, for example during Read, ends the wait with T0018
                // and false. The next call clears buffer before reading.
                if (DevRecErr != null) DevRecErr("T0018");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when VerifyCheckSum agrees, and an exception from it also counts as a
        /// bad frame. Datalen is the data word count taken from bytes 12 to 15.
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
        /// Copies len bytes starting at startIndex in reverse order, which turns a little-endian
        /// field into the order ByteArrToStr expects. Returns null when the range runs past the
        /// end. Example: bytes 03 00 00 00 become 00 00 00 03, which reads as 3.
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
        /// The word count and every data word are added as 32-bit unsigned values, wrapping on
        /// overflow, and the sum is negated in two's complement; the result must equal the
        /// little-endian word after the data. GetByteData reverses the whole data block, so the
        /// words come out in reverse order, which leaves the sum unchanged. Example: size 1 with
        /// data 03 00 00 00 gives 1 + 3 = 4, negated 0xFFFFFFFC, so the frame must end FC FF FF FF.
        /// </summary>
        private static bool VerifyCheckSum(byte[] frame, uint size)
        {
            try
            {
                uint sum = size;//添加累加变量，暂定为4字节
                byte[] data = GetByteData(frame, 16, 4 * (int)size);
                // Returns false when the frame is shorter than its length field claims.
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
        /// An aborted or ended thread cannot be started again, so a new one is created. Start is
        /// called only on an unstarted thread, so a running one is left alone.
        /// </summary>
        public static void SendThreadStart()
        {
            if ((UpdateSendThd.ThreadState & (ThreadState.Aborted | ThreadState.Stopped)) != 0)
            {
                UpdateSendThd = new Thread(Send);
            }

            if ((UpdateSendThd.ThreadState & ThreadState.Unstarted) != 0)
                UpdateSendThd.Start();

        }

        /// <summary>
        /// Abort ends Send with a ThreadAbortException. A thread that was never started is left as
        /// it is.
        /// </summary>
        public static void SendThreadClose()
        {
            if (UpdateSendThd.ThreadState != ThreadState.Unstarted)
            {
                UpdateSendThd.Abort();
            }
        }

        /// <summary>
        /// Only raises DevOffLine for any attached handlers; the port itself is not touched.
        /// </summary>
        public static void SetOnlineState()
        {
            if (DevOffLine != null)
            {
                DevOffLine();
            }


        }

        /// <summary>
        /// Builds two uppercase hex digits for each of the first len bytes. Together with
        /// Convert.ToUInt32(..., 16) this reads a reversed field as a number: 5A A6 5A 65 gives
        /// 0x5aa65a65.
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
