using System.Net;
using System.Windows.Forms;
using com.fendador.entity;
using Xunit;

namespace SerialTool.Tests
{
    public class GatewayJobTests
    {
        private static string Parameters(Tools t)
        {
            return string.Join(" ", t.textId.Text, t.textGateway.Text, t.textMask.Text, t.textMac.Text, t.textLocalIp.Text, t.textLocalPort.Text, t.textRemoteIp.Text, t.textRemotePort.Text);
        }

        /// <summary>
        /// Clicks the button with a callback that records the box's text and presses OK. It then
        /// pumps until a message has been seen and the button is enabled again, meaning the send
        /// thread has ended.
        /// </summary>
        private static string ErrorShownBy(Button button)
        {
            string shown = null;
            Rig.OnDialog(box =>
            {
                shown = box.Controls["label_context"].Text;
                ((Button)box.Controls["button1"]).PerformClick();
            });
            button.PerformClick();
            Rig.Pump(() => shown != null && button.Enabled);
            return shown;
        }

        [Fact]
        public void ReadParametersFillsTheWindow()
        {
            using (Rig rig = new Rig())
            {
                rig.Write(new NetData { code = 1 << 21 });
                Assert.Equal("1 192.168.1.1 255.255.255.0 00-11-22-33-44-55 192.168.1.100 8000 192.168.1.10 9000", Parameters(rig.Tools));
            }
        }

        [Fact]
        public void ReadWorkModeFillsTheWindow()
        {
            using (Rig rig = new Rig())
            {
                rig.Gateway.Mode = new byte[] { 2, 1 };
                rig.Write(new NetData { code = 1 << 15 });
                Assert.Equal("2 1", rig.Tools.textWorkMode.Text + " " + rig.Tools.textSerialType.Text);
            }
        }

        [Fact]
        public void SetDeviceIdIsReadBack()
        {
            using (Rig rig = new Rig())
            {
                // Setting (bit 24) and reading (bit 21) go in one command; 0x0102030405060708
                // reads back in decimal as 72623859790382856.
                rig.Write(new NetData { code = 1 << 24 | 1 << 21, deviceid = 0x0102030405060708 });
                Assert.Equal("72623859790382856", rig.Tools.textId.Text);
            }
        }

        /// <summary>Through the window: the ticked boxes, the fields they need, the button.</summary>
        [Fact]
        public void SetLocalNetworkFromTheWindowIsReadBack()
        {
            using (Rig rig = new Rig())
            {
                Tools t = rig.Tools;
                t.textGateway.Text = "10.0.0.1";
                t.textMask.Text = "255.255.0.0";
                t.textMac.Text = "0a:0d:11:13:fe:ff";
                t.textLocalIp.Text = "10.0.13.10";
                t.textLocalPort.Text = "65533";
                t.checks[1].Checked = true;
                t.checks[3].Checked = true;
                t.buttonSend.PerformClick();
                Rig.Pump(() => t.buttonSend.Enabled);
                // The MAC typed in lower case with colons comes back upper case with dashes.
                Assert.Equal("1 10.0.0.1 255.255.0.0 0A-0D-11-13-FE-FF 10.0.13.10 65533 192.168.1.10 9000", Parameters(t));
            }
        }

        [Fact]
        public void SetRemoteServerIsReadBack()
        {
            using (Rig rig = new Rig())
            {
                // 2570 is 0x0A0A, so the two port bytes are equal.
                rig.Write(new NetData { code = 1 << 22 | 1 << 21, remoteAddr = IPAddress.Parse("10.1.2.3"), remotePort = 2570 });
                Assert.Equal("1 192.168.1.1 255.255.255.0 00-11-22-33-44-55 192.168.1.100 8000 10.1.2.3 2570", Parameters(rig.Tools));
            }
        }

        [Theory]
        [InlineData(9600, 3)]
        [InlineData(1200, 0)]
        public void SetBaudRateSendsItsIndex(int rate, int index)
        {
            using (Rig rig = new Rig())
            {
                rig.Write(new NetData { code = 1 << 20, rate = rate });
                Assert.Equal(index, rig.Gateway.BaudIndex);
            }
        }

        [Fact]
        public void EachGatewayRateTheWindowOffersSendsAnIndexOfItsOwn()
        {
            using (Rig rig = new Rig())
            {
                Tools t = rig.Tools;
                System.Collections.Generic.HashSet<int> sent = new System.Collections.Generic.HashSet<int>();
                // checks[4] is bit 20, setting the rate. Each rate left in comboRate must give an
                // index no earlier rate gave, and HashSet.Add reports a repeat by returning false.
                t.checks[4].Checked = true;
                foreach (object rate in t.comboRate.Items)
                {
                    t.comboRate.SelectedItem = rate;
                    t.buttonSend.PerformClick();
                    Rig.Pump(() => t.buttonSend.Enabled);
                    Assert.True(sent.Add(rig.Gateway.BaudIndex), rate + " sends another rate's index");
                }
            }
        }

        [Fact]
        public void SetWorkModeIsReadBack()
        {
            using (Rig rig = new Rig())
            {
                // The mode is set by one command and read back by a second.
                rig.Write(new NetData { code = 1 << 14, workMode = 3, serialType = 2 });
                rig.Write(new NetData { code = 1 << 15 });
                Assert.Equal("3 2", rig.Tools.textWorkMode.Text + " " + rig.Tools.textSerialType.Text);
            }
        }

        [Fact]
        public void TheLogShowsBothDirectionsInHex()
        {
            using (Rig rig = new Rig())
            {
                rig.Write(new NetData { code = 1 << 21 });
                Rig.Pump(() => rig.Tools.textLog.Text.Contains("收"));
                Assert.StartsWith("发: 53 45 54 3A 03 71 A6\r\n收: 53 45 54 3A 03 C0 A8 01 01", rig.Tools.textLog.Text);
            }
        }

        [Fact]
        public void AnUnansweredCommandShowsItsTimeoutThroughErr()
        {
            // The test expects no answer from Rig(false), so Write's wait runs out and its timeout
            // message comes through Err; checks[3] is the read-parameters box.
            using (Rig rig = new Rig(false))
            {
                rig.Tools.checks[3].Checked = true;
                Assert.Equal("读取参数超时", ErrorShownBy(rig.Tools.buttonSend));
            }
        }

        /// <summary>The answer is read before Write reaches its wait, as on a busy machine.</summary>
        [Fact]
        public void AnAnswerReadBeforeWriteWaitsEndsTheWait()
        {
            using (Rig rig = new Rig())
            {
                string shown = null;
                System.Windows.Forms.Timer errors = Rig.OnDialog(box =>
                {
                    shown = box.Controls["label_context"].Text;
                    ((Button)box.Controls["button1"]).PerformClick();
                });
                rig.Tools.checks[3].Checked = true;
                // Holding the handler's lock keeps Write's thread out of its wait while a second
                // of pumping lets the reply arrive and be handled. Monitor locks are re-entrant,
                // so code on this thread can still take the lock. The test passes only if the wait
                // still ends, no error box appears and the fields are filled.
                lock (rig.Tools.handler)
                {
                    rig.Tools.buttonSend.PerformClick();
                    System.DateTime end = System.DateTime.Now.AddSeconds(1);
                    Rig.Pump(() => System.DateTime.Now > end);
                }
                Rig.Pump(() => rig.Tools.buttonSend.Enabled);
                // Stops the error callback so it does not act on later dialogs.
                errors.Stop();
                Assert.Null(shown);
                Assert.Equal("192.168.1.1", rig.Tools.textGateway.Text);
            }
        }

        [Fact]
        public void AFieldThatDoesNotParseShowsItsErrorAndSendsNothing()
        {
            using (Rig rig = new Rig())
            {
                // checks[2] is bit 22, the remote network. Its IP box is empty, so parsing fails,
                // the error names the field by its label, and the log stays empty because nothing
                // was sent.
                rig.Tools.checks[2].Checked = true;
                Assert.Equal("远程IP格式错误", ErrorShownBy(rig.Tools.buttonSend));
                Assert.Equal("", rig.Tools.textLog.Text);
            }
        }
    }
}
