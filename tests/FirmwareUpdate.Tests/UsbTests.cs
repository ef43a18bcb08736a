/*
 * Drives UsbDataSend against UsbHidDevice.Board, an UpdateDevice whose Frames the tests check,
 * through a full update, a frame the board rejects, and a connect with no board. There is no
 * shared fixture, so each test sets the static Board, connects and starts the send thread itself.
 * In finally it unsubscribes, closes USB and clears Board for the next test.
 */
using Xunit;

namespace FirmwareUpdate.Tests
{
    /// <summary>
    /// The USB HID link as UsbUpdateFrm "2" drives it, with the board behind the HID stand-in.
    /// </summary>
    public class UsbTests
    {
        [Fact]
        public void UpdateLandsTheImageOnTheBoard()
        {
            Replies log = new Replies();
            UsbHidDevice.Board = new UpdateDevice(0x12345678);
            UsbDataSend.DevRecData += log.OnData;
            UsbDataSend.DevRecErr += log.OnError;
            try
            {
                Assert.True(UsbDataSend.USBConnect());
                UsbDataSend.SendThreadStart();
                UsbDataSend.UpdateSendThd.IsBackground = true;
                log.Update(UsbDataSend.DevFrameList.Enqueue, UsbHidDevice.Board, 0x0102, 1024);
            }
            finally
            {
                UsbDataSend.DevRecData -= log.OnData;
                UsbDataSend.DevRecErr -= log.OnError;
                UsbDataSend.CloseUSB();
                UsbHidDevice.Board = null;
            }
        }

        [Fact]
        public void FrameTheBoardRejectsGivesT0014OneResendThenTheQueueDropped()
        {
            Replies log = new Replies();
            UsbHidDevice.Board = new UpdateDevice(0x12345678);
            UsbDataSend.DevRecErr += log.OnError;
            try
            {
                Assert.True(UsbDataSend.USBConnect());
                UsbDataSend.SendThreadStart();
                UsbDataSend.UpdateSendThd.IsBackground = true;
                byte[] frame = BuildFrame.Broadcast();
                // Flipping the last byte makes the board reject the frame. It is sent twice and
                // raises T0014 each time, then the queue is dropped along with the good broadcast,
                // so the board records no frames.
                frame[frame.Length - 1] ^= 1;
                UsbDataSend.DevFrameList.Enqueue(frame);
                UsbDataSend.DevFrameList.Enqueue(BuildFrame.Broadcast());
                Replies.WaitFor(() => log.Errors.Count > 1, 15000);
                // Half a second more lets any late third error or frame show up before the counts
                // are checked.
                System.Threading.Thread.Sleep(500);
                Assert.Equal(new[] { "T0014", "T0014" }, log.Errors.ToArray());
                Assert.Empty(UsbDataSend.DevFrameList);
                Assert.Empty(UsbHidDevice.Board.Frames);
            }
            finally
            {
                UsbDataSend.DevRecErr -= log.OnError;
                UsbDataSend.CloseUSB();
                UsbHidDevice.Board = null;
            }
        }

        [Fact]
        public void NoBoardGivesNoConnection()
        {
            UsbHidDevice.Board = null;
            Assert.False(UsbDataSend.USBConnect());
        }
    }
}
