/*
 * Runs a background schedule that first tries to register a product and then reports it as active
 * a limited number of times. The constructor starts the thread. The thread gathers
 * SystemInformation and waits a random 0 to 5 seconds. It then asks the subclass for a
 * MonitorInformation through OnGetMonitorInformation and clamps and fills in its settings. Finally
 * it loops until the schedule runs out or Dispose clears the shared running flag. GetMachineID
 * gives each computer a lasting identifier by keeping a generated GUID in a data file.
 */
using System;
using System.Threading;
using System.IO;

namespace Dalrarel.Tools
{
    /// <summary>
    /// Settings and identity for one monitored product, supplied by the subclass and adjusted by
    /// the monitor thread before use.
    /// </summary>
    class MonitorInformation
    {
        internal bool RegisterProduct { get; set; }

        internal int RegisterDelaySeconds { get; set; }

        internal int RegisterRetryTimes { get; set; }

        internal bool ReportActive { get; set; }

        internal int ReportActiveIntervalSeconds { get; set; }

        internal int ReportActiveTimes { get; set; }

        internal string MachineID { get; set; }

        internal string ProductID { get; set; }

        internal Version ProductVersion { get; set; }

        internal string InstanceID { get; set; }

        internal string PeerName { get; set; }

        internal string CustomName { get; set; }

        internal string CustomInformation { get; set; }

        internal string ServiceIPPort { get; set; }
    }

    /// <summary>
    /// 产品检测
    /// </summary>
    abstract class ProductMonitor : IDisposable
    {
        private const int MIN_REGISTER_DELAY_SEC = 300;
        private const int MIN_ACTIVE_INTERVAL_SEC = 1800;

        private MonitorInformation monitorInformation;
        private SystemInformation systemInfo;
        /// <summary>
        /// Volatile because the monitor thread reads it while Dispose may clear it from another
        /// thread.
        /// </summary>
        private volatile bool running = true;

        protected abstract void OnGetMonitorInformation(out MonitorInformation monitorInfo, ref bool cancelAll);
        protected abstract void OnRegistered(int registerID);

        internal ProductMonitor()
        {
            // Everything below runs on a background thread, so the constructor returns at once and
            // process exit does not wait for the thread.
            new Thread(() =>
                {
                    //获取性能
                    systemInfo = new SystemInformation();
                    systemInfo.GetInformations();

                    //随机延时
                    Thread.Sleep(new Random().Next(5000));

                    //初始化信息
                    bool cancelAll = false;
                    OnGetMonitorInformation(out monitorInformation, ref cancelAll);
                    // Only cleared here, so a Dispose that came first keeps the loop from running.
                    if (cancelAll) running = false;

                    // Lower bounds keep registration attempts at least 300 seconds apart and
                    // active reports at least 1800 seconds apart, whatever the subclass asked for.
                    if (monitorInformation.RegisterDelaySeconds < MIN_REGISTER_DELAY_SEC)
                    {
                        monitorInformation.RegisterDelaySeconds = MIN_REGISTER_DELAY_SEC;
                    }

                    // The retry count goes through GT.EnsureRange with bounds 0 and 5.
                    monitorInformation.RegisterRetryTimes = GT.EnsureRange(monitorInformation.RegisterRetryTimes, 0, 5);

                    if (monitorInformation.ReportActiveIntervalSeconds < MIN_ACTIVE_INTERVAL_SEC)
                    {
                        monitorInformation.ReportActiveIntervalSeconds = MIN_ACTIVE_INTERVAL_SEC;
                    }

                    if (string.IsNullOrEmpty(monitorInformation.MachineID))
                    {
                        monitorInformation.MachineID = GetMachineID();
                    }
                    if (monitorInformation.ProductVersion == null)
                    {
                        monitorInformation.ProductVersion = GT.AssemblyVersion;
                    }
                    if (string.IsNullOrEmpty(monitorInformation.PeerName))
                    {
                        monitorInformation.PeerName = Environment.MachineName;
                    }
                    if (string.IsNullOrEmpty(monitorInformation.CustomName))
                    {
                        monitorInformation.CustomName = Environment.UserName;
                    }
                    // The default custom information is the Base64 summary from
                    // SystemInformation.AsSafeString.
                    if (string.IsNullOrEmpty(monitorInformation.CustomInformation))
                    {
                        monitorInformation.CustomInformation = systemInfo.AsSafeString;
                    }
                    if (string.IsNullOrEmpty(monitorInformation.ServiceIPPort))
                    {
                        monitorInformation.ServiceIPPort = string.Empty;
                    }
                    int times = 0;
                    // running is checked only between steps, so after Dispose the thread may still
                    // finish a sleep of up to RegisterDelaySeconds or ReportActiveIntervalSeconds.
                    while (running)
                    {
                        // Registration comes first. With RegisterRetryTimes = 3 and a 300-second
                        // delay, the thread waits 300 s before each of up to 3 attempts. Success
                        // clears RegisterProduct, so the next pass moves on to active reports. An
                        // exception counts as a failed attempt.
                        if (monitorInformation.RegisterProduct && times < monitorInformation.RegisterRetryTimes)
                        {
                            times++;
                            Thread.Sleep(monitorInformation.RegisterDelaySeconds * 1000);
                            //register
                            try
                            {
                                if (Register())
                                {
                                    monitorInformation.RegisterProduct = false;
                                }
                            }
                            catch { }
                        }
                        else if (monitorInformation.ReportActive && monitorInformation.ReportActiveTimes > 0)
                        {
                            // Each report uses up one of ReportActiveTimes and is followed by the
                            // full interval, so even the last report is followed by a wait before
                            // the loop stops.
                            monitorInformation.ReportActiveTimes -= 1;
                            try
                            {
                                ReportActive();
                            }
                            catch { }
                            Thread.Sleep(monitorInformation.ReportActiveIntervalSeconds * 1000);
                        }
                        else
                        {
                            // With no registration attempts or reports left, the loop ends and the
                            // thread exits.
                            running = false;
                        }
                    }
                }) { IsBackground = true }.Start();
        }

        private bool Register()
        {
            return false;
        }

        private void ReportActive()
        {
        }

        /// <summary>
        /// 使用数据文件实现电脑唯一标识
        /// </summary>
        /// <returns></returns>
        internal static string GetMachineID()
        {
            // A fresh uppercase 32-digit GUID is made up front; it is what gets stored when no
            // identifier file exists yet.
            string id = Guid.NewGuid().ToString("N").ToUpper(),
                file = string.Empty;
            bool needWrite = true;
            try
            {
                file = GT.SpecialFolderFile(Environment.SpecialFolder.CommonApplicationData,
                    "DRALARENSoftwares", "mid.dralaren");
                if (File.Exists(file))
                {
                    // needWrite is cleared before reading. If the file exists but cannot be read,
                    // the fresh GUID is returned without overwriting the file, so the next call
                    // may give a different value.
                    needWrite = false;
                    return File.ReadAllText(file);
                }
            }
            catch (Exception) { }
            finally
            {
                // Runs when no existing file was found. The directory is created if needed and the
                // new id is written. A leftover file has its attributes reset to Normal first so
                // that it can be deleted. Write failures are ignored, and the id is still
                // returned.
                if (needWrite)
                {
                    try
                    {
                        if (File.Exists(file))
                        {
                            File.SetAttributes(file, FileAttributes.Normal);
                            File.Delete(file);
                        }
                        string dir = new FileInfo(file).Directory.FullName;
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        File.WriteAllText(file, id);
                    }
                    catch { }
                }
            }
            return id;
        }

        public virtual void Dispose()
        {
            running = false;
        }
    }
}
