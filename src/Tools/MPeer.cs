/*
 * Carries one peer's identity, address, ports and app-defined payload values. PeerSwapService
 * turns it into JSON and back, then replaces ActiveIP with the address the swap server reported
 * for that peer.
 */
using System;
using System.Reflection;

namespace Dalrarel.Tools
{
    /// <summary>
    /// 序列化后的传输格式
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class MPeer
    {
        public string MachineID { get; set; }
        public string ProductID { get; set; }
        public string Version { get; set; }
        public string InstanceID { get; set; }
        public string PeerName { get; set; }
        public string CustomName { get; set; }
        public string CustomInformation { get; set; }

        public DateTime ActiveUTCTime { get; set; }
        public string ActiveIP { get; set; }
        public int ServicePort { get; set; }
        public int ExtServicePort { get; set; }

        public string AppText { get; set; }
        public string AppInfo { get; set; }
        public long AppInteger { get; set; }
        public DateTime AppTime { get; set; }
        public double AppFloat { get; set; }
    }
}
