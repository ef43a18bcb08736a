using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FirmwareUpdate.Tests
{
    /// <summary>
    /// The board stand-in at the far end of a link (a socat pty pair, or a loopback socket on
    /// 127.0.0.2), answering on its own thread.
    /// </summary>
    class BoardLink : IDisposable
    {
        public readonly UpdateDevice Board = new UpdateDevice(0x12345678);
        /// <summary>Turns each answer into what is sent back; null sends nothing.</summary>
        public Func<byte[], byte[]> Reply = answer => answer;
        /// <summary>When above 0, the first SplitAt bytes of a reply go out alone, 50 ms ahead.</summary>
        public int SplitAt = 0;
        /// <summary>TCP only: drops the connection with a reset, then gives it 100 ms to arrive.</summary>
        public Action Reset;
        public string HostPort;
        public int PortNo;

        private Func<byte[], int> read;
        private Action<byte[]> write;
        private Action close;
        private volatile bool running = true;

        private void Start()
        {
            new Thread(() =>
            {
                byte[] buf = new byte[4096];
                try
                {
                    while (running)
                    {
                        int n = read(buf);
                        byte[] answer = Reply(Board.Receive(buf, 0, n));
                        if (answer != null && SplitAt > 0 && answer.Length > SplitAt)
                        {
                            write(answer.Take(SplitAt).ToArray());
                            Thread.Sleep(50);
                            answer = answer.Skip(SplitAt).ToArray();
                        }
                        if (answer != null && answer.Length > 0) write(answer);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public static BoardLink Serial()
        {
            BoardLink link = new BoardLink();
            string name = Path.Combine(Path.GetTempPath(), "fw" + Guid.NewGuid().ToString("N"));
            link.HostPort = name + "-host";
            Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + link.HostPort + " pty,raw,echo=0,link=" + name + "-board");
            for (int i = 0; i < 100 && !(File.Exists(link.HostPort) && File.Exists(name + "-board")); i++) Thread.Sleep(50);
            SerialPort port = new SerialPort(name + "-board", 115200) { ReadTimeout = 100 };
            port.Open();
            link.read = buf =>
            {
                try { return port.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { return 0; }
            };
            link.write = data => port.Write(data, 0, data.Length);
            link.close = () => { port.Close(); socat.Kill(); };
            link.Start();
            return link;
        }

        public static BoardLink Tcp()
        {
            BoardLink link = new BoardLink();
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            listener.Start();
            link.PortNo = ((IPEndPoint)listener.LocalEndpoint).Port;
            Socket client = null;
            link.read = buf =>
            {
                if (client == null) client = listener.AcceptSocket();
                return client.Poll(100000, SelectMode.SelectRead) ? client.Receive(buf) : 0;
            };
            link.write = data => client.Send(data);
            link.close = () => { listener.Stop(); if (client != null) client.Close(); };
            link.Reset = () =>
            {
                Replies.WaitFor(() => client != null, 2000);
                client.LingerState = new LingerOption(true, 0);
                client.Close();
                Thread.Sleep(100);
            };
            link.Start();
            return link;
        }

        public static BoardLink Udp()
        {
            BoardLink link = new BoardLink();
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            link.PortNo = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            IPEndPoint from = null;
            link.read = buf =>
            {
                if (!udp.Client.Poll(100000, SelectMode.SelectRead)) return 0;
                byte[] data = udp.Receive(ref from);
                data.CopyTo(buf, 0);
                return data.Length;
            };
            link.write = data => udp.Send(data, data.Length, from);
            link.close = () => udp.Close();
            link.Start();
            return link;
        }

        public void Dispose()
        {
            running = false;
            close();
        }
    }

    /// <summary>
    /// What a link's events report, attached by method group as the dialogs attach theirs.
    /// </summary>
    class Replies
    {
        public readonly BlockingCollection<byte[]> Data = new BlockingCollection<byte[]>();
        public readonly BlockingCollection<string> Errors = new BlockingCollection<string>();
        public int OffLine = 0;

        public void OnData(byte[] data) { Data.Add(data); }
        public void OnError(string errNo) { Errors.Add(errNo); }
        public void OnOffLine() { Interlocked.Increment(ref OffLine); }

        /// <summary>
        /// Waits until the condition holds or the time runs out.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end) Thread.Sleep(10);
        }

        /// <summary>
        /// Runs a whole update as UsbUpdateFrm does, each reply releasing the next frame: the
        /// device info request, upgrade mode, the length, the image padded with 0xFF to whole
        /// blocks, normal mode. The board must end up holding the image.
        /// </summary>
        public void Update(Action<byte[]> enqueue, UpdateDevice board, ushort blockFrameId, int blockSize)
        {
            const uint proId = 0x12345678;
            byte[] image = new byte[blockSize + 100];
            new Random(blockSize).NextBytes(image);
            byte[] padded = new byte[2 * blockSize];
            for (int i = 0; i < padded.Length; i++) padded[i] = i < image.Length ? image[i] : (byte)0xFF;

            enqueue(BuildFrame.Broadcast());
            BaseMode mode = new BaseMode();
            BuildFrame.GetBaseMode(mode, Next());
            Assert.Equal(board.ProductID, mode.ProductID);
            Assert.Equal(3, mode.FunIndex);

            Send(enqueue, BuildFrame.CommandFormat(proId, 0x0100, new Ask { AskId = 0 }), 0x0100);
            Assert.True(board.UpgradeMode);
            Send(enqueue, BuildFrame.CommandFormat(proId, 0x0101, new DataLen { Len = (uint)image.Length }), 0x0101);
            for (int block = 0; block < 2; block++)
                Send(enqueue, BuildFrame.BuildBlock(proId, blockFrameId, padded, block * blockSize, blockSize, block), blockFrameId);
            Send(enqueue, BuildFrame.CommandFormat(proId, 0x0100, new Ask { AskId = 1 }), 0x0100);
            Assert.False(board.UpgradeMode);
            Assert.Equal(image, board.Image());
            Assert.Empty(Errors);
        }

        /// <summary>
        /// Sends one frame and waits for the board's reply, which must echo its function index.
        /// </summary>
        public void Send(Action<byte[]> enqueue, byte[] frame, ushort frameId)
        {
            enqueue(frame);
            BaseMode mode = new BaseMode();
            BuildFrame.GetBaseMode(mode, Next());
            Assert.Equal(frameId, mode.FunIndex);
        }

        private byte[] Next()
        {
            byte[] reply;
            Assert.True(Data.TryTake(out reply, 8000), "no reply");
            return reply;
        }
    }
}
