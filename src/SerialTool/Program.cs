using System;
using System.Windows.Forms;
using com.fendador.load;

namespace SerialTool
{
    static class Program
    {
        /// <summary>
        /// Registers the DLLs embedded in this exe, the com.mytools framework among them, before
        /// the main window needs them.
        /// </summary>
        [STAThread]
        static void Main()
        {
            LoadResoureDll.RegistDLL();
            Application.Run(new Tools());
        }
    }
}
