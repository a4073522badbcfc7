/*
 * A form that closes itself after interval milliseconds using a WinForms timer, which is disposed
 * on its first tick; a zero or negative interval starts no timer.
 */
using System;
using System.Windows.Forms;

namespace com.fendador.entity.component {
public class DelayCloseForm : Form {
    public DelayCloseForm(int interval = 500) {
        if (interval > 0) {
            Timer timer = new Timer();
            timer.Enabled = true;
            timer.Interval = interval;
            timer.Tick += new EventHandler(timer1_Tick);
            timer.Start();
        }
    }

    private void timer1_Tick(Object sender, EventArgs e) {
        ((Timer)sender).Dispose();
        Close();
    }

}
}
