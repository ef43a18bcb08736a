// Stand-in for the board's USB HID interface: there is no USB here. It hands the frames of the
// output reports to a board stand-in (UpdateDevice) and raises its answers as input reports.
using System;
using System.Threading;

namespace FirmwareUpdate
{
    class UsbHidDevice
    {
        /// <summary>
        /// The board behind the interface; null when none is attached.
        /// </summary>
        public static UpdateDevice Board = null;

        /// <summary>
        /// An input report of 65 bytes, report id 0 first, raised off the writer's thread.
        /// </summary>
        public event EventHandler<DataRecievedEventArgs> DataRecieved;

        private readonly UpdateDevice board;
        private bool closed = false;

        private UsbHidDevice(UpdateDevice board)
        {
            this.board = board;
        }

        /// <summary>
        /// Null when no board is attached.
        /// </summary>
        public static UsbHidDevice Open()
        {
            return Board == null ? null : new UsbHidDevice(Board);
        }

        /// <summary>
        /// Takes a 65-byte output report: report id, then 64 bytes of frame.
        /// </summary>
        public void Write(byte[] report)
        {
            if (closed) throw HIDDeviceException.GenerateError("device closed");
            byte[] answer = board.Receive(report, 1, report.Length - 1);
            ThreadPool.QueueUserWorkItem(state =>
            {
                for (int i = 0; i < answer.Length; i += 64)
                {
                    byte[] input = new byte[65];
                    Array.Copy(answer, i, input, 1, Math.Min(64, answer.Length - i));
                    EventHandler<DataRecievedEventArgs> handler = DataRecieved;
                    if (handler != null && !closed) handler(this, new DataRecievedEventArgs(input));
                }
            });
        }

        public void Close()
        {
            closed = true;
        }
    }
}
