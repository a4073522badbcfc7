/*
 * Checks MessageBoxEx's buttons, its close paths and its number entry, and checks that
 * DelayCloseForm closes itself. Each check first hands Rig.OnDialog a callback that acts on the
 * box, then calls Show. The test asserts on the DialogResult that Show returns and on the static
 * weight and model fields.
 */
using System.Windows.Forms;
using com.fendador.entity.component;
using Xunit;

namespace SerialTool.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// Buttons are looked up by control name among the box's direct children.
        /// </summary>
        private static void Click(MessageBoxEx box, string name)
        {
            ((Button)box.Controls[name]).PerformClick();
        }

        [Fact]
        public void MessageOkAndQuestionAnswers()
        {
            string shown = null;
            Rig.OnDialog(box =>
            {
                shown = box.Controls["label_context"].Text;
                // An OK-only box hides its second button.
                Assert.False(box.Controls["button2"].Visible);
                Click(box, "button1");
            });
            Assert.Equal(DialogResult.OK, MessageBoxEx.Show("消息", "提示", MessageBoxEx.MyButtons.OK));
            Assert.Equal("消息", shown);

            Rig.OnDialog(box => Click(box, "button1"));
            Assert.Equal(DialogResult.OK, MessageBoxEx.Show("问题", "提示", MessageBoxEx.MyButtons.OKCancel));
            // Kept so the test can show that a box closed without a button answers No and is
            // disposed by the time Show returns.
            MessageBoxEx closed = null;
            Rig.OnDialog(box =>
            {
                closed = box;
                box.Close();
            });
            Assert.Equal(DialogResult.No, MessageBoxEx.Show("问题", "提示", MessageBoxEx.MyButtons.OKCancel));
            Assert.True(closed.IsDisposed);
            Rig.OnDialog(box => Click(box, "button2"));
            Assert.Equal(DialogResult.No, MessageBoxEx.Show("问题", "提示", MessageBoxEx.MyButtons.OKCancel));
            Rig.OnDialog(box =>
            {
                // The close label sits inside another control, so Find searches the children. A
                // Label has no PerformClick, so its protected OnClick is invoked through
                // reflection.
                Control close = box.Controls.Find("label2", true)[0];
                typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(close, new object[] { System.EventArgs.Empty });
            });
            Assert.Equal(DialogResult.No, MessageBoxEx.Show("问题", "提示", MessageBoxEx.MyButtons.OKCancel));
        }

        [Theory]
        [InlineData("007", "7")]
        [InlineData("12.5", "12.5")]
        public void NumberEntryStoresTheNumberInWeight(string typed, string stored)
        {
            string prefilled = null;
            // weight and model are static, so each test sets both before it starts; model 1 turns
            // the box into a number entry prefilled from weight.
            MessageBoxEx.weight = "3";
            MessageBoxEx.model = 1;
            Rig.OnDialog(box =>
            {
                TextBox text = (TextBox)box.Controls["textBox1"];
                prefilled = text.Text;
                // The box must drop the letter, leaving only the typed number.
                text.Text = typed + "a";
                Assert.Equal(typed, text.Text);
                Click(box, "button1");
            });
            Assert.Equal(DialogResult.OK, MessageBoxEx.Show("数量", "提示", MessageBoxEx.MyButtons.OKCancel));
            Assert.Equal("3", prefilled);
            // weight holds the number, not the text as typed: 007 is stored as 7, while 12.5 stays
            // 12.5. model falls back to 0 after the box.
            Assert.Equal(stored, MessageBoxEx.weight);
            Assert.Equal(0, MessageBoxEx.model);
        }

        [Fact]
        public void AnEmptyNumberEntryAnswersNoAndKeepsWeight()
        {
            MessageBoxEx.weight = "3";
            MessageBoxEx.model = 1;
            Rig.OnDialog(box =>
            {
                box.Controls["textBox1"].Text = "";
                Click(box, "button1");
            });
            // OK on an empty entry answers No and leaves weight at its old value.
            Assert.Equal(DialogResult.No, MessageBoxEx.Show("数量", "提示", MessageBoxEx.MyButtons.OKCancel));
            Assert.Equal("3", MessageBoxEx.weight);
        }

        [Fact]
        public void DelayCloseFormClosesItselfOnlyWithAnInterval()
        {
            DelayCloseForm closing = new DelayCloseForm(100);
            closing.Show();
            // With a 100 ms interval the form closes and is disposed on its own while messages are
            // pumped; with 0 it stays visible through a second of pumping.
            Rig.Pump(() => closing.IsDisposed);

            DelayCloseForm staying = new DelayCloseForm(0);
            staying.Show();
            System.DateTime end = System.DateTime.Now.AddSeconds(1);
            Rig.Pump(() => System.DateTime.Now > end);
            Assert.True(staying.Visible);
            staying.Close();
        }
    }
}
