/*
 * Runs the serial path end to end. Frames go into DataSend.DevFrameList, and the DataSend send
 * thread writes them to the COM port that PortHelper opens. Replies come back as DevRecData,
 * DevRecErr or DevOffLine events, which Replies records. DataSend's events, queue and thread are
 * static, so each test subscribes in the constructor, then unsubscribes, drains the queue and
 * closes the port in Dispose.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace FirmwareUpdate.Tests
{
    /// <summary>
    /// The serial link, DataSend over PortHelper, as UsbUpdateFrm "0" and UpdateFrm drive it,
    /// with the board at the other end of a pty pair.
    /// </summary>
    public class SerialTests : IDisposable
    {
        private readonly BoardLink link = BoardLink.Serial();
        private readonly Replies log = new Replies();

        public SerialTests()
        {
            DataSend.DevRecData += log.OnData;
            DataSend.DevRecErr += log.OnError;
            DataSend.DevOffLine += log.OnOffLine;
            // The send thread is static, so only the first instance starts it; making it a
            // background thread lets the process exit while it still runs.
            if ((DataSend.UpdateSendThd.ThreadState & ThreadState.Unstarted) != 0)
            {
                DataSend.SendThreadStart();
                DataSend.UpdateSendThd.IsBackground = true;
            }
            Assert.True(PortHelper.OpenComPort(link.HostPort, 115200, 8));
        }

        public void Dispose()
        {
            DataSend.DevRecData -= log.OnData;
            DataSend.DevRecErr -= log.OnError;
            DataSend.DevOffLine -= log.OnOffLine;
            while (DataSend.DevFrameList.TryDequeue(out _)) { }
            PortHelper.CloseComPort();
            link.Dispose();
        }

        [Fact]
        public void UpdateLandsTheImageOnTheBoard()
        {
            log.Update(DataSend.DevFrameList.Enqueue, link.Board, 0x0102, 1024);
        }

        [Fact]
        public void SendThreadStartLeavesARunningThreadAndRestartsAClosedOne()
        {
            // Starting a running thread must be harmless. Join shows that the closed thread ended,
            // and the next start must give a working one.
            DataSend.SendThreadStart();
            DataSend.SendThreadClose();
            Assert.True(DataSend.UpdateSendThd.Join(5000));
            DataSend.SendThreadStart();
            DataSend.UpdateSendThd.IsBackground = true;
            log.Send(DataSend.DevFrameList.Enqueue, BuildFrame.Broadcast(), 0x0003);
        }

        [Fact]
        public void ReplyAfterNoiseAndSplitInTwoIsStillRead()
        {
            // Three junk bytes first and a split after ten bytes make the reader skip the noise
            // and join two reads.
            link.Reply = answer => new byte[] { 1, 2, 3 }.Concat(answer).ToArray();
            link.SplitAt = 10;
            log.Send(DataSend.DevFrameList.Enqueue, BuildFrame.Broadcast(), 0x0003);
        }

        [Fact]
        public void PortThatDoesNotExistDoesNotOpen()
        {
            Assert.False(PortHelper.OpenComPort(link.HostPort + "-none", 115200, 8));
        }

        [Fact]
        public void SilentBoardGivesT0014OneResendThenOffLineWithTheQueueDropped()
        {
            // With no reply, the first frame gets T0014, is resent once and gets T0014 again. The
            // link then goes offline and the second frame is dropped unsent, so the board sees two
            // frames.
            link.Reply = answer => null;
            DataSend.DevFrameList.Enqueue(BuildFrame.Broadcast());
            DataSend.DevFrameList.Enqueue(BuildFrame.Broadcast());
            Replies.WaitFor(() => log.OffLine > 0, 15000);
            Assert.Equal(1, log.OffLine);
            Assert.Equal(new[] { "T0014", "T0014" }, log.Errors.ToArray());
            Assert.Empty(DataSend.DevFrameList);
            Assert.Equal(2, link.Board.Frames.Count);
        }

        [Fact]
        public void ReplyWithAWrongChecksumGivesT0017()
        {
            // A bad last byte gives T0017 on the send and on the resend, and nothing reaches
            // DevRecData.
            link.Reply = answer => { answer[answer.Length - 1] ^= 1; return answer; };
            DataSend.DevFrameList.Enqueue(BuildFrame.Broadcast());
            Replies.WaitFor(() => log.OffLine > 0, 15000);
            Assert.Equal(new[] { "T0017", "T0017" }, log.Errors.ToArray());
            Assert.Empty(log.Data);
        }

        [Fact]
        public void ReplyWithAWrongHeaderReachesNoDevRecData()
        {
            // With the fourth header byte changed, the reply is not read as a frame, so there is
            // no data and no error, only the offline event.
            link.Reply = answer => { answer[3] = 0x5B; return answer; };
            DataSend.DevFrameList.Enqueue(BuildFrame.Broadcast());
            Replies.WaitFor(() => log.OffLine > 0, 15000);
            Assert.Equal(1, log.OffLine);
            Assert.Empty(log.Data);
            Assert.Empty(log.Errors);
        }
    }
}
