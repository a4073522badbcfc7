/*
 * Shows a borderless modal dialog with a title, a message and one or two buttons, plus a number
 * box when the static model flag is 1. Show builds a new form, and the constructor copies its
 * controls into static fields so that the static Show and the click handlers can reach them. Each
 * button handler stores its answer in a static result and disposes the form, which closes it. Show
 * then resets model to 0 and returns that answer. The typed number is filtered as it changes and
 * is written back to the static weight only when confirmed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
namespace SerialTool
{
    public class MessageBoxEx : Form
    {
        /// <summary>
        /// This is the answer Show returns. Show presets it to No, and the button or close label
        /// that is clicked overwrites it.
        /// </summary>
        private static DialogResult CYReturnButton;
        /// <summary>
        /// Holds the form created by the latest Show call. Every handler disposes the form through
        /// this field.
        /// </summary>
        private static MessageBoxEx messageBoxEx;
        /// <summary>
        /// A value of 1 shows the number box for the next Show call only, because Show sets it back
        /// to 0 after the dialog closes. Callers must set it before each call.
        /// </summary>
        public static int model = 0;
        /// <summary>
        /// Fills the number box when Show opens in number mode and receives the confirmed value. It
        /// is kept across calls, so a cancelled box leaves the previous value in place.
        /// </summary>
        public static string weight = "";
        [DllImport("user32.dll", EntryPoint="SendMessage", CharSet=CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint="ReleaseCapture", CharSet=CharSet.Unicode)]
        public static extern bool ReleaseCapture();
        /// <summary>
        /// These four fields point at the controls of the instance built last. The constructor sets
        /// them, so Show must use them right after it creates the form.
        /// </summary>
        private static Label label_context_copy;
        private static Label label1_copy;
        private static Button button2_copy;
        private static TextBox textBox_copy;
        public enum MyButtons
        {
            AbortRetryIgnore,
            OK,
            OKCancel,
            RetryCancel,
            YesNo,
            YesNoCancel
        }
        public struct POINTAPI
        {
            public int x;
            public int y;
        }
        public struct MINMAXINFO
        {
            public MessageBoxEx.POINTAPI ptReserved;
            public MessageBoxEx.POINTAPI ptMaxSize;
            public MessageBoxEx.POINTAPI ptMaxPosition;
            public MessageBoxEx.POINTAPI ptMinTrackSize;
            public MessageBoxEx.POINTAPI ptMaxTrackSize;
        }
        private IContainer components = null;
        private const long WM_GETMINMAXINFO = 36L;
        private Button button2;
        private Button button1;
        private Label label_context;
        private Panel panel1;
        private Label label2;
        private Label label1;
        private Panel panel2;
        private Panel panel3;
        private Panel panel4;
        private TextBox textBox1;
        public MessageBoxEx()
        {
            this.InitializeComponent();
            MessageBoxEx.label_context_copy = this.label_context;
            MessageBoxEx.label1_copy = this.label1;
            MessageBoxEx.button2_copy = this.button2;
            MessageBoxEx.textBox_copy = this.textBox1;
            MessageBoxEx.textBox_copy.TextChanged += new EventHandler(this.textChanged);
        }
        /// <summary>
        /// This also runs when Show loads weight into the box, so a stored value is filtered the
        /// same way as typed text.
        /// </summary>
        private void textChanged(object sender, EventArgs e)
        {
            string allowed = "0123456789.";
            string typed = MessageBoxEx.textBox_copy.Text;
            // Keeps the digits and the first dot, e.g. "12a" becomes "12" and a pasted "1a2.3.4"
            // becomes "12.34", then puts the caret back at the end. The change raises TextChanged
            // again, which then finds nothing to drop.
            string kept = new string(typed.Where((c, i) => allowed.IndexOf(c) >= 0 && (c != '.' || typed.IndexOf('.') == i)).ToArray());
            if (kept != typed)
            {
                MessageBoxEx.textBox_copy.Text = kept;
                MessageBoxEx.textBox_copy.Select(MessageBoxEx.textBox_copy.Text.Length, 0);
                MessageBoxEx.textBox_copy.ScrollToCaret();
            }
        }
        private void panel1_MouseDown(object sender, MouseEventArgs e)
        {
            // Only a left press on the header reacts. Mouse capture is released before the message
            // is sent to this form's own handle.
            if (e.Button == MouseButtons.Left)
            {
                MessageBoxEx.ReleaseCapture();
                MessageBoxEx.SendMessage(this.Handle, 161, new IntPtr(2), IntPtr.Zero);
            }
        }
        private void MessageBoxEx_Load(object sender, EventArgs e)
        {
        }
        private void button_close_MouseDown(object sender, MouseEventArgs e)
        {
            Label label = sender as Label;
            label.Image = Resource.close_press;
        }
        private void button_close_MouseEnter(object sender, EventArgs e)
        {
            Label label = sender as Label;
            label.Image = Resource.close_hover;
        }
        private void button_close_MouseLeave(object sender, EventArgs e)
        {
            Label label = sender as Label;
            label.Image = Resource.close_normal;
        }
        private void button_close_Click(object sender, EventArgs e)
        {
            MessageBoxEx.CYReturnButton = DialogResult.No;
            MessageBoxEx.messageBoxEx.Dispose();
        }
        /// <summary>
        /// The image goes back to hover on release because the pointer is still over the label.
        /// Leaving the label restores the normal image.
        /// </summary>
        private void button_close_MouseUp(object sender, MouseEventArgs e)
        {
            Label label = sender as Label;
            label.Image = Resource.close_hover;
        }
        public static DialogResult Show(string Message, string Title, MessageBoxEx.MyButtons button)
        {
            MessageBoxEx.messageBoxEx = new MessageBoxEx();
            MessageBoxEx.label_context_copy.Text = Message;
            MessageBoxEx.label1_copy.Text = Title;
            // Only OK and OKCancel change the second button. Any other value keeps its current
            // visibility, which the designer leaves as visible.
            switch (button)
            {
            case MessageBoxEx.MyButtons.OK:
                MessageBoxEx.button2_copy.Visible = false;
                break;
            case MessageBoxEx.MyButtons.OKCancel:
                MessageBoxEx.button2_copy.Visible = true;
                break;
            }
            if (MessageBoxEx.model == 1)
            {
                MessageBoxEx.textBox_copy.Text = MessageBoxEx.weight;
                MessageBoxEx.textBox_copy.Visible = true;
                // The message moves up by the box height so the two don't overlap. For example,
                // the label at top 84 with height 51 moves to 55 and ends at 106, above the box at
                // 111.
                MessageBoxEx.label_context_copy.Top -= MessageBoxEx.textBox_copy.Height;
            }
            // Closed by the system rather than a button, the box answers No, as its close label does.
            MessageBoxEx.CYReturnButton = DialogResult.No;
            // The answer is read from CYReturnButton, not from the value ShowDialog returns.
            MessageBoxEx.messageBoxEx.ShowDialog();
            MessageBoxEx.messageBoxEx.Dispose();
            MessageBoxEx.model = 0;
            return MessageBoxEx.CYReturnButton;
        }
        private void button1_Click(object sender, EventArgs e)
        {
            // In number mode a box with no digit answers No and leaves weight unchanged.
            if (MessageBoxEx.model == 0)
            {
                MessageBoxEx.CYReturnButton = DialogResult.OK;
                MessageBoxEx.messageBoxEx.Dispose();
            }
            else if (MessageBoxEx.model == 1 && MessageBoxEx.textBox_copy.Text.Trim('.').Equals(""))
            {
                MessageBoxEx.CYReturnButton = DialogResult.No;
                MessageBoxEx.messageBoxEx.Dispose();
            }
            else
            {
                // Parsing and reprinting drops leading zeros, e.g. "007" is stored as "7"; the box
                // keeps digits and dots, so the dot is the decimal point, e.g. "12.5".
                MessageBoxEx.weight = decimal.Parse(MessageBoxEx.textBox_copy.Text, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture);
                MessageBoxEx.CYReturnButton = DialogResult.OK;
                MessageBoxEx.messageBoxEx.Dispose();
            }
        }
        private void button2_Click(object sender, EventArgs e)
        {
            MessageBoxEx.CYReturnButton = DialogResult.No;
            MessageBoxEx.messageBoxEx.Dispose();
        }
        /// <summary>
        /// Disposes the component container, if one exists, before the base form releases its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds the fixed layout. panel1 is the header that holds the title and close label and
        /// takes the mouse press. Panels 2 to 4 are two-pixel strips along the bottom, left and
        /// right edges, because the form has no system border. The number box starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MessageBoxEx));
            this.button2 = new Button();
            this.button1 = new Button();
            this.label_context = new Label();
            this.panel4 = new Panel();
            this.panel3 = new Panel();
            this.panel2 = new Panel();
            this.panel1 = new Panel();
            this.label2 = new Label();
            this.label1 = new Label();
            this.textBox1 = new TextBox();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // button2
            this.button2.BackColor = SystemColors.Control;
            this.button2.Cursor = Cursors.Hand;
            this.button2.DialogResult = DialogResult.Cancel;
            this.button2.FlatAppearance.BorderColor = Color.FromArgb(67, 174, 185);
            this.button2.FlatAppearance.MouseDownBackColor = SystemColors.ButtonFace;
            this.button2.FlatAppearance.MouseOverBackColor = SystemColors.ControlLight;
            this.button2.FlatStyle = FlatStyle.Flat;
            this.button2.Font = new Font("微软雅黑", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
            this.button2.ForeColor = SystemColors.GrayText;
            this.button2.Location = new Point(50, 164);
            this.button2.Name = "button2";
            this.button2.Size = new Size(82, 31);
            this.button2.TabIndex = 112;
            this.button2.Text = "取 消";
            this.button2.UseVisualStyleBackColor = false;
            this.button2.Click += new EventHandler(this.button2_Click);
            // button1
            this.button1.BackColor = Color.FromArgb(7, 174, 185);
            this.button1.Cursor = Cursors.Hand;
            this.button1.DialogResult = DialogResult.OK;
            this.button1.FlatAppearance.BorderSize = 0;
            this.button1.FlatAppearance.MouseDownBackColor = Color.FromArgb(67, 174, 185);
            this.button1.FlatStyle = FlatStyle.Flat;
            this.button1.Font = new Font("微软雅黑", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
            this.button1.ForeColor = SystemColors.ButtonHighlight;
            this.button1.Location = new Point(181, 164);
            this.button1.Name = "button1";
            this.button1.Size = new Size(82, 31);
            this.button1.TabIndex = 111;
            this.button1.Text = "确 定";
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Click += new EventHandler(this.button1_Click);
            // label_context
            this.label_context.BackColor = Color.Transparent;
            this.label_context.Cursor = Cursors.Hand;
            this.label_context.Font = new Font("微软雅黑", 12f, FontStyle.Regular, GraphicsUnit.Point, 134);
            this.label_context.ForeColor = SystemColors.GrayText;
            this.label_context.Location = new Point(12, 84);
            this.label_context.Name = "label_context";
            this.label_context.Size = new Size(292, 51);
            this.label_context.TabIndex = 110;
            this.label_context.Text = "这里是消息提示框的具体内容，可以通过更改属性改变他的内容";
            this.label_context.TextAlign = ContentAlignment.MiddleCenter;
            // panel4
            this.panel4.BackgroundImage = Resource.normal;
            this.panel4.Location = new Point(314, 46);
            this.panel4.Name = "panel4";
            this.panel4.Size = new Size(2, 183);
            this.panel4.TabIndex = 115;
            // panel3
            this.panel3.BackgroundImage = Resource.normal;
            this.panel3.Location = new Point(0, 46);
            this.panel3.Name = "panel3";
            this.panel3.Size = new Size(2, 182);
            this.panel3.TabIndex = 114;
            // panel2
            this.panel2.BackgroundImage = Resource.normal;
            this.panel2.Location = new Point(0, 227);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(317, 2);
            this.panel2.TabIndex = 113;
            // panel1
            this.panel1.BackgroundImage = (Image)resources.GetObject("panel1.BackgroundImage");
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(317, 47);
            this.panel1.TabIndex = 109;
            this.panel1.MouseDown += new MouseEventHandler(this.panel1_MouseDown);
            // label2
            this.label2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.label2.BackColor = Color.Transparent;
            this.label2.Image = Resource.close_normal;
            this.label2.Location = new Point(277, 10);
            this.label2.Name = "label2";
            this.label2.Size = new Size(32, 32);
            this.label2.TabIndex = 1;
            this.label2.Click += new EventHandler(this.button_close_Click);
            this.label2.MouseDown += new MouseEventHandler(this.button_close_MouseDown);
            this.label2.MouseEnter += new EventHandler(this.button_close_MouseEnter);
            this.label2.MouseLeave += new EventHandler(this.button_close_MouseLeave);
            this.label2.MouseUp += new MouseEventHandler(this.button_close_MouseUp);
            // label1
            this.label1.AutoSize = true;
            this.label1.BackColor = Color.Transparent;
            this.label1.Font = new Font("微软雅黑", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
            this.label1.ForeColor = Color.WhiteSmoke;
            this.label1.Location = new Point(14, 14);
            this.label1.Name = "label1";
            this.label1.Size = new Size(37, 20);
            this.label1.TabIndex = 0;
            this.label1.Text = "提示";
            // textBox1
            this.textBox1.Font = new Font("微软雅黑", 12f, FontStyle.Regular, GraphicsUnit.Point, 134);
            this.textBox1.Location = new Point(50, 111);
            this.textBox1.MaxLength = 10;
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(213, 29);
            this.textBox1.TabIndex = 120;
            this.textBox1.Visible = false;
            // MessageBoxEx
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(316, 229);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.panel4);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label_context);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "MessageBoxEx";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "MessageBoxEx";
            this.Load += new EventHandler(this.MessageBoxEx_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
