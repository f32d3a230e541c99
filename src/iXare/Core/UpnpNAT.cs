/*
 * Asks the router over UPnP, through UpnpNATHelper, to forward the configured UDP and TCP ports to
 * this machine's LAN IPv4 address, and removes the recorded mappings on Dispose. The address is
 * chosen once in the constructor. MappingAll must be called to create the mappings, and it does
 * nothing if no LAN address was found.
 */
using System;
using System.Collections.Generic;
using Dalrarel.Tools;
using System.Net.Sockets;
using System.Net;
using Dalrarel.iXare.Tools;

namespace Dalrarel.iXare.Core
{
    /// <summary>
    /// UPNP NAT映射：将本端口映射到路由器的外部端口
    /// </summary>
    class UpnpNAT : IDisposable
    {
        List<NATMapping> mappings = new List<NATMapping>();

        string myLocalIP;

        int udpPort;
        int tcpPort;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="udpPort">UDP外部端口</param>
        /// <param name="tcpPort">TCP外部端口</param>
        internal UpnpNAT(int udpPort, int tcpPort)
        {
            this.udpPort = udpPort;
            this.tcpPort = tcpPort;
            // When several LAN IPv4 addresses exist, the last one in the list is kept.
            IPAddress[] addrs = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress addr in addrs)
            {
                if (addr.AddressFamily != AddressFamily.InterNetwork || !GT.IsLanIP(addr.ToString()))
                    continue;
                myLocalIP = addr.ToString();
            }
        }

        /// <summary>
        /// 映射所有端口
        /// </summary>
        internal void MappingAll()
        {
            if (string.IsNullOrEmpty(myLocalIP)) return;

            // The external and internal port numbers are the same.
            AddMapping("UDP", udpPort, udpPort, "iXare-UDP");
            AddMapping("TCP", tcpPort, tcpPort, "iXare-TCP");
        }

        private void AddMapping(string protocol, int extPort, int internalPort, string desc)
        {
            // Exceptions are swallowed and a null result is ignored; only mappings returned
            // non-null are kept for removal.
            try
            {
                NATMapping mapping = new NATMapping(protocol, extPort, myLocalIP, internalPort, desc);
                mapping = UpnpNATHelper.AddMapping(mapping);
                if (mapping != null)
                {
                    IXareLog.Log(
                        Module.System,
                        LogType.Hint,
                        string.Format("成功添加外网端口映射：{0}:{1} <=> {2}:{3}",
                        mapping.InternalIP, mapping.InternalPort, mapping.ExternalIP, extPort));
                    mappings.Add(mapping);
                }
            }
            catch { }
        }

        /// <summary>
        /// 实现IDispose接口
        /// </summary>
        public void Dispose()
        {
            // 将所有映射删除
            foreach (NATMapping mapping in mappings)
            {
                // Each removal is tried on its own, so one failure does not stop the others.
                try
                {
                    UpnpNATHelper.RemoveMapping(mapping);
                }
                catch { }
            }
        }
    }
}
