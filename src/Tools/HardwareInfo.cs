/*
 * Reads local machine facts: processor vendor and speed from the first processor's registry key,
 * total physical memory through the Visual Basic ComputerInfo class, each drive's type and sizes,
 * and the BIOS system serial number. Registry reads catch any exception and fall back to empty
 * strings, zero or false. DiskInformation carries one drive's type and byte sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Dalrarel.Tools
{
    /// <summary>
    /// 磁盘分区信息，大小以字节为单位
    /// </summary>
    class DiskInformation
    {
        internal DiskType DiskType { get; set; }

        /// <summary>
        /// Stays 0, like FreeSize, when the drive was not ready.
        /// </summary>
        internal long Size { get; set; }

        internal long FreeSize { get; set; }
    }

    /// <summary>
    /// 读取本机的硬件信息
    /// </summary>
    static class HardwareInfo
    {
        const string CPUKEY = "HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0";
        const string BIOSKEY = "HARDWARE\\DESCRIPTION\\System\\BIOS";

        /// <summary>
        /// 注册表中没有处理器信息时返回false
        /// </summary>
        internal static bool GetCPUInfo(out int cores, out string vendorID, out int mhz)
        {
            // The core count comes from the runtime and stays valid even when the method returns
            // false.
            cores = Environment.ProcessorCount;
            vendorID = string.Empty;
            mhz = 0;
            try
            {
                // A missing key makes OpenSubKey return null, and the next call then throws. A
                // missing "~MHz" value makes the int cast throw. Both end in false, possibly with
                // vendorID already set.
                using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(CPUKEY, false))
                {
                    vendorID = (string)reg.GetValue("VendorIdentifier");
                    mhz = (int)reg.GetValue("~MHz");
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        internal static long GetPhysicalMemoryInMB()
        {
            // The byte count is divided twice by 1024, which truncates to whole megabytes.
            return (long)(new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / 1024 / 1024);
        }

        internal static List<DiskInformation> GetDiskInformations()
        {
            List<DiskInformation> disks = new List<DiskInformation>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // DiskType与DriveType的顺序相同
                DiskInformation disk = new DiskInformation { DiskType = (DiskType)(int)drive.DriveType };
                // TotalSize throws on a drive that is not ready, such as an empty optical drive,
                // so such drives are listed with zero sizes.
                if (drive.IsReady)
                {
                    disk.Size = drive.TotalSize;
                    // TotalFreeSpace ignores per-user quotas, unlike AvailableFreeSpace.
                    disk.FreeSize = drive.TotalFreeSpace;
                }
                disks.Add(disk);
            }
            return disks;
        }

        /// <summary>
        /// 注册表中没有时返回空串
        /// </summary>
        internal static string GetBIOSSerialNumber()
        {
            try
            {
                using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(BIOSKEY, false))
                {
                    // A missing key, or a value that is not a string, throws into the catch and
                    // gives an empty string.
                    return (string)reg.GetValue("SystemSerialNumber") ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
