using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SerialTool;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SerialTool.Tests
{
    /// <summary>The main window with its port open on a pseudo-terminal to the gateway stand-in.</summary>
    public sealed class Rig : IDisposable
    {
        public readonly Gateway.Gateway Gateway = new Gateway.Gateway();
        public readonly Tools Tools = new Tools();

        public Rig(bool answering = true)
        {
            if (answering)
            {
                Thread thread = new Thread(this.Gateway.Run);
                thread.IsBackground = true;
                thread.Start();
            }
            this.Tools.Show();
            this.Tools.comboPort.Text = this.Gateway.PortName;
            string error = null;
            // The timer is armed before the click, so an error dialog raised by Open has its label
            // kept and is dismissed through button1 instead of stalling the test.
            System.Windows.Forms.Timer errors = OnDialog(box =>
            {
                error = box.Controls["label_context"].Text;
                ((Button)box.Controls["button1"]).PerformClick();
            });
            this.Tools.buttonOpen.PerformClick();
            // Stopped so that later dialogs are left to the tests.
            errors.Stop();
            Assert.True(this.Tools.port.IsOpen, error);
        }

        /// <summary>Runs Write off the window's thread, as the window does, until it returns.</summary>
        public void Write(com.fendador.entity.NetData data)
        {
            Thread thread = new Thread(() => this.Tools.handler.Write(data));
            thread.Start();
            Pump(() => !thread.IsAlive);
        }

        /// <summary>Runs the window's messages until done holds, 10 s at most.</summary>
        public static void Pump(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // One last pass handles the messages queued just as done turned true.
            Application.DoEvents();
        }

        /// <summary>Once a MessageBoxEx shows, hands it to act.</summary>
        public static System.Windows.Forms.Timer OnDialog(Action<MessageBoxEx> act)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += (sender, e) =>
            {
                MessageBoxEx box = Application.OpenForms.OfType<MessageBoxEx>().FirstOrDefault(form => form.Visible);
                if (box != null)
                {
                    // Stops first, so each timer acts on one dialog only.
                    timer.Stop();
                    act(box);
                }
            };
            timer.Start();
            return timer;
        }

        public void Dispose()
        {
            this.Tools.Close();
        }
    }
}
