/*
 * Runs the same queue-to-board checks over TCP and UDP. TcpSend and UdpSend take their addresses
 * and port from static fields, connect, and then start a send thread that drains DevFrameList and
 * reports replies through DevRecData and DevRecErr. Each class sets that static state in its
 * constructor and undoes it in Dispose, since xUnit builds a new instance for each test.
 */
using System;
using System.Linq;
using Xunit;

namespace FirmwareUpdate.Tests
{
    /// <summary>
    /// The TCP link as UsbUpdateFrm "5" drives it: the board listens on 127.0.0.2, TcpSend binds
    /// 127.0.0.1, the same port at both ends.
    /// </summary>
    public class TcpTests : IDisposable
    {
        private readonly BoardLink link = BoardLink.Tcp();
        private readonly Replies log = new Replies();

        public TcpTests()
        {
            TcpSend.DevRecData += log.OnData;
            TcpSend.DevRecErr += log.OnError;
            TcpSend.ip = "127.0.0.2";
            TcpSend.localIP = "127.0.0.1";
            TcpSend.portNo = link.PortNo;
            Assert.True(TcpSend.ConnectTCP());
            // isAppRunning is set before the thread starts because the thread ends once it is
            // false, as the restart test shows.
            TcpSend.isAppRunning = true;
            TcpSend.SendThreadStart();
            TcpSend.UpdateSendThd.IsBackground = true;
        }

        public void Dispose()
        {
            TcpSend.DevRecData -= log.OnData;
            TcpSend.DevRecErr -= log.OnError;
            while (TcpSend.DevFrameList.TryDequeue(out _)) { }
            TcpSend.CloseTCP();
            link.Dispose();
        }

        [Fact]
        public void UpdateLandsTheImageOnTheBoard()
        {
            log.Update(TcpSend.DevFrameList.Enqueue, link.Board, 0x0102, 1024);
        }

        [Fact]
        public void SendThreadStartLeavesARunningThreadAndRestartsAClosedOrEndedOne()
        {
            // Covers both ways the thread stops: SendThreadClose, and isAppRunning going false.
            // Each time, the Join shows the thread ended, and SendThreadStart must bring up a new
            // one.
            TcpSend.SendThreadStart();
            TcpSend.SendThreadClose();
            Assert.True(TcpSend.UpdateSendThd.Join(5000));
            TcpSend.SendThreadStart();
            TcpSend.isAppRunning = false;
            Assert.True(TcpSend.UpdateSendThd.Join(5000));
            TcpSend.isAppRunning = true;
            TcpSend.SendThreadStart();
            TcpSend.UpdateSendThd.IsBackground = true;
            log.Send(TcpSend.DevFrameList.Enqueue, BuildFrame.Broadcast(), 0x0003);
        }

        [Fact]
        public void ReplyAfterNoiseAndSplitInTwoIsStillRead()
        {
            link.Reply = answer => new byte[] { 1, 2, 3 }.Concat(answer).ToArray();
            link.SplitAt = 10;
            log.Send(TcpSend.DevFrameList.Enqueue, BuildFrame.Broadcast(), 0x0003);
        }

        [Fact]
        public void RestConnectTCPToABoardThatIsGoneReportsFalse()
        {
            // With the board gone, a reconnect attempt must return false.
            link.Dispose();
            Assert.False(TcpSend.RestConnectTCP());
        }

        [Fact]
        public void BoardThatResetsTheConnectionGivesT0013()
        {
            // The board resets the connection, so sending the broadcast must end in T0013 within
            // ten seconds.
            link.Reset();
            TcpSend.DevFrameList.Enqueue(BuildFrame.Broadcast());
            Replies.WaitFor(() => log.Errors.Contains("T0013"), 10000);
            Assert.Contains("T0013", log.Errors);
        }

        [Fact]
        public void SilentPeerGivesT0013AfterTheResends()
        {
            // With no reply, the frame is sent three times in all and then one T0013 is raised.
            link.Reply = answer => null;
            TcpSend.DevFrameList.Enqueue(BuildFrame.Broadcast());
            Replies.WaitFor(() => log.Errors.Count > 0, 10000);
            Assert.Equal(new[] { "T0013" }, log.Errors.ToArray());
            Assert.Equal(3, link.Board.Frames.Count);
        }
    }

    /// <summary>
    /// The UDP link as UsbUpdateFrm "3" drives it, with 256-byte blocks (0x0104).
    /// </summary>
    public class UdpTests : IDisposable
    {
        private readonly BoardLink link = BoardLink.Udp();
        private readonly Replies log = new Replies();

        public UdpTests()
        {
            UdpSend.DevRecData += log.OnData;
            UdpSend.DevRecErr += log.OnError;
            UdpSend.ip = "127.0.0.2";
            UdpSend.localIP = "127.0.0.1";
            UdpSend.portNo = link.PortNo;
            Assert.True(UdpSend.ConnectUDP());
            UdpSend.isAppRunning = true;
            UdpSend.SendThreadStart();
            UdpSend.UpdateSendThd.IsBackground = true;
        }

        public void Dispose()
        {
            UdpSend.DevRecData -= log.OnData;
            UdpSend.DevRecErr -= log.OnError;
            while (UdpSend.DevFrameList.TryDequeue(out _)) { }
            UdpSend.CloseUDP();
            link.Dispose();
        }

        [Fact]
        public void UpdateLandsTheImageOnTheBoard()
        {
            // UDP runs the update with function index 0x0104 and 256-byte blocks, instead of
            // 0x0102 and 1024.
            log.Update(UdpSend.DevFrameList.Enqueue, link.Board, 0x0104, 256);
        }

        [Fact]
        public void SilentPeerGivesT0013WithTheQueueDropped()
        {
            // As over TCP, there are three sends and one T0013, but here the second queued frame
            // is also dropped unsent.
            link.Reply = answer => null;
            UdpSend.DevFrameList.Enqueue(BuildFrame.Broadcast());
            UdpSend.DevFrameList.Enqueue(BuildFrame.Broadcast());
            Replies.WaitFor(() => log.Errors.Count > 0, 10000);
            Assert.Equal(new[] { "T0013" }, log.Errors.ToArray());
            Assert.Empty(UdpSend.DevFrameList);
            Assert.Equal(3, link.Board.Frames.Count);
        }
    }
}
