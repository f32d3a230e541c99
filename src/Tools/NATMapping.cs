/*
 * Holds one port forwarding rule: protocol, external and internal address and port, and a
 * description. The full constructor turns the protocol text into UpnpMappingProtocol. The shorter
 * constructors pass an empty external address, and an empty description when none is given.
 */
using System;

namespace Dalrarel.Tools
{
    /// <summary>
    /// NAT转换
    /// </summary>
    sealed class NATMapping
    {
        internal NATMapping()
        {
            // The parameterless form defaults to TCP with empty strings and leaves both ports at
            // 0.
            Protocol = UpnpMappingProtocol.TCP;
            ExternalIP = string.Empty;
            InternalIP = string.Empty;
            Description = string.Empty;
        }

        /// <summary>
        /// 最简单的NAT绑定关系
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="extPort"></param>
        /// <param name="intIP"></param>
        /// <param name="intPort"></param>
        internal NATMapping(string protocol, int extPort, string intIP, int intPort)
            : this(protocol, string.Empty, extPort, intIP, intPort, string.Empty)
        {
        }

        internal NATMapping(string protocol, int extPort, string intIP, int intPort, string desc)
            : this(protocol, string.Empty, extPort, intIP, intPort, desc)
        {
        }

        internal NATMapping(string protocol, string externalIP, int externalPort, string internalIP, int internalPort, string description)
        {
            // Matching ignores case, so "tcp" and "Udp" are accepted. Any other text becomes
            // Unknow, which UpnpNATHelper.AddMapping rejects. A null protocol throws here.
            protocol = protocol.ToUpper();
            if (protocol == "TCP")
            {
                Protocol = UpnpMappingProtocol.TCP;
            }
            else if (protocol == "UDP")
            {
                Protocol = UpnpMappingProtocol.UDP;
            }
            else
            {
                Protocol = UpnpMappingProtocol.Unknow;
            }

            ExternalIP = externalIP;
            ExternalPort = externalPort;
            InternalIP = internalIP;
            InternalPort = internalPort;
            Description = description;
        }

        internal UpnpMappingProtocol Protocol { get; set; }

        internal string ExternalIP { get; set; }

        internal int ExternalPort { get; set; }

        internal string InternalIP { get; set; }

        internal int InternalPort { get; set; }

        internal string Description { get; set; }
    }
}
