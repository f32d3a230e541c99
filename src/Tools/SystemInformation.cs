/*
 * Collects a snapshot of the machine's hardware, identity and runtime versions and turns it into a
 * compact text summary. GetInformations must be called first to fill the properties.
 * AsSingleLineString then formats them as semicolon-separated KEY:value fields, and AsSafeString
 * Base64-encodes that line for transport. Hardware and version details come from HardwareInfo and
 * EnvironmentVersions, with Environment values as fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Runtime.InteropServices;

namespace Dalrarel.Tools
{
    class SystemInformation
    {
        internal int CPUCoreCount { get; set; }

        internal string CPUVenderID { get; set; }

        internal int CPUFrequencyMHz { get; set; }

        internal int RAMMBytes { get; set; }

        internal int Partitions { get; set; }

        internal int TotalDiskMB { get; set; }

        internal int FreeDiskMB { get; set; }

        internal string BIOSSN { get; set; }

        internal string DomainName { get; set; }

        internal string MachineName { get; set; }

        internal string UserName { get; set; }

        internal string OSPlatform { get; set; }

        internal Version OSVersion { get; set; }

        internal int OSServicePack { get; set; }

        internal Version DotNetVersion { get; set; }

        internal int DotNetServicePack { get; set; }

        internal int DotNetWordWidth { get; set; }

        internal Version SilverLightVersion { get; set; }

        public void GetInformations()
        {
            int coreCount;
            string venderID;
            int frequencyMHz;
            // When the CPU query fails, the core count falls back to Environment.ProcessorCount
            // and the vendor and frequency to placeholder values.
            if (HardwareInfo.GetCPUInfo(out coreCount, out venderID, out frequencyMHz))
            {
                CPUCoreCount = coreCount;
                CPUVenderID = venderID;
                CPUFrequencyMHz = frequencyMHz;
            }
            else
            {
                CPUCoreCount = Environment.ProcessorCount;
                CPUVenderID = "unknow";
                CPUFrequencyMHz = 0;
            }
            RAMMBytes = (int)HardwareInfo.GetPhysicalMemoryInMB();
            List<DiskInformation> disks = HardwareInfo.GetDiskInformations();
            Partitions = 0;
            TotalDiskMB = 0;
            FreeDiskMB = 0;

            // Only HardDisk entries count. Sizes are divided twice by 1024, so a
            // 500,000,000,000-byte disk adds 476,837 MB.
            foreach (DiskInformation di in disks)
            {
                if (di.DiskType == DiskType.HardDisk)
                {
                    Partitions++;
                    TotalDiskMB += (int)(di.Size / 1024 / 1024);
                    FreeDiskMB += (int)(di.FreeSize / 1024 / 1024);
                }
            }
            BIOSSN = HardwareInfo.GetBIOSSerialNumber();
            DomainName = Environment.UserDomainName;
            MachineName = Environment.MachineName;
            UserName = Environment.UserName;
            OSPlatform = Environment.OSVersion.Platform.ToString();
            OSVersion = Environment.OSVersion.Version;
            // Takes the first digit from 1 to 9 found after position 0 of the service pack text,
            // so "Service Pack 2" gives 2. Digits are tried in value order, so text with several
            // digits gives the smallest one present. An empty string leaves OSServicePack
            // unchanged.
            for (int i = 1; i < 10; i++)
            {
                if (Environment.OSVersion.ServicePack.IndexOf(i.ToString()) > 0)
                {
                    OSServicePack = i;
                    break;
                }
            }
            Version netVer;
            int netSP;
            // If the framework lookup fails, Environment.Version is used with service pack 0.
            if (EnvironmentVersions.GetFrameworkVersion(out netVer, out netSP))
            {
                DotNetVersion = netVer;
                DotNetServicePack = netSP;
            }
            else
            {
                DotNetVersion = Environment.Version;
                DotNetServicePack = 0;
            }
            // Pointer size in bits: 32 in a 32-bit process, 64 in a 64-bit one.
            DotNetWordWidth = IntPtr.Size * 8;
            SilverLightVersion = EnvironmentVersions.GetSilverlightVersion();
        }

        /// <summary>
        /// Strips the ';' field separator and the ':' key separator from free text so that a value
        /// such as a user name cannot split the summary line. Null becomes empty.
        /// </summary>
        private static string Filter(string text)
        {
            if (text == null)
            {
                return string.Empty;
            }
            return text.Replace(";", string.Empty).Replace(":", string.Empty);
        }

        /// <summary>
        /// 单行摘要
        /// </summary>
        public string AsSingleLineString
        {
            get
            {
                List<string> fields = new List<string>();
                string venderAbbr = "Unknow";
                // The vendor ID is matched by substring in this order, and the first match wins.
                // For example, "GenuineIntel" becomes Intel and "AuthenticAMD" becomes AMD. An
                // unrecognized ID is used uppercased with separators removed, and a missing one
                // stays "Unknow".
                if (!string.IsNullOrEmpty(CPUVenderID))
                {
                    string upperVender = CPUVenderID.ToUpper();
                    if (upperVender.IndexOf("AMD") >= 0)
                    {
                        venderAbbr = "AMD";
                    }
                    else if (upperVender.IndexOf("CENTAURHAULS") >= 0)
                    {
                        venderAbbr = "Centaur";
                    }
                    else if (upperVender.IndexOf("CYRIX") >= 0)
                    {
                        venderAbbr = "Cyrix";
                    }
                    else if (upperVender.IndexOf("INTEL") >= 0)
                    {
                        venderAbbr = "Intel";
                    }
                    else if (upperVender.IndexOf("GENUINETMX86") >= 0 || upperVender.IndexOf("TRANSMETACPU") >= 0)
                    {
                        venderAbbr = "Transmeta";
                    }
                    else if (upperVender.IndexOf("NSC") >= 0)
                    {
                        venderAbbr = "NationalSemiconductor";
                    }
                    else if (upperVender.IndexOf("NEXGENDRIVEN") >= 0)
                    {
                        venderAbbr = "NexGen";
                    }
                    else if (upperVender.IndexOf("RISERISERISE") >= 0)
                    {
                        venderAbbr = "Rise";
                    }
                    else if (upperVender.IndexOf("SIS") >= 0)
                    {
                        venderAbbr = "Sis";
                    }
                    else if (upperVender.IndexOf("UMC") >= 0)
                    {
                        venderAbbr = "UMC";
                    }
                    else if (upperVender.IndexOf("VIA") >= 0)
                    {
                        venderAbbr = "VIA";
                    }
                    else
                    {
                        venderAbbr = Filter(upperVender);
                    }
                }
                // For example, 4 cores of an Intel CPU at 3200 MHz give "CPU:4Intel3200". It is
                // followed by fields such as "RAM:8192" and "DISK:P2T476837F100000", all joined
                // with ';'.
                fields.Add(string.Format("CPU:{0}{1}{2}", CPUCoreCount, venderAbbr, CPUFrequencyMHz));
                fields.Add(string.Format("RAM:{0}", RAMMBytes));
                fields.Add(string.Format("DISK:P{0}T{1}F{2}", Partitions, TotalDiskMB, FreeDiskMB));
                fields.Add(string.Format("BIOS:{0}", BIOSSN));
                fields.Add(string.Format("DOMAIN:{0}", Filter(DomainName)));
                fields.Add(string.Format("MACHINE:{0}", Filter(MachineName)));
                fields.Add(string.Format("USER:{0}", Filter(UserName)));
                fields.Add(string.Format("OS:{0}{1}SP{2}", OSPlatform, OSVersion, OSServicePack));
                fields.Add(string.Format("DOTNET:{0}w{1}", DotNetVersion, DotNetWordWidth));
                fields.Add(string.Format("SL:{0}", SilverLightVersion));
                return string.Join(";", fields.ToArray());
            }
        }


        /// <summary>
        /// 安全的可跨网段传输的字符串
        /// </summary>
        public string AsSafeString
        {
            get
            {
                // Base64 over the UTF-16 bytes leaves only letters, digits, '+', '/' and '=', so
                // names containing any characters survive transport.
                return Convert.ToBase64String(Encoding.Unicode.GetBytes(AsSingleLineString));
            }
        }
    }
}
