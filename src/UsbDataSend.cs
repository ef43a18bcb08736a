using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;

namespace FirmwareUpdate
{
    /// <summary>
    /// USB HID counterpart of DataSend. Sends queued frames as 65-byte output reports one at a
    /// time and waits for a checked reply, gathered from the input reports, before sending the
    /// next. Results are reported through static events.
    /// </summary>
    class UsbDataSend
    {
        public delegate void ErrEvents(string errNo);

        public delegate void RecEvents(byte[] data);

        /// <summary>
        /// Receives each complete reply that passed the header and checksum checks. Handlers run
        /// on the thread that raised the input report.
        /// </summary>
        public static event RecEvents DevRecData;

        /// <summary>
        /// Codes raised here: T0014 reply timeout, T0017 checksum mismatch.
        /// </summary>
        public static event ErrEvents DevRecErr;

        public static Thread UpdateSendThd = new Thread(Send);

        public static ConcurrentQueue<byte[]> DevFrameList = new ConcurrentQueue<byte[]>();

        private static UsbHidDevice device = null;

        /// <summary>
        /// Bytes of the current reply gathered from the input reports.
        /// </summary>
        private static List<byte> buffer = new List<byte>();

        /// <summary>
        /// Set by a checked reply; _resucc tells whether it was valid.
        /// </summary>
        private static AutoResetEvent receiveDone = new AutoResetEvent(false);
        private static bool _resucc = false;

        /// <summary>
        /// Thread body. Each frame gets one resend; if the second reply also fails, the rest of
        /// the queue is dropped so that later frames are not sent after a lost one.
        /// </summary>
        private static void Send()
        {
            try
            {
                while (true)
                {
                    if (DevFrameList.Count == 0)
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    DevFrameList.TryDequeue(out var data);
                    if (data == null) continue;
                    try
                    {
                        if (!SendFrame(data) && !SendFrame(data))
                        {
                            while (DevFrameList.TryDequeue(out _)) { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        while (DevFrameList.TryDequeue(out _)) { }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the frame as output reports (report id 0, then 64 bytes of the frame, the last
        /// zero padded) and waits up to 5 s for a checked reply.
        /// </summary>
        private static bool SendFrame(byte[] data)
        {
            lock (buffer)
            {
                buffer.Clear();
            }
            receiveDone.Reset();
            _resucc = false;
            for (int i = 0; i < data.Length; i += 64)
            {
                byte[] report = new byte[65];
                Array.Copy(data, i, report, 1, Math.Min(64, data.Length - i));
                device.Write(report);
            }
            if (!receiveDone.WaitOne(5000))
            {
                if (DevRecErr != null) DevRecErr("T0014");
                return false;
            }
            return _resucc;
        }

        /// <summary>
        /// Gathers input reports until header, count and checksum are in; the padding after the
        /// frame is ignored. A wrong header drops what was gathered.
        /// </summary>
        private static void Device_DataRecieved(object sender, DataRecievedEventArgs e)
        {
            byte[] recData;
            uint len;
            lock (buffer)
            {
                buffer.AddRange(e.data);
                if (buffer.Count < 24) return;
                byte[] frame = buffer.ToArray();
                if (Field(frame, 0) != 0x5aa65a65)
                {
                    buffer.Clear();
                    return;
                }
                len = Field(frame, 12);
                UInt32 reclen = 16 + len * 4 + 4;
                if (reclen > buffer.Count) return;
                recData = new byte[reclen];
                Array.Copy(frame, recData, reclen);
                buffer.Clear();
            }
            _resucc = DataSend.IsFrameIntegrity(recData, len);
            if (_resucc)
            {
                if (DevRecData != null) DevRecData(recData);
            }
            else
            {
                if (DevRecErr != null) DevRecErr("T0017");
            }
            receiveDone.Set();
        }

        /// <summary>
        /// A little-endian 4-byte field, read with DataSend's helpers.
        /// </summary>
        private static uint Field(byte[] frame, int startIndex)
        {
            return Convert.ToUInt32(DataSend.ByteArrToStr(DataSend.GetByteData(frame, startIndex, 4), 4), 16);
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
        /// Opens the board's HID interface and listens to its reports; false when no board is
        /// there.
        /// </summary>
        public static bool USBConnect()
        {
            device = UsbHidDevice.Open();
            if (device == null) return false;
            device.DataRecieved += Device_DataRecieved;
            return true;
        }

        public static void CloseUSB()
        {
            if (device == null) return;
            device.DataRecieved -= Device_DataRecieved;
            device.Close();
        }
    }
}
