/*
 * Drives a firmware upgrade over one of four transports chosen by a code string: "0" a COM port,
 * "2" UsbDataSend, "5" TcpSend and "3" UdpSend. Loading reads the saved port and file settings
 * from Update.XML, creating the file if absent, and parses the selected image into a product id,
 * notes and firmware bytes. OK opens the link, queues a broadcast frame and arms the timer.
 * DevReadID then checks the product id in the reply and asks the device into upgrade mode, handing
 * later replies to DevRecData. DevRecData builds the whole frame queue on its first reply and
 * releases one frame per later reply, so each frame waits for the device's answer to the one
 * before. Close unhooks the handlers and shuts the link and the send thread.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text;
using System.Data;
using System.Xml;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace FirmwareUpdate
{
    /// <summary>
    /// One upgrade session; its fields are shared by OK, the reply handlers run through the window
    /// dispatcher, and the timer callback.
    /// </summary>
    public class UsbUpdateFrm : FrmBase
    {
        /// <summary>
        /// Product id from bytes 0-3 of the image; it goes into every command frame and is compared
        /// with the device's reply, except when it is 0xffffffff or 0xffffffcf.
        /// </summary>
        private uint proId;
        /// <summary>
        /// Single-row settings table with columns ports, brate, filename and filepath, mirrored to
        /// Update.XML.
        /// </summary>
        private DataTable dt = null;
        private DataTable landt = null;
        /// <summary>
        /// Set when the image notes end in T; OK then asks for confirmation, warning that the
        /// device's stored data will be deleted.
        /// </summary>
        private bool _del = false;
        /// <summary>
        /// Firmware payload without header or notes; each run pads a copy of it, and this array
        /// itself is not changed.
        /// </summary>
        private byte[] _binData = null;
        private string[] _portList = null;
        private  ManualResetEvent manualReset = new ManualResetEvent(false);
        /// <summary>
        /// Timer ticks without a device reply; Tm_Elapsed gives up once it reaches 10, and
        /// DevRecData resets it to 0.
        /// </summary>
        private int _num = 0;
        private bool _stop = true;
        /// <summary>
        /// Frames built for the current run but not yet handed to the transport; one is dequeued
        /// per device reply.
        /// </summary>
        private Queue<byte[]> _tempList = new Queue<byte[]>();
        /// <summary>
        /// True until DevRecData has built the frame queue; once false, an empty _tempList means
        /// every frame has been released.
        /// </summary>
        private bool _addData = true;
        /// <summary>
        /// Set by any reply in DevRecData; stops the timer's no-response countdown.
        /// </summary>
        private bool _online = false;
        private string StartupPath = "";
        /// <summary>
        /// Transport code; a value matching none of "0", "2", "3" or "5" opens nothing, and OK
        /// reports the device offline.
        /// </summary>
        private string _portType = "";

        public bool ExitApp { get; set; }
        public UsbUpdateFrm(System.Windows.Window win, string path, string portType)
            :base(win)
        {
            StartupPath = path;
            _portType = portType;
            // UDP blocks carry 256 data bytes and all other transports 1024; the same value is the
            // padding unit and the progress step.
            switch (portType)
            {
                case "3"://udp
                    sendDataLength = 256;
                    break;
                default:
                    sendDataLength = 1024;
                    break;
            }
            // Runs after the fields are set, since loading reads StartupPath.
            UpdateFrm_Load();
        }
        public UsbUpdateFrm(System.Windows.Window win, string path, string portType, Dictionary<String, String> languageMap)
            : this(win, path, portType)
        {
            // Set after the chained constructor has run, so the settings load happens before this
            // map is installed.
            Global._LanguageMap = languageMap;
        }

        private void UpdateFrm_Load()
        {
            try
            {
                // Settings live under the program path passed to the constructor.
                string XmlPath = StartupPath + "\\Update.XML";
                if (File.Exists(XmlPath) == false)
                {
                    //文件不存在，创建并初始化
                    InitTable();
                }
                else
                {
                    DataSet ds = new DataSet();
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // DTDs are refused and no external resolver is used while the settings XML is
                    // read.
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    using (XmlReader reader = XmlReader.Create(XmlPath, settings))
                    {
                        ds.ReadXml(reader);
                    }
                    // Only the first table is used; its first row holds all settings.
                    dt = ds.Tables[0];
                }
                // Any exception in this block is swallowed, leaving dt or _binData null; OK then
                // reports the image as unreadable, and SetBinPath shows the error.
                ReadBinMess();

            }
            catch
            {

            }
        }

        /// <summary>
        /// Image layout: bytes 0-3 product id, bytes 4-7 note length N (Int32), N bytes of notes,
        /// then the firmware. For example, a 2000-byte file with N = 100 yields 2000 - 100 - 8 =
        /// 1892 firmware bytes. Any failure while parsing leaves _binData null, so OK refuses to
        /// start.
        /// </summary>
        private void ReadBinMess()
        {
            //读取文件
            FileStream fs = null;
            try
            {
                // An empty path or name, as in the default row InitTable writes, means no image
                // has been chosen yet.
                string path = dt.Rows[0]["filepath"].ToString();
                string name = dt.Rows[0]["filename"].ToString();
                if (path == "" || name == "") return;
                if (!File.Exists(path)) return;
                // Cleared only after the early returns, so a missing file leaves any earlier image
                // in place.
                _binData = null;
                //获取文件长度
                fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                byte[] tlen = new byte[4];
                //读取备注长度
                fs.Position = 4;
                fs.Read(tlen, 0, 4);
                int infolen = BitConverter.ToInt32(tlen, 0);
                fs.Position = 8;
                byte[] info = new byte[infolen];
                //读取备注信息
                fs.Read(info, 0, infolen);
                //识别编码格式
                sbyte[] bytes = Array.ConvertAll<byte, sbyte>(info, b => (sbyte)b);
                String coding = identifyEncoding.GetEncodingName(bytes);
                // Notes the detector cannot classify are decoded as gb2312.
                if (coding == "OTHER")
                {
                    coding = "gb2312";
                }
                Encoding enc = Encoding.GetEncoding(coding);
                string message = enc.GetString(info).TrimEnd();
                // An empty note leaves _del as it was.
                if (message != "")
                {
                    //判断备注信息是否带T结尾，
                    String flag = message.Substring((message.Length - 1), 1);
                    if (flag == "T")
                        _del = true;
                    else
                        _del = false;
                }
                //去除T信息
                UpdateText = message.EndsWith("T") || message.EndsWith("F") ? message.Substring(0, message.Length - 1) : message;
                BinPathText = path;
                byte[] tid = new byte[4];
                fs.Position = 0;
                fs.Read(tid, 0, 4);
                proId = BitConverter.ToUInt32(tid, 0);
                //读取升级文件信息
                fs.Position = 4;
                fs.Read(tlen, 0, 4);
                int length = (int)fs.Length - infolen - 4 - 4;
                fs.Position = infolen + 8;
                byte[] bs = new byte[length];
                byte[] bt = new byte[1];
                int num = 0;
                // Copies the payload one byte at a time into a buffer sized from the file length.
                while (length > 0)
                {
                    fs.Read(bt, 0, 1);
                    bs[num++] = bt[0];
                    length--;
                }
                _binData = bs;
                fs.Close();

            }
            catch (Exception ex)
            {
                //读取bin文件失败
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // A failed parse closes the file too, so it is not left locked.
                if (fs != null) fs.Close();
            }
        }

        /// <summary>
        /// 初始表
        /// </summary>
        private  void InitTable()
        {
            //ports/brate/filename/filepath
            dt = new DataTable();
            // These column names must match the ones read back by ReadBinMess, OK and SetBinPath.
            dt.Columns.Add("ports");
            dt.Columns.Add("brate");
            dt.Columns.Add("filename");
            dt.Columns.Add("filepath");
            DataRow dr = dt.NewRow();
            // Defaults are COM1 at 115200 baud with no image, so ReadBinMess returns without
            // loading anything.
            dr["ports"] = "COM1";
            dr["brate"] = 115200;
            dr["filename"] = "";
            dr["filepath"] = "";
            dt.Rows.Add(dr);
            //保存信息到Update.XML文件
            string XmlPath = StartupPath + "\\Update.XML";
            DataSet ds = new DataSet();
            // A copy is stored because a DataTable can belong to only one DataSet, and dt may
            // already be in one.
            ds.Tables.Add(dt.Copy());

            FileStream fs = new FileStream(XmlPath, FileMode.Create);
            // Written as gb2312 with indented elements; SetBinPath writes the file the same way.
            XmlTextWriter writer = new XmlTextWriter(fs, Encoding.GetEncoding("gb2312"));
            writer.Formatting = Formatting.Indented;
            writer.Indentation = 6;
            writer.WriteStartDocument();
            ds.WriteXml(writer);
            writer.Close();
            fs.Close();

        }

        //选择固件
        public override string SetBinPath()
        {
            try
            {
                // Only a single .bin file can be picked; Cancel returns an empty string and
                // changes nothing.
                OpenFileDialog fd = new OpenFileDialog();
                fd.DefaultExt = "bin";
                fd.Filter = "Files(*.bin)|*.bin";
                fd.Multiselect = false;
                if (fd.ShowDialog() == DialogResult.Cancel) return "";
                string str = fd.FileName;
                dt.Rows[0]["filepath"] = str;
                dt.Rows[0]["filename"] = fd.SafeFileName;
                // The image is parsed before saving, and the chosen path is saved even if parsing
                // fails.
                ReadBinMess();

                string XmlPath = StartupPath + "\\Update.XML";
                DataSet ds = new DataSet();
                ds.Tables.Add(dt.Copy());

                FileStream fs = new FileStream(XmlPath, FileMode.Create);
                XmlTextWriter writer = new XmlTextWriter(fs, Encoding.GetEncoding("gb2312"));
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 6;
                writer.WriteStartDocument();
                ds.WriteXml(writer);
                writer.Close();
                fs.Close();
                // Returns the full path of the chosen file; any error is shown and yields an empty
                // string.
                return str;
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return "";
            }
        }

        //升级
        public override void OK()
        {
            #region 判断是否读取成功bin文件
            if (_binData == null)
            {
                ShowMessage(Global.GetText("T002", "读取升级文件失败！"), Global.GetText("T001", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            #endregion
            #region 获取串口列表
            _portList = SerialPort.GetPortNames();
            // Only the COM transport needs a local serial port; the other transports go on without
            // one.
            if (_portType == "0" && (_portList == null || _portList.Length == 0))
            {
                ShowMessage(Global.GetText("T004", "找不到串口！"), Global.GetText("T001", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            #endregion
            if (_del)
            {
                //删除记录
                if (ShowMessage(Global.GetText("T003", "升级固件后将删除硬件存档，是否继续？"), Global.GetText("T011", "提问"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            // Subscribers are notified before any connection is opened.
            if (ConnectClose != null)
            {
                ConnectClose();
            }
            #region 启动发送线程
            switch (_portType)
            {
                case "0":
                    // An empty or blank portName falls back to the saved port.
                    if(string.IsNullOrEmpty(portName) || portName.Trim().Length==0) portName = dt.Rows[0]["ports"].ToString();
                    if (brate <= 0)
                    {
                        brate = 115200;
                        // TryParse writes 0 on failure, so the next line restores 115200: a saved
                        // "abc" ends as 115200, a saved "9600" as 9600.
                        int.TryParse(dt.Rows[0]["brate"].ToString(), out brate);
                        if (brate == 0) brate = 115200;
                    }
                    // The chosen port and rate go back into dt; they reach Update.XML only when
                    // the file is next written.
                    dt.Rows[0]["ports"] = portName;
                    dt.Rows[0]["brate"] = brate;
                    // A background send thread does not keep the process alive after the window
                    // closes.
                    DataSend.SendThreadStart();
                    DataSend.UpdateSendThd.IsBackground = true;
                    break;
                case "2":
                    UsbDataSend.SendThreadStart();
                    UsbDataSend.UpdateSendThd.IsBackground = true;
                    break;
                case "5":
                    TcpSend.isAppRunning = true;
                    TcpSend.SendThreadStart();
                    TcpSend.UpdateSendThd.IsBackground = true;
                    break;
                case "3":
                    UdpSend.isAppRunning = true;
                    UdpSend.SendThreadStart();
                    UdpSend.UpdateSendThd.IsBackground = true;
                    break;
            }
            #endregion
            _tempList.Clear();
            // Three extra steps of sendDataLength cover the non-data frames: 2500 bytes at 1024
            // gives a maximum of 2500 + 3072 = 5572.
            BarMaximum = _binData.Length + sendDataLength * 3;
            BarValue = 0;
            // Reset so that the timer counts afresh and DevRecData builds a new frame queue.
            _online = false;
            MessText = MessText + Global.GetText("T005", "正在发送升级请求。。。") + "\r\n\r\n";
            _stop = false;
            _num = 0;
            _addData = true;

            bool isPortOpen = false;
            try
            {
                switch (_portType)
                {
                    case "0":
                        isPortOpen = PortHelper.OpenComPort(portName, brate, 8);
                        break;
                    case "2":
                        isPortOpen = UsbDataSend.USBConnect();
                        break;
                    case "5":
                        // Any existing socket is closed before connecting with the current ip,
                        // portNo and localIP.
                        if (TcpSend.socket != null) TcpSend.CloseTCP();
                        TcpSend.ip = ip;
                        TcpSend.portNo = portNo;
                        TcpSend.localIP = localIP;
                        isPortOpen = TcpSend.ConnectTCP();
                        break;
                    case "3":
                        if (UdpSend.socket != null) UdpSend.CloseUDP();
                        UdpSend.ip = ip;
                        UdpSend.portNo = portNo;
                        UdpSend.localIP = localIP;
                        isPortOpen = UdpSend.ConnectUDP();
                        break;
                }
                Console.WriteLine("_addData:" + _addData + System.AppDomain.GetCurrentThreadId());
            }
            catch (Exception ex)
            {
                writeErrorInfo(ex);
            }
            if (isPortOpen)
            {
                try
                {
                    Console.WriteLine("_addData:" + _addData + System.AppDomain.GetCurrentThreadId());
                    //检测设备是否能正常升级
                    byte[] frame = BuildFrame.Broadcast();
                    switch (_portType)
                    {
                        case "0":
                            // Removing both handlers first means a repeated OK starts again at the
                            // id check with exactly one handler attached, not duplicates.
                            DataSend.DevRecData -= DevRecData;
                            DataSend.DevRecData -= DevReadID;
                            DataSend.DevRecData += DevReadID;
                            // Unsubscribing before subscribing keeps a single error handler across
                            // repeated runs.
                            DataSend.DevRecErr -= this.DevRecDataErr;
                            DataSend.DevRecErr += this.DevRecDataErr;
                            DataSend.DevFrameList.Enqueue(frame);                            
                            break;
                        case "2":
                            UsbDataSend.DevRecData -= DevRecData;
                            UsbDataSend.DevRecData -= DevReadID;
                            UsbDataSend.DevRecData += DevReadID;
                            UsbDataSend.DevRecErr -= this.DevRecDataErr;
                            UsbDataSend.DevRecErr += this.DevRecDataErr;
                            UsbDataSend.DevFrameList.Enqueue(frame);
                            break;
                        case "5":
                            TcpSend.DevRecData -= DevRecData;
                            TcpSend.DevRecData -= DevReadID;
                            TcpSend.DevRecData += DevReadID;
                            TcpSend.DevRecErr -= this.DevRecDataErr;
                            TcpSend.DevRecErr += this.DevRecDataErr;
                            TcpSend.DevFrameList.Enqueue(frame);
                            break;
                        case "3":
                            UdpSend.DevRecData -= DevRecData;
                            UdpSend.DevRecData -= DevReadID;
                            UdpSend.DevRecData += DevReadID;
                            UdpSend.DevRecErr -= this.DevRecDataErr;
                            UdpSend.DevRecErr += this.DevRecDataErr;
                            UdpSend.DevFrameList.Enqueue(frame);
                            break;
                    }
                    // Starts the no-response countdown in Tm_Elapsed.
                    tm.Enabled = true;
                }
                catch (Exception ex)
                {
                    writeErrorInfo(ex);
                }
            }
            else
            {
                // Reached when the link fails to open or the transport code matches no case.
                MessText = MessText + Global.GetText("T008", "设备不在线，请重试！") + "\r\n\r\n";
            }
        }

        /// <summary>
        /// 检测设备是否能正常升级
        /// </summary>
        /// <param name="returndata"></param>
        private void DevReadID(byte[] returndata)
        {
            // The work is marshalled to the window's dispatcher, where MessText and the handler
            // subscriptions are changed.
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    //收到的数据为广播数据返回时，改变帧ID的传送再连接设备
                    BaseMode mode = new BaseMode();
                    BuildFrame.GetBaseMode(mode, returndata); // 数据解析
                    // Only a device-info reply (function index 3) is checked for the product id;
                    // any other reply goes straight on to the upgrade request.
                    if (mode.FunIndex == 3) //读设备信息
                    {
                        // An image id of 0xffffffff or 0xffffffcf matches any device.
                        if (mode.ProductID != proId && proId != 0xffffffff && proId != 0xffffffcf)
                        {
                            //产品Id不匹配，无法升级
                            MessText = MessText + Global.GetText("T013", "产品ID不匹配，无法升级") + "\r\n\r\n";
                            switch (_portType)
                            {
                                case "0":
                                    PortHelper.CloseComPort();
                                    // On a mismatch the link is closed, DevReadID stays
                                    // subscribed, and no upgrade frame is sent.
                                    PortHelper.ComPort.Dispose();
                                    break;
                                case "2":
                                    UsbDataSend.CloseUSB();
                                    break;
                                case "5":
                                    TcpSend.CloseTCP();
                                    break;
                                case "3":
                                    UdpSend.CloseUDP();
                                    break;
                            }
                            return;
                        }
                    }
                    // From here on, replies go to DevRecData instead of this method.
                    switch (_portType)
                    {
                        case "0":
                            DataSend.DevRecData -= DevReadID;
                            DataSend.DevRecData += DevRecData;
                            break;
                        case "2":
                            UsbDataSend.DevRecData -= DevReadID;
                            UsbDataSend.DevRecData += DevRecData;
                            break;
                        case "5":
                            TcpSend.DevRecData -= DevReadID;
                            TcpSend.DevRecData += DevRecData;
                            break;
                        case "3":
                            UdpSend.DevRecData -= DevReadID;
                            UdpSend.DevRecData += DevRecData;
                            break;
                    }
                    //开始发送升级请求帧
                    ushort frameID = 0x0100;
                    Ask ask = new Ask();
                    //设为升级模式
                    ask.AskId = 0x00000000;
                    // Frame id 0x0100 with AskId 0 asks the device to enter upgrade mode; its
                    // reply is the first one DevRecData sees.
                    byte[] sendFrame = BuildFrame.CommandFormat(proId, frameID, ask);
                    switch (_portType)
                    {
                        case "0":
                            DataSend.DevFrameList.Enqueue(sendFrame);
                            break;
                        case "2":
                            UsbDataSend.DevFrameList.Enqueue(sendFrame);
                            break;
                        case "5":
                            TcpSend.DevFrameList.Enqueue(sendFrame);
                            break;
                        case "3":
                            UdpSend.DevFrameList.Enqueue(sendFrame);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    writeErrorInfo(ex);
                }
            }));
        }
        
        
        /// <summary>
        /// Data bytes per block frame: the constructor replaces this with 256 for UDP or 1024
        /// otherwise.
        /// </summary>
        private int sendDataLength = 1024 ;//发送帧长
        /// <summary>
        /// The first reply, with _addData true and _tempList empty, builds the whole frame queue
        /// and sends its head. Each later reply advances the bar and sends the next frame. Once
        /// both this queue and the transport's queue are empty, the link is closed and success is
        /// reported.
        /// </summary>
        private void DevRecData(byte[] returndata)
        {
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Any reply counts as the device being online and restarts the timer count.
                _online = true;
                _stop = true;
                _num = 0;
                try
                {
                    
                    if (_tempList.Count == 0) 
                    {
                        Console.WriteLine("_addData:" + _addData + System.AppDomain.GetCurrentThreadId());

                        #region 把数据加入到发送队列
                        if (_addData)
                        {
                            MessText = MessText + Global.GetText("T006", "收到硬件响应返回，固件更新开始。。。") + "\r\n\r\n";
                            // Waits one second before checking the link.
                            Thread.Sleep(1000);
                            DateTime datetime = DateTime.Now;
                            //再次确认设备是否还在线
                            bool isConn = false;
                            // Polls for up to 7000 ms: a closed COM port is reopened, USB is
                            // reconnected on every pass, and TCP and UDP count as connected at
                            // once.
                            while (datetime.AddMilliseconds(7000) > DateTime.Now)
                            {
                                bool connected = false;
                                switch (_portType)
                                {
                                    case "0":
                                        connected = PortHelper.ComPort.IsOpen;
                                        if (!connected)
                                            connected = PortHelper.OpenComPort(portName, brate, 8);
                                        break;
                                    case "2":
                                        UsbDataSend.CloseUSB();
                                        connected = UsbDataSend.USBConnect();
                                        break;
                                    case "5": connected = true; break;
                                    case "3": connected = true; break;
                                }
                                if (connected)
                                {
                                    isConn = true;
                                    break;
                                }
                                Thread.Sleep(2);
                            }
                            // If no link came up, the run ends here with _addData still true, so a
                            // later reply tries the build again.
                            if (!isConn)
                            {
                                MessText = MessText + Global.GetText("T009", "无设备响应，升级失败！") + "\r\n\r\n";
                                _online = false;
                                return;
                            }
                            //开始发送设为升级状态命令，ID=0,设为升级模式
                            ushort frameID = 0x0100;
                            Ask ask = new Ask();
                            ask.AskId = 0x00000000;            //设为升级模式
                            byte[] sendFrame = BuildFrame.CommandFormat(proId, frameID, ask);
                            // Queued frames in order: the upgrade-mode command, the payload
                            // length, the data blocks, then the normal-mode command.
                            _tempList.Enqueue(sendFrame);
                            //发送升级部分的长度，用来确认数据帧的尾部
                            DataLen dlen = new DataLen();
                            // The length sent is the unpadded size, e.g. 2500, even though 3072
                            // bytes of blocks follow.
                            dlen.Len = (uint)_binData.Length;            //设置数据长度
                            sendFrame = BuildFrame.CommandFormat(proId, 0x0101, dlen);
                            _tempList.Enqueue(sendFrame);

                            #region 升级数据，数据长度只能为2的幂次
                            // Pads to a whole number of blocks with 0xff: 2500 bytes at 1024 gives
                            // n = (1024 - 452) % 1024 = 572 and 3072 bytes in all; an exact
                            // multiple gives n = 0.
                            int n = (sendDataLength - _binData.Length % sendDataLength) % sendDataLength;     //不足完整一帧的部分补0xff
                            List<byte> listData = _binData.ToList();
                            for (int i = 0; i < n; i++)
                            {
                                listData.Add(0xff);
                            }
                            byte[] paddedData = listData.ToArray();
                            int len = paddedData.Length;
                            // For example, 3072 / 1024 = 3 blocks.
                            int num = len / sendDataLength;        //发送帧数量
                            int sum = num;
                            int index = 0;
                            while (num > 0)
                            {
                                // UDP blocks use frame id 0x0104 and all others 0x0102; each block
                                // carries its byte offset and a 0-based sequence number, sum -
                                // num.
                                switch (_portType)
                                {
                                    case "3":
                                        //发送一帧256byte数据
                                        sendFrame = BuildFrame.BuildBlock(proId, 0x0104, paddedData, index, sendDataLength, sum - num);
                                        break;
                                    default:
                                        sendFrame = BuildFrame.BuildBlock(proId, 0x0102, paddedData, index, sendDataLength, sum - num);
                                        break;
                                }
                                _tempList.Enqueue(sendFrame);
                                // For example, the third block has offset 2048 and sequence number
                                // 2.
                                index = index + sendDataLength;
                                num--;
                            }
                            #endregion
                            //升级数据结束了，设为正常模式
                            ask = new Ask();
                            ask.AskId = 0x00000001;            //设置为正常模式
                            sendFrame = BuildFrame.CommandFormat(proId, frameID, ask);
                            _tempList.Enqueue(sendFrame);
                            // Only the head is sent now; each further frame waits for the device's
                            // reply to the previous one.
                            switch (_portType)
                            {
                                case "0":
                                    DataSend.DevFrameList.Enqueue(_tempList.Dequeue());
                                    break;
                                case "2":
                                    UsbDataSend.DevFrameList.Enqueue(_tempList.Dequeue());
                                    break;
                                case "5":
                                    TcpSend.DevFrameList.Enqueue(_tempList.Dequeue());
                                    break;
                                case "3":
                                    UdpSend.DevFrameList.Enqueue(_tempList.Dequeue());
                                    break;
                            }
                            // Marks the queue as built, so a reply that finds _tempList empty is
                            // taken as the end of the run.
                            _addData = false;
                        }
                        else
                        {
                            bool isOk = true;
                            switch (_portType)
                            {
                                case "0":
                                    // If the transport still holds frames, nothing is closed, and
                                    // success waits for a later reply.
                                    if (DataSend.DevFrameList.Count > 0) { isOk = false; break; }
                                    PortHelper.CloseComPort();
                                    PortHelper.ComPort.Dispose();
                                    break;
                                case "2":
                                    if (UsbDataSend.DevFrameList.Count > 0) { isOk = false; break; }
                                    UsbDataSend.CloseUSB();
                                    break;
                                case "5":
                                    if (TcpSend.DevFrameList.Count > 0) { isOk = false; break; }
                                    TcpSend.CloseTCP();
                                    break;
                                case "3":
                                    if (UdpSend.DevFrameList.Count > 0) { isOk = false; break; }
                                    UdpSend.CloseUDP();
                                    break;
                            }
                            if (isOk)
                            {
                                //发完了，判断是否成功了再结束
                                BarValue = BarMaximum;
                                MessText = MessText + Global.GetText("T007", "恭喜，固件升级成功，请重启设备！") + "\r\n\r\n";
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        // Each reply while frames remain adds one block's worth, whichever frame
                        // it answers.
                        BarValue += sendDataLength;
                        if (_tempList.Count != 0)
                        {
                            switch (_portType)
                            {
                                case "0":
                                    DataSend.DevFrameList.Enqueue(_tempList.Dequeue());
                                    break;
                                case "2":
                                    UsbDataSend.DevFrameList.Enqueue(_tempList.Dequeue());
                                    break;
                                case "5":
                                    TcpSend.DevFrameList.Enqueue(_tempList.Dequeue());
                                    break;
                                case "3":
                                    UdpSend.DevFrameList.Enqueue(_tempList.Dequeue());
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeErrorInfo(ex);
                }
            }));
        }

        private void DevRecDataErr(string errTextNo)
        {
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                // errTextNo is both the lookup key and, when that key has no translation, part of
                // the default message.
                MessText = MessText + Global.GetText(errTextNo, errTextNo + "升级失败，无法升级，请与工程师联系！") + "\r\n\r\n";
            }));
        }
        //关闭
        public override void Close()
        {
            try
            {
                // Handlers are removed first, then the send thread and the link are shut.
                switch (_portType)
                {
                    case "0":
                        DataSend.DevRecData -= DevReadID;
                        DataSend.DevRecData -= DevRecData;
                        DataSend.DevRecErr -= this.DevRecDataErr;
                        DataSend.SendThreadClose();
                        PortHelper.CloseComPort();
                        PortHelper.ComPort.Dispose();
                        break;
                    case "2":
                        UsbDataSend.DevRecData -= DevReadID;
                        UsbDataSend.DevRecData -= DevRecData;
                        UsbDataSend.DevRecErr -= this.DevRecDataErr;
                        UsbDataSend.SendThreadClose();
                        UsbDataSend.CloseUSB();
                        break;
                    case "5":
                        // isAppRunning is cleared and the thread made foreground before
                        // SendThreadClose, reversing what OK set up.
                        TcpSend.isAppRunning = false;
                        TcpSend.DevRecData -= DevReadID;
                        TcpSend.DevRecData -= DevRecData;
                        TcpSend.DevRecErr -= this.DevRecDataErr;
                        TcpSend.CloseTCP();
                        TcpSend.UpdateSendThd.IsBackground = false;
                        TcpSend.SendThreadClose();
                        break;
                    case "3":
                        UdpSend.isAppRunning = false;
                        UdpSend.DevRecData -= DevReadID;
                        UdpSend.DevRecData -= DevRecData;
                        UdpSend.DevRecErr -= this.DevRecDataErr;
                        UdpSend.CloseUDP();
                        UdpSend.UpdateSendThd.IsBackground = false;
                        UdpSend.SendThreadClose();
                        break;
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            // Runs even when shutdown threw, after the error has been printed.
            OnFinished();
        }

        /// <summary>
        /// Raised by OK before a link is opened; it stays null when nobody subscribes.
        /// </summary>
        public event MethodInvoker ConnectClose;
        /// <summary>
        /// Connection settings supplied by the caller: ip, portNo and localIP for TCP and UDP, and
        /// portName and brate for the COM port, where empty or non-positive values fall back to
        /// Update.XML.
        /// </summary>
        public  string ip = "";
        public int portNo = 0;
        public string localIP = "";
        public string portName = "";
        public int brate = 0;
        /// <summary>
        /// Detects the character set of the image notes in ReadBinMess.
        /// </summary>
        IdentifyEncoding identifyEncoding = new IdentifyEncoding();//编码检测类

        #region tm定时器
        /// <summary>
        /// Counts ticks until a reply arrives: ticks one to ten raise _num to 10, and the next tick
        /// without a reply shows the failure text and stops the timer. Any reply stops the timer on
        /// the following tick.
        /// </summary>
        protected override void Tm_Elapsed(object sender, ElapsedEventArgs e)
        {
            #region 数据发送确认
            if (_online)
            {
                //设备在线
                tm.Enabled = false;
            }
            else if (_num == 10 && !_online)
            {
                MessText = MessText + Global.GetText("T012", "设备无响应，请重试！") + "\r\n\r\n";
                tm.Enabled = false;
            }
            else
                _num++;
            #endregion
        }
        #endregion

        //错误日志记录
        void writeErrorInfo(Exception ex)
        {
            // OpenOrCreate followed by a seek to the end appends each entry to Exception.log under
            // the program path.
            using (System.IO.FileStream fs = new FileStream(
                StartupPath+"\\Exception.log", FileMode.OpenOrCreate))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    // The seek happens before the writer outputs anything, so each entry lands
                    // after the existing text.
                    fs.Seek(0, SeekOrigin.End);
                    sw.WriteLine("-------------------{0}--------------------",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    // Each entry is a timestamp line, then the declaring type and name of the
                    // throwing method, the message and the stack trace.
                    sw.WriteLine(ex.TargetSite.ReflectedType.ToString());
                    sw.WriteLine(ex.TargetSite.Name);
                    sw.WriteLine(ex.Message);
                    sw.WriteLine(ex.StackTrace);
                }
            }
        }

    }

    /// <summary>
    /// Exception for HID device errors; both factory methods prefix the text with "Msg:".
    /// </summary>
    public class HIDDeviceException : System.ApplicationException
    {
        public HIDDeviceException(string strMessage)
            : base(strMessage)
        {
            ;
        }

        static public HIDDeviceException GenerateWithWinError(string strMessage)
        {
            // Appends the last Win32 error code as eight hex digits, so code 5 appears as
            // 00000005.
            return (new HIDDeviceException(String.Format("Msg:{0} WinEr:{1:X8}", strMessage,
                System.Runtime.InteropServices.Marshal.GetLastWin32Error())));
        }

        static public HIDDeviceException GenerateError(string strMessage)
        {
            // Same message form, without an error code.
            return (new HIDDeviceException(String.Format("Msg:{0}", strMessage)));
        }
    }
}
