/*
 * Runs a firmware update over a serial port from a WPF window. On load it reads or creates a
 * cached one-row table in Update.XML holding the port, baud rate and file path, then parses the
 * chosen .bin file into a product id, a note text ending in a delete flag, and the payload. OK
 * sends a status query on the saved port; if that port does not open, a background worker and a
 * timer try each system port in turn. Replies from DataSend.DevRecData drive the update: the first
 * reply builds the whole frame queue and sends its head, each later reply sends one more frame,
 * and a reply to an empty, already built queue means success. The flags _online, _stop, _num and
 * _addData are shared by the timer, the worker and the reply handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Forms;
using System.Threading;

namespace FirmwareUpdate
{
    public class UpdateFrm : FrmBase
    {
        /// <summary>
        /// Read from the first four bytes of the .bin file and passed into every frame that is
        /// built; it stays 0 until a file parses.
        /// </summary>
        uint proId = 0;
        public bool ExitApp { set; get; }
        System.Data.DataTable dt = null;    //本地缓存表
        System.Data.DataTable landt = null; //新语言xml文件表
        bool _del = false;  //是否删除数据
        byte[] _binData = null; //完整的文件数据
        string[] _portList = null;  //系统串口数据
        ManualResetEvent manualReset = new ManualResetEvent(false); //开启自动搜索串口和波特率线程事件
        /// <summary>
        /// Counts search attempts: the worker picks the port at _num modulo the port count, and the
        /// timer gives up once it reaches 10.
        /// </summary>
        int _num = 0;   //串口列表索引
        bool _stop = true;  //停止自动搜索
        Queue<byte[]> _tempList = new Queue<byte[]>();  //数据段发送队列
        /// <summary>
        /// True until the first reply has filled _tempList; after that, a reply that finds the
        /// queue empty means the update finished.
        /// </summary>
        bool _addData = true;   //是否可以初始化队列数据
        bool _online = false;   //设备是否在线
        string StartupPath = "";    //文件上传路径
        /// <summary>
        /// Payload block size; for example, a 2500-byte payload is sent as blocks of 1024, 1024 and
        /// 452 bytes.
        /// </summary>
        int sendDataLength = 1024;  //升级文件分帧长度
        public string portName = "";    //初始升级串口名
        public int brate = 0;           //初始升级串口波特率
        IdentifyEncoding identifyEncoding = new IdentifyEncoding();
        /// <summary>
        /// Loading runs inside the constructor, so the cache and the bin file are already read when
        /// the instance is returned.
        /// </summary>
        public UpdateFrm(Window win, string path) : base(win)
        {
            StartupPath = path;
            UpdateFrm_Load();
        }
        /// <summary>
        /// Replaces the global map that Global.GetText looks up; it is assigned only after the
        /// other constructor has finished loading.
        /// </summary>
        public UpdateFrm(Window win, string path, Dictionary<string, string> languageMap) : this(win, path)
        {
            Global._LanguageMap = languageMap;
        }
        private void UpdateFrm_Load()
        {
            #region
            try
            {
                //读取本地缓存
                string xmlpath = StartupPath + @"\Update.XML";
                // With no cache file, InitTable writes a default row first, so dt always has one
                // row to read below.
                if (!File.Exists(xmlpath))
                {
                    InitTable();
                }
                else
                {
                    System.Data.DataSet ds = new System.Data.DataSet();
                    ds.ReadXml(xmlpath);
                    // Only the first table is used, and all code reads and writes its first row.
                    dt = ds.Tables[0];
                }
                //初始化数据
                ReadBinMess();
                //初始化串口
                if (String.IsNullOrEmpty(portName) || portName.Trim().Length == 0)
                    portName = dt.Rows[0]["ports"].ToString();
                //初始化波特率
                if (brate <= 0)
                {
                    brate = 115200;
                    // TryParse writes 0 into brate when the text does not parse, overwriting the
                    // 115200 set just above; the next check restores it.
                    int.TryParse(dt.Rows[0]["brate"].ToString(), out brate);
                    if (brate == 0)
                        brate = 115200;
                }
                // Only the in-memory row changes here; the file is rewritten later by SetBinPath
                // or by the first device reply.
                dt.Rows[0]["ports"] = portName;
                dt.Rows[0]["brate"] = brate;
            }
            catch
            {
            }
            #endregion
            // Device events are subscribed in every constructor call, and Close removes them
            // again, so a closed dialog handles no more replies.
            DataSend.DevRecData += new DataSend.RecEvents(DevRecData);
            DataSend.DevOffLine += new DataSend.OffLine(DataSend_DevOffLine);
        }
        //读取bin文件并解析
        private void ReadBinMess()
        {
            #region
            // The file layout is a 4-byte product id, a 4-byte text length, the text, and then the
            // payload that is sent to the device.
            FileStream stream = null;
            try
            {
                string path = dt.Rows[0]["filepath"].ToString();
                string filename = dt.Rows[0]["filename"].ToString();
                // An empty path or name means no file has been chosen yet; returning here keeps
                // any previously loaded payload.
                if (path == "" || filename == "")
                    return;
                if (!File.Exists(path))
                    return;
                // The old payload is dropped first, so a file that fails to parse leaves nothing
                // for OK to send.
                _binData = null;
                //构建文件流
                stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                int filelength = (int)stream.Length;
                byte[] textlen = new byte[4];
                stream.Position = 4;
                stream.Read(textlen, 0, 4);
                int textleng = BitConverter.ToInt32(textlen, 0);
                // The text must fit after the 8-byte header, so its length may be at most file
                // length minus 8; a negative or larger value stops parsing and leaves _binData
                // null.
                if (textleng < 0 || textleng > filelength - 8)
                {
                    stream.Close();
                    return;
                }

                stream.Position = 8;
                byte[] textValue = new byte[textleng];
                stream.Read(textValue, 0, textleng);

                //增加解析文件的编码格式
                sbyte[] data = Array.ConvertAll(textValue, new Converter<byte, sbyte>(b => (sbyte)b));
                // The text encoding is detected from the bytes themselves, converted to sbyte
                // because GetEncodingName takes that type.
                string strEncoding = identifyEncoding.GetEncodingName(data);
                System.Text.Encoding e = System.Text.Encoding.GetEncoding(strEncoding);
                string strText = e.GetString(textValue).TrimEnd();
                if (strText != "")
                {
                    // The last character is the delete flag: T sets _del, and any other character
                    // clears it; empty text leaves _del unchanged.
                    string s = strText.Substring(strText.Length - 1, 1);
                    _del = s == "T";
                }
                // Only the one flag letter, T or F, is removed; the notes keep their own last
                // letters.
                UpdateText = strText.EndsWith("T") || strText.EndsWith("F") ? strText.Substring(0, strText.Length - 1) : strText;
                BinPathText = path;

                //是否设备专用,专用文件需要验证设备ID
                byte[] pid = new byte[4];
                stream.Position = 0;
                stream.Read(pid, 0, 4);
                proId = BitConverter.ToUInt32(pid, 0);

                //升级文件数据,剔除标识长度和标识
                stream.Position = 4;
                stream.Read(textlen, 0, 4);
                // Payload size is the file length minus the id, the length field and the text; for
                // example, a 10000-byte file with 200 bytes of text gives 9792 bytes, starting at
                // offset 208.
                int length = (int)stream.Length - textleng - 4 - 4;
                stream.Position = textleng + 4 + 4;
                byte[] bytes = new byte[length];
                byte[] buffer = new byte[1];
                int index = 0;
                // The payload is copied one byte per Read call until length reaches zero.
                while (length > 0)
                {
                    stream.Read(buffer, 0, 1);
                    bytes[index++] = buffer[0];
                    length--;
                }
                _binData = bytes;
                stream.Close();
            }
            catch
            {
            }
            finally
            {
                // A failed parse closes the file too, so it is not left locked.
                if (stream != null) stream.Close();
            }
            #endregion
        }
        //没存档打开app时初始化本地缓存
        private void InitTable()
        {
            #region
            // Builds the single default row used on first start: port COM1, 115200 baud, and no
            // file chosen.
            dt = new System.Data.DataTable();
            dt.Columns.Add("ports");
            dt.Columns.Add("brate");
            dt.Columns.Add("filename");
            dt.Columns.Add("filepath");
            System.Data.DataRow dr = dt.NewRow();
            dr["ports"] = "COM1";
            dr["brate"] = 115200;
            dr["filename"] = "";
            dr["filepath"] = "";
            dt.Rows.Add(dr);
            //构建XML文件
            String filepath = StartupPath + @"\Update.XML";
            System.Data.DataSet ds = new System.Data.DataSet();
            // A copy is added because a DataTable can belong to only one DataSet, so dt stays free
            // to be added again on later saves.
            ds.Tables.Add(dt.Copy());
            FileStream xmlstream = new FileStream(filepath, FileMode.Create);
            System.Xml.XmlTextWriter xmltext = new System.Xml.XmlTextWriter(xmlstream, System.Text.Encoding.GetEncoding("UTF-8"));
            xmltext.Formatting = System.Xml.Formatting.Indented;
            xmltext.Indentation = 6;
            xmltext.WriteStartDocument();
            ds.WriteXml(xmltext);
            xmltext.Close();
            xmlstream.Close();
            #endregion
        }
        private void BinPath_Click(object sender, EventArgs e)
        {
            SetBinPath();
        }
        /// <summary>
        /// Returns the chosen path, or "" when the dialog is cancelled or any step throws; in the
        /// error case the error is also shown to the user.
        /// </summary>
        public override string SetBinPath()
        {
            try
            {
                OpenFileDialog openFile = new OpenFileDialog();
                openFile.DefaultExt = "bin";
                openFile.Filter = "Files(*.bin)|*.bin";
                openFile.Multiselect = false;
                if (openFile.ShowDialog() == DialogResult.Cancel)
                    return "";
                string path = openFile.FileName;
                // ReadBinMess takes the path from this row, so the row must be updated before the
                // file is parsed.
                dt.Rows[0]["filepath"] = path;
                dt.Rows[0]["filename"] = openFile.SafeFileName;

                //读取并解析升级文件
                ReadBinMess();
                //重构本地缓存表
                String filepath = StartupPath + @"\Update.XML";
                System.Data.DataSet ds = new System.Data.DataSet();
                ds.Tables.Add(dt.Copy());
                FileStream stream = new FileStream(filepath, FileMode.Create);
                // The cache is written here as gb2312, while InitTable writes it as UTF-8; both
                // are read back through DataSet.ReadXml.
                System.Xml.XmlTextWriter xmltext = new System.Xml.XmlTextWriter(stream, System.Text.Encoding.GetEncoding("gb2312"));
                xmltext.Formatting = System.Xml.Formatting.Indented;
                xmltext.Indentation = 6;
                xmltext.WriteStartDocument();
                ds.WriteXml(xmltext);
                xmltext.Close();
                stream.Close();
                return path;
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return "";
            }
        }
        /// <summary>
        /// Starts an update: it needs a parsed payload and at least one system port, and asks for
        /// confirmation when the file's delete flag is set.
        /// </summary>
        public override void OK()
        {
            #region
            if (_binData == null)
            {
                ShowMessage(Global.GetText("T002", "读取升级文件失败！"), Global.GetText("T001", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            //获取可用串口号
            _portList = SerialPort.GetPortNames();
            if (_portList == null || _portList.Length == 0)
            {
                ShowMessage(Global.GetText("T004", "找不到串口！"), Global.GetText("T001", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            #region 封帧数据
            //是否删除数据
            if (_del)
            {
                if (ShowMessage(Global.GetText("T003", "升级固件后将删除硬件存档，是否继续？"), Global.GetText("T011", "提问"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }
            _tempList.Clear();
            //初始化进度条
            BarMaximum = _binData.Length + sendDataLength * 3;  //数据段长度+状态查询、总长度、删除指令长度
            BarValue = 0;
            _online = false;
            #endregion
            #region 开启发送线程 和 检查设备是否在线的线程
            // The send thread is started only when it does not exist yet, has never been started
            // or was ended by an earlier dialog's Close, so calling OK again reuses the thread
            // that is already running.
            if (DataSend.UpdateSendThd == null || (DataSend.UpdateSendThd.ThreadState & (ThreadState.Unstarted | ThreadState.Aborted | ThreadState.Stopped)) != 0)
            {
                DataSend.SendThreadStart();
                DataSend.UpdateSendThd.IsBackground = true;
            }
            // The timer drives further search attempts through Tm_Elapsed until a reply sets
            // _online or _stop.
            tm.Enabled = true;
            #endregion
            MessText += Global.GetText("T005", "正在发送升级请求。。。") + "\r\n\r\n";
            _stop = false;
            _num = 0;
            _addData = true;
            //先连接成功的串口发送状态查询请求
            bool result = false;
            #region 打开串口设备
            try
            {
                result = PortHelper.OpenComPort(portName, brate, 8);
            }
            catch { }
            #endregion
            if (result)
            {
                #region 查询状态
                // The status query is an Ask with AskId 0 under id 0x0100, the same frame that the
                // worker and DevRecData build.
                ushort deviceId = 0x0100;
                Ask ask = new Ask();
                ask.AskId = 0;
                byte[] data = BuildFrame.CommandFormat(proId, deviceId, ask);
                // Frames go to DataSend.DevFrameList, from which the send thread writes them out.
                DataSend.DevFrameList.Enqueue(data);
                #endregion
            }
            //异步开启自动搜索串口设备
            else
            {
                // RunWorkerAsync throws if the worker is already busy, so it is started only when
                // idle.
                if (!bworker.IsBusy)
                {
                    manualReset.Reset();
                    bworker.RunWorkerAsync();
                }
            }
            #endregion
        }
        #region 按键事件
        private void btn_Close_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Stops the timer, the send thread and the worker, and closes the port; it then ends the
        /// process unless ExitApp is set, in which case it raises OnFinished.
        /// </summary>
        public override void Close()
        {
            tm.Enabled = false;
            DataSend.DevRecData -= DevRecData;
            DataSend.DevOffLine -= DataSend_DevOffLine;
            DataSend.SendThreadClose();
            if (bworker.IsBusy)
                bworker.CancelAsync();
            PortHelper.CloseComPort();
            PortHelper.ComPort.Dispose();
            if(!ExitApp)
                System.Environment.Exit(0);
            else {
                OnFinished();
            }
        }

        #endregion
        //数据接收处理
        private void DevRecData(byte[] returndata)
        {
            #region
            // Work is queued to the window's dispatcher, so the flags, the queue and the UI
            // properties are changed only on the UI thread.
            window.Dispatcher.BeginInvoke(new MethodInvoker(() =>
            {
                // Any reply counts as the device being online and ends the port search, resetting
                // the attempt count.
                _online = true;
                _stop = true;
                _num = 0;
                if (_tempList.Count == 0)
                {
                    //应答查询和删除(删除时间较长，查询在此应答)
                    if (_addData)
                    {
                        //删除应答后将串口保存在本地
                        dt.Rows[0]["ports"] = PortHelper.ComPort.PortName;
                        String filepath = StartupPath + @"\Update.XML";
                        System.Data.DataSet ds = new System.Data.DataSet();
                        ds.Tables.Add(dt.Copy());
                        FileStream stream = new FileStream(filepath, FileMode.Create);
                        System.Xml.XmlTextWriter xmltext = new System.Xml.XmlTextWriter(stream, System.Text.Encoding.GetEncoding("gb2312"));
                        xmltext.Formatting = System.Xml.Formatting.Indented;
                        xmltext.Indentation = 6;
                        xmltext.WriteStartDocument();
                        ds.WriteXml(xmltext);
                        xmltext.Close();
                        stream.Close();
                        MessText += Global.GetText("T006", "收到硬件响应返回，固件更新开始。。。") + "\r\n\r\n";
                        _addData = false;

                        #region 组织剩下的所有数据
                        // This one-second pause runs on the UI thread, before the frame queue is
                        // built.
                        Thread.Sleep(1000);
                        //device ID and length data
                        ushort deviceId = 0x0100;
                        Ask ask = new Ask();
                        ask.AskId = 0;
                        byte[] sendData = BuildFrame.CommandFormat(proId, deviceId, ask);
                        _tempList.Enqueue(sendData);
                        DataLen dl = new DataLen();
                        dl.Len = (uint)_binData.Length;
                        // The length frame carries the full payload size, for example 2500.
                        sendData = BuildFrame.CommandFormat(proId, 0x0101, dl);
                        _tempList.Enqueue(sendData);
                        PresetDel del = new PresetDel();
                        del.Del = _del ? 1u : 0u;
                        sendData = BuildFrame.CommandFormat(proId, 0x0103, del);
                        _tempList.Enqueue(sendData);
                        //数据段
                        int n = _binData.Length / sendDataLength;
                        if (_binData.Length % sendDataLength != 0)
                            n++;
                        int countN = n;
                        int index = 0;
                        while (n > 0)
                        {
                            // Every block except the last one has full size, and the last takes
                            // what remains; countN - n numbers the blocks 0, 1, 2, and so on.
                            if (n > 1)
                            {
                                sendData = BuildFrame.BuildBlock(proId, 0x0102, _binData, index, sendDataLength, countN - n);
                                _tempList.Enqueue(sendData);
                            }
                            else if (n == 1)
                            {
                                sendData = BuildFrame.BuildBlock(proId, 0x0102, _binData, index, _binData.Length - index, countN - n);
                                _tempList.Enqueue(sendData);
                            }
                            // index moves a full block each pass; after the last block it may pass
                            // the end of the payload, but it is no longer used.
                            index += sendDataLength;
                            n--;
                        }
                        // A final status query with AskId 1 follows the data, so the device's
                        // answer to it arrives when the queue is empty.
                        ask = new Ask();
                        ask.AskId = 1;  //数据发送完毕询问状态
                        sendData = BuildFrame.CommandFormat(proId, deviceId, ask);
                        _tempList.Enqueue(sendData);
                        #endregion
                        #region 开始发送升级数据
                        // Only the head of the queue is sent now; each later reply releases the
                        // next frame, so sending keeps pace with the device's answers.
                        DataSend.DevFrameList.Enqueue(_tempList.Dequeue());
                        #endregion
                    }
                    //升级完成
                    else
                    {
                        // A reply with the queue empty after it was built means the final query
                        // was answered.
                        BarValue = BarMaximum;
                        MessText += Global.GetText("T007", "恭喜，固件升级成功，请重启设备！") + "\r\n\r\n";
                        PortHelper.CloseComPort();
                        PortHelper.ComPort.Dispose();
                        PortHelper.ComPort = null;
                    }
                }
                else
                {
                    // Each reply while frames remain moves the bar by one block size and sends
                    // exactly one more frame.
                    BarValue += sendDataLength;
                    DataSend.DevFrameList.Enqueue(_tempList.Dequeue());
                }
            }), null);
            #endregion
        }
        //自动搜索设备
        protected override void bworker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            #region
            // If a reply has already arrived, this attempt does nothing.
            if (_online)
                return;
            //如果回环没有链接成功就开启一个线程一直自动搜索回环所在的串口
            bool result = false;
            try
            {
                if (_portList.Length != 0)
                {
                    //以前存档的串口是否可用
                    PortHelper.CloseComPort();
                    PortHelper.ComPort.Dispose();
                    PortHelper.ComPort = null;
                    // Ports are tried in rotation; with three ports, _num values 0 to 4 pick
                    // indexes 0, 1, 2, 0, 1.
                    int cNum = _num % _portList.Length;
                    int bratereg = 115200;
                    // The baud rate comes from the cached row, not from the brate field, and falls
                    // back to 115200 when it is 0 or cannot be parsed.
                    int.TryParse(dt.Rows[0]["brate"].ToString(),out bratereg);
                    if (bratereg == 0)
                        bratereg = 115200;
                    result = PortHelper.OpenComPort(_portList[cNum], bratereg, 8);
                    // The count rises only after the open call returns, so an exception before it
                    // leaves _num unchanged and the same port is tried again.
                    _num++;
                }
            }
            catch { }
            if (result)
            {
                #region 获取状态数据
                ushort deviceId = 0x0100;
                Ask ask = new Ask();
                ask.AskId = 0;  //查询状态
                byte[] data = BuildFrame.CommandFormat(proId, deviceId, ask);
                DataSend.DevFrameList.Enqueue(data);
                #endregion
            }
            // The timer is switched off after each attempt; DataSend_DevOffLine turns it back on
            // while the device is not online, which drives the next attempt.
            tm.Enabled = false;
            #endregion
        }
        //自动搜索设备定时处理
        protected override void Tm_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            #region
            // Once a reply has arrived or the search was stopped, the timer turns itself off and
            // the count is reset.
            if (_online || _stop)
            {
                tm.Enabled = false;
                _num = 0;
            }
            //如果检查10次设备都不在线就取消升级
            else if (_num >= 10 && !_online)
            {
                _stop = true;
                _num = 0;
                if (bworker.IsBusy)
                {
                    bworker.CancelAsync();
                }
                MessText += Global.GetText("T008", "设备不在线，请重试！") + "\r\n\r\n";
                PortHelper.CloseComPort();
                PortHelper.ComPort.Dispose();
                PortHelper.ComPort = null;
            }
            else if (!bworker.IsBusy)
                bworker.RunWorkerAsync();
            #endregion
        }
        //设备离线事件
        private void DataSend_DevOffLine()
        {
            #region
            try
            {
                window.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                {
                    // An offline report after the device was online ends the search; before any
                    // reply it re-enables the timer, so the search goes on.
                    if (_online)
                    {
                        _stop = true;
                        _num = 0;
                        tm.Stop();
                        tm.Enabled = false;
                        if (bworker.IsBusy)
                            bworker.CancelAsync();
                    }
                    else
                        tm.Enabled = true;
                }), null);
            }
            catch { }
            #endregion
        }
    }
}
