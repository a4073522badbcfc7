/*
 * Runs a window that drives a gateway over a serial port. The user opens a port, ticks command
 * boxes and fills in the fields those commands need; a click builds one NetData and hands it to
 * SerialNetSetHandler.Write on a background thread. A 50 ms timer passes bytes that have arrived
 * to the handler's Recv, and the answers it parses come back to Answer, which fills the fields and
 * pulses the handler's monitor. Raw frames in both directions reach the log box through
 * BeginInvoke. The handler only gets a port once one has opened, and errors from any thread are
 * queued and shown on the window's thread.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using com.fendador.entity;

namespace SerialTool
{
    /// <summary>
    /// The main window: opens the serial line to the gateway, shows the raw traffic, and reads
    /// and sets the gateway's parameters through SerialNetSetHandler.
    /// </summary>
    public class Tools : Form
    {
        /// <summary>
        /// Both rate boxes are filled from this list, but Items.AddRange copies the entries into
        /// each box, so removing 57600 from comboRate leaves comboBaud with all seven.
        /// </summary>
        private static readonly string[] Rates = new string[] { "2400", "4800", "9600", "19200", "38400", "57600", "115200" };
        /// <summary>
        /// The tests lock this object directly to hold Write back from its wait.
        /// </summary>
        internal SerialNetSetHandler handler;
        internal SerialPort port;
        internal ComboBox comboPort;
        internal ComboBox comboBaud;
        internal Button buttonOpen;
        internal TextBox textId;
        internal TextBox textGateway;
        internal TextBox textMask;
        internal TextBox textMac;
        internal TextBox textLocalIp;
        internal TextBox textLocalPort;
        internal TextBox textRemoteIp;
        internal TextBox textRemotePort;
        internal ComboBox comboRate;
        internal TextBox textWorkMode;
        internal TextBox textSerialType;
        internal CheckBox[] checks;
        internal Button buttonSend;
        internal TextBox textLog;
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// Messages not yet acknowledged. The head stays in the queue while its box is on screen,
        /// which is how Err tells that a box is already up.
        /// </summary>
        private readonly System.Collections.Generic.Queue<string> errors = new System.Collections.Generic.Queue<string>();

        public Tools()
        {
            this.InitializeComponent();
            this.handler = new SerialNetSetHandler(this);
            this.handler.Handler = new SerialNetSetHandler.BizHanlder(this.Answer);
            // The first word of each log line gives the direction: 收 for bytes read, 发 for bytes
            // written.
            this.handler.OrigRHandler = (msg, offset, length) => this.Log("收", msg, offset, length);
            this.handler.OrigWHandler = (msg, offset, length) => this.Log("发", msg, offset, length);
        }

        /// <summary>
        /// Shows an error. Write calls it from its background thread, so the box is shown on the
        /// window's thread; MessageBoxEx keeps one box live at a time, so errors wait their turn.
        /// </summary>
        public void Err(string message)
        {
            if (this.InvokeRequired)
            {
                // Off the window's thread, the call posts itself and returns at once, so a
                // background caller never waits for the box to close.
                this.BeginInvoke(new Action<string>(this.Err), message);
                return;
            }
            this.errors.Enqueue(message);
            // A count above one means an earlier call is still inside the loop below with its box
            // open, and this message arrived through the message loop that runs while the box is
            // up. Example: A is shown; B arrives, so the count is 2 and this call returns; A
            // closes and is dequeued, and the same loop then shows B.
            if (this.errors.Count > 1)
            {
                return;
            }
            while (this.errors.Count > 0)
            {
                MessageBoxEx.Show(this.errors.Peek(), "提示", MessageBoxEx.MyButtons.OK);
                // Dequeued only after Show returns, so the count stays above zero for as long as
                // the box is open.
                this.errors.Dequeue();
            }
        }

        private void buttonOpen_Click(object sender, EventArgs e)
        {
            // The same button closes an open port.
            if (this.port != null && this.port.IsOpen)
            {
                this.port.Close();
                this.buttonOpen.Text = "打开串口";
                return;
            }
            try
            {
                // Baud text that is not a number throws here and is reported the same way as a
                // port that fails to open.
                this.port = new SerialPort(this.comboPort.Text, int.Parse(this.comboBaud.Text));
                this.port.Open();
            }
            catch (Exception ex)
            {
                this.Err(ex.Message);
                return;
            }
            // The handler gets the port only after Open succeeds, so a failed open leaves it with
            // whatever port it had before.
            this.handler.SerialPort = this.port;
            this.handler.Clear();
            this.buttonOpen.Text = "关闭串口";
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Mono never raises DataReceived, so the timer hands Recv what has arrived.
            try
            {
                if (this.port != null && this.port.IsOpen && this.port.BytesToRead > 0)
                {
                    this.handler.Recv(this.port, null);
                }
            }
            catch (System.IO.IOException ex)
            {
                // The line is gone, e.g. the device went away: close the port, then say why.
                this.buttonOpen.PerformClick();
                this.Err(ex.Message);
            }
        }

        private void buttonSend_Click(object sender, EventArgs e)
        {
            // The command word starts at zero and each ticked box ORs in its bit from its Tag; for
            // example, boxes 1 and 3 give 1<<23 | 1<<21.
            NetData data = new NetData();
            try
            {
                foreach (CheckBox check in this.checks)
                {
                    if (check.Checked)
                    {
                        data.code |= (int)check.Tag;
                    }
                }
                // Only the fields of ticked commands are parsed, so an empty box belonging to an
                // unticked command is never checked; reading parameters (bit 21) or the work mode
                // (bit 15) needs no field.
                if ((data.code & (1 << 24)) > 0)
                {
                    data.deviceid = Parse(this.textId, long.Parse);
                }
                if ((data.code & (1 << 23)) > 0)
                {
                    data.gateWay = Parse(this.textGateway, IPAddress.Parse);
                    data.mask = Parse(this.textMask, IPAddress.Parse);
                    data.mac = Parse(this.textMac, text =>
                    {
                        // Split accepts either '-' or ':' between parts, so both 00-11-22-33-44-55
                        // (the form Answer writes) and 0a:0d:11:13:fe:ff parse. A part that is
                        // empty or not hex throws, and any count other than six parts is refused.
                        byte[] mac = Array.ConvertAll(text.Split('-', ':'), part => Convert.ToByte(part, 16));
                        return mac.Length == 6 ? mac : throw new FormatException();
                    });
                    data.localAddr = Parse(this.textLocalIp, IPAddress.Parse);
                    data.localPort = Parse(this.textLocalPort, ushort.Parse);
                }
                if ((data.code & (1 << 22)) > 0)
                {
                    data.remoteAddr = Parse(this.textRemoteIp, IPAddress.Parse);
                    data.remotePort = Parse(this.textRemotePort, ushort.Parse);
                }
                if ((data.code & (1 << 20)) > 0)
                {
                    // comboRate is a drop-down list, so its text is one of the offered rates.
                    data.rate = Parse(this.comboRate, int.Parse);
                }
                if ((data.code & (1 << 14)) > 0)
                {
                    data.workMode = Parse(this.textWorkMode, byte.Parse);
                    data.serialType = Parse(this.textSerialType, byte.Parse);
                }
            }
            catch (FormatException ex)
            {
                // Nothing has been sent yet: one field that fails to parse stops the whole
                // command.
                this.Err(ex.Message);
                return;
            }
            // Write waits up to 5 s for each answer, so it runs off the window's thread, one at a time.
            this.buttonSend.Enabled = false;
            // data is complete before the thread starts, and the thread only reads it.
            Thread thread = new Thread(() =>
            {
                try
                {
                    this.handler.Write(data);
                }
                catch (Exception ex)
                {
                    this.Err(ex.Message);
                }
                // The button is re-enabled through BeginInvoke because this runs on the background
                // thread; it is reached after both success and failure.
                this.BeginInvoke(new Action(() => this.buttonSend.Enabled = true));
            });
            // As a background thread it does not keep the process running if the window closes
            // while Write is still waiting.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Parses the trimmed text of a box and turns any failure, including an OverflowException
        /// such as 65536 for a ushort port, into a FormatException.
        /// </summary>
        private static T Parse<T>(Control box, Func<string, T> parse)
        {
            try
            {
                return parse(box.Text.Trim());
            }
            catch (Exception)
            {
                // The message is built from the box's Tag, the label text that Add stored; for
                // example, an empty remote IP gives 远程IP格式错误.
                throw new FormatException(box.Tag + "格式错误");
            }
        }

        private void Answer(NetData data)
        {
            // Code 3 carries the full parameter set and code 6 the work mode and serial type; any
            // other code fills nothing but still reaches the pulse below.
            if (data.code == 3)
            {
                this.textGateway.Text = data.gateWay.ToString();
                this.textMask.Text = data.mask.ToString();
                // BitConverter writes the MAC as upper-case hex joined by dashes, a form the MAC
                // parser in buttonSend_Click accepts back.
                this.textMac.Text = BitConverter.ToString(data.mac);
                this.textLocalIp.Text = data.localAddr.ToString();
                this.textLocalPort.Text = data.localPort.ToString();
                this.textRemoteIp.Text = data.remoteAddr.ToString();
                this.textRemotePort.Text = data.remotePort.ToString();
                this.textId.Text = data.deviceid.ToString();
            }
            else if (data.code == 6)
            {
                this.textWorkMode.Text = data.workMode.ToString();
                this.textSerialType.Text = data.serialType.ToString();
            }
            // Write waits on the handler for each answer.
            lock (this.handler)
            {
                // Monitor.Pulse throws unless the caller holds the lock, hence the lock block.
                Monitor.Pulse(this.handler);
            }
        }

        private void Log(string direction, byte[] msg, int offset, int length)
        {
            // BitConverter joins the bytes with dashes and these become spaces, giving lines such
            // as 53 45 54 3A.
            string line = direction + ": " + BitConverter.ToString(msg, offset, length).Replace('-', ' ') + "\r\n";
            // The append is posted rather than called, so it works from whichever thread the
            // handler logs on and never blocks that thread.
            this.BeginInvoke(new Action<string>(this.textLog.AppendText), line);
        }

        /// <summary>
        /// Places a label with its box 70 px to the right, the label 3 px lower so its text lines
        /// up with the box. The label text is stored in the box's Tag for Parse's error message,
        /// and the box is returned so the caller can keep it in a field.
        /// </summary>
        private T Add<T>(string text, int x, int y, T box) where T : Control
        {
            Label label = new Label();
            label.AutoSize = true;
            label.Location = new Point(x, y + 3);
            label.Text = text;
            box.Location = new Point(x + 70, y);
            box.Size = new Size(130, 21);
            box.Tag = text;
            this.Controls.Add(label);
            this.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// DropDownList lets only the listed rates be chosen; the box starts on the given rate.
        /// </summary>
        private static ComboBox RateBox(string rate)
        {
            ComboBox box = new ComboBox();
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.Items.AddRange(Rates);
            box.SelectedItem = rate;
            return box;
        }

        /// <summary>
        /// Builds the window in code, including the check boxes tagged with their command bits and
        /// the 50 ms timer that feeds Recv; when the window closes, that timer is stopped before
        /// the port is closed.
        /// </summary>
        private void InitializeComponent()
        {
            // The port box lists the PC's ports and also takes a typed path, such as a pseudo-terminal's.
            this.comboPort = this.Add("串口", 12, 12, new ComboBox());
            this.comboPort.Items.AddRange(SerialPort.GetPortNames());
            this.comboBaud = this.Add("波特率", 230, 12, RateBox("9600"));
            this.buttonOpen = new Button();
            this.buttonOpen.Location = new Point(450, 10);
            this.buttonOpen.Size = new Size(100, 25);
            this.buttonOpen.Text = "打开串口";
            this.buttonOpen.Click += new EventHandler(this.buttonOpen_Click);
            this.textId = this.Add("网关编号", 12, 45, new TextBox());
            this.textGateway = this.Add("默认网关", 12, 73, new TextBox());
            this.textMask = this.Add("子网掩码", 12, 101, new TextBox());
            this.textMac = this.Add("MAC地址", 12, 129, new TextBox());
            this.textLocalIp = this.Add("本地IP", 12, 157, new TextBox());
            this.textLocalPort = this.Add("本地端口", 12, 185, new TextBox());
            this.textRemoteIp = this.Add("远程IP", 230, 45, new TextBox());
            this.textRemotePort = this.Add("远程端口", 230, 73, new TextBox());
            this.comboRate = this.Add("网关波特率", 230, 101, RateBox("9600"));
            // Write sends the gateway's rate as the halvings of rate/2400, which give 57600 the code of 38400.
            this.comboRate.Items.Remove("57600");
            this.textWorkMode = this.Add("工作模式", 230, 129, new TextBox());
            this.textSerialType = this.Add("串口类型", 230, 157, new TextBox());
            // One box per command bit of NetData.code, in the order Write sends them.
            string[] names = new string[] { "设置网关编号", "设置本地网络", "设置远程网络", "读取参数", "设置波特率", "读取工作模式", "设置工作模式" };
            int[] bits = new int[] { 24, 23, 22, 21, 20, 15, 14 };
            this.checks = new CheckBox[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                this.checks[i] = new CheckBox();
                this.checks[i].AutoSize = true;
                this.checks[i].Location = new Point(450, 45 + 24 * i);
                this.checks[i].Tag = 1 << bits[i];
                this.checks[i].Text = names[i];
                this.Controls.Add(this.checks[i]);
            }
            this.buttonSend = new Button();
            this.buttonSend.Location = new Point(450, 215);
            this.buttonSend.Size = new Size(100, 25);
            this.buttonSend.Text = "执 行";
            this.buttonSend.Click += new EventHandler(this.buttonSend_Click);
            this.textLog = new TextBox();
            this.textLog.Location = new Point(12, 250);
            this.textLog.Multiline = true;
            this.textLog.ReadOnly = true;
            this.textLog.ScrollBars = ScrollBars.Vertical;
            this.textLog.Size = new Size(538, 150);
            this.timer = new System.Windows.Forms.Timer();
            this.timer.Interval = 50;
            this.timer.Tick += new EventHandler(this.timer_Tick);
            this.timer.Start();
            this.ClientSize = new Size(565, 412);
            this.Controls.Add(this.buttonOpen);
            this.Controls.Add(this.buttonSend);
            this.Controls.Add(this.textLog);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Text = "串口网关配置";
            this.FormClosed += (sender, e) =>
            {
                this.timer.Stop();
                if (this.port != null)
                {
                    this.port.Close();
                }
            };
        }
    }
}
