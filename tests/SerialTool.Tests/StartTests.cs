/*
 * Starts a lone copy of the built exe under mono in a fresh temporary folder. It then polls the X
 * window tree every 200 ms, for up to 20 s, until the main window's title shows, and fails early
 * if the process exits. Whatever the outcome, the process is killed if still running and the
 * folder is removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SerialTool.Tests
{
    public class StartTests
    {
        /// <summary>
        /// SerialTool.exe alone in a folder, as Program starts it: the main window opens only if
        /// RegistDLL hands out the com.mytools DLL embedded in the exe.
        /// </summary>
        [Fact]
        public void TheMainWindowOpensWithTheFrameworkFromTheExeAlone()
        {
            // A new folder holds no other assemblies, so everything the exe needs must come from
            // the exe itself.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string exe = Path.Combine(folder, "SerialTool.exe");
            File.Copy(typeof(Tools).Assembly.Location, exe);
            using (Process tool = Process.Start(new ProcessStartInfo("mono", exe) { UseShellExecute = false }))
            {
                try
                {
                    DateTime end = DateTime.Now.AddSeconds(20);
                    // xwininfo prints window names in double quotes, so the title is matched with
                    // them.
                    while (!Windows().Contains("\"串口网关配置\""))
                    {
                        Assert.False(tool.HasExited, "SerialTool exited");
                        Assert.True(DateTime.Now < end, "no main window");
                        System.Threading.Thread.Sleep(200);
                    }
                }
                finally
                {
                    if (!tool.HasExited)
                    {
                        tool.Kill();
                    }
                    Directory.Delete(folder, true);
                }
            }
        }

        private static string Windows()
        {
            ProcessStartInfo info = new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process xwininfo = Process.Start(info))
            {
                return xwininfo.StandardOutput.ReadToEnd();
            }
        }
    }
}
