/*
 * Base for firmware-update dialog logic: it holds display state (update text, message, bin path,
 * progress maximum and value) whose setters raise a matching parameterless event so a window can
 * refresh itself. It also owns a one-second timer and a cancellable background worker, whose
 * handlers subclasses override to do and report the work. Subclasses call OnFinished to raise
 * Finished.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;

using System.Timers;
using FirmwareUpdate;
using System.Windows.Forms;

namespace FirmwareUpdate
{
    public class FrmBase
    {
        #region 基础数据(Property)
        /// <summary>
        /// The WPF window passed to the constructor, kept for subclasses.
        /// </summary>
        protected Window window = null;

        /// <summary>
        /// Shaped like the Windows Forms MessageBox.Show call with optional title, buttons and
        /// icon, so a wrapper around it or a substitute can be assigned.
        /// </summary>
        public delegate DialogResult ShowMsgHandler(string content, string title = "", MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icons = MessageBoxIcon.None);
        /// <summary>
        /// 信息显示器委托
        /// </summary>
        public ShowMsgHandler ShowMessage = null;
        private string _updateText = "";
        public string UpdateText
        {
            get
            {
                return _updateText;
            }
            set
            {
                _updateText = value;
                // Every assignment raises the event, even when the value is unchanged; the null
                // check skips the call when nothing is subscribed.
                if (UpdateTextChanged != null)
                {
                    UpdateTextChanged();
                }
            }
        }
        private string _messText = "";
        /// <summary>
        /// 信息文本
        /// </summary>
        public string MessText
        {
            get
            {
                return _messText;
            }
            set
            {
                _messText = value;
                if (MessTextChanged != null)
                {
                    MessTextChanged();
                }
            }
        }
        private string _binPathText = "";
        public string BinPathText
        {
            get
            {
                return _binPathText;
            }
            set
            {
                _binPathText = value;
                if (BinPathTextChanged != null)
                {
                    BinPathTextChanged();
                }
            }
        }
        /// <summary>
        /// Together with BarValue this starts the bar empty: value 0 of maximum 10.
        /// </summary>
        private double _barMaximum = 10;
        public double BarMaximum
        {
            get
            {
                return _barMaximum;
            }
            set
            {
                _barMaximum = value;
                if (BarMaximumChanged != null)
                {
                    BarMaximumChanged();
                }
            }
        }
        private double _barValue = 0;
        public double BarValue
        {
            get
            {
                return _barValue;
            }
            set
            {
                _barValue = value;
                if (BarValueChanged != null)
                {
                    BarValueChanged();
                }
            }
        }

        public event Action UpdateTextChanged = null;
        public event Action MessTextChanged = null;
        public event Action BinPathTextChanged = null;
        public event Action BarMaximumChanged = null;
        public event Action BarValueChanged = null;

        public event Action Finished = null;

        /// <summary>
        /// The interval is in milliseconds, so Elapsed fires once a second once started; it runs on
        /// a thread-pool thread, so window controls must be updated through their dispatcher.
        /// </summary>
        protected System.Timers.Timer tm = new System.Timers.Timer(1000);
        protected BackgroundWorker bworker = new BackgroundWorker();
        #endregion

        /// <summary>
        /// Attaches the timer and worker handlers once, when the dialog is built.
        /// </summary>
        public FrmBase(Window win)
        {
            this.window = win;
            tm.Elapsed += new ElapsedEventHandler(Tm_Elapsed);
            // Without this, calling CancelAsync on the worker throws InvalidOperationException.
            this.bworker.WorkerSupportsCancellation = true;
            // The handler is the virtual method, so a subclass override is what runs after
            // RunWorkerAsync.
            this.bworker.DoWork += bworker_DoWork;
        }

        protected void OnFinished()
        {
            if(Finished != null)
            {
                Finished();
            }
        }
        #region 可改写功能
        public virtual void OK()
        {

        }

        /// <summary>
        /// The base returns an empty string; overrides supply the chosen path.
        /// </summary>
        public virtual string SetBinPath()
        {
            return "";
        }

        protected virtual void bworker_DoWork(object sender, DoWorkEventArgs e)
        {

        }

        /// <summary>
        /// 此方法要设置MessText、BarMaximum、BarValue属性，进度显示。
        /// </summary>
        protected virtual void Tm_Elapsed(object sender, ElapsedEventArgs e)
        {
        }

        public virtual void Close()
        {

        }
        #endregion
    }
}
