/*
 * Starts the application as a single instance: a named mutex guards start-up, missing settings are
 * collected through StartupConfigForm, and the Xare engine lives as long as MainForm runs. Any
 * exception that escapes is shown with its stack trace, and the mutex is released in every case.
 */
using System;
using System.Windows.Forms;
using Dalrarel.iXare.UI;
using System.Threading;
using System.Net.Sockets;
using Dalrarel.iXare.Core;
using Dalrarel.iXare.Tools;

namespace Dalrarel.iXare
{
    class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // If another process holds a mutex of the same name, WaitOne(0) returns false at once.
            Mutex mutex = new Mutex(true, "Dalrarel.iXare - for AAKGO: A Kind of GO program");
            if (!mutex.WaitOne(0))
            {
                MessageBox.Show("已经有另一个程序实例在运行");
                return;
            }

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                using (iXareConfig config = new iXareConfig())
                {
                    if (string.IsNullOrEmpty(config.PeerName) ||
                        string.IsNullOrEmpty(config.ShareFolder) ||
                        string.IsNullOrEmpty(config.DownloadFolder))
                    {
                        using (StartupConfigForm scf = new StartupConfigForm())
                        {
                            // Cancelling the dialog ends the program, and the finally block still
                            // releases the mutex.
                            if (scf.ShowDialog() != DialogResult.OK) return;
                        }
                        MessageBox.Show("为了进行数据共享和交换， 本程序将开启网络通信端口。\n如果您的计算机开启了防火墙，请作相应设置以允许本程序的通信。", "开启防火墙提示");
                    }
                }

                // Disposing the engine after the main form closes stops the services and saves the
                // tasks.
                using (Xare iXareEngine = new Xare())
                {
                    Application.Run(new MainForm(iXareEngine));
                }
            }
            catch (Exception e)
            {
                string message = string.Format("非常抱歉，系统遇到未知异常即将退出。\n异常信息: {0}\n调用过程:{1}",
                    e.Message, e.StackTrace);
                MessageBox.Show(message, "严重错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }
}
