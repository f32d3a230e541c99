/*
 * Lists, adds and removes static port mappings on a UPnP gateway through the NATUPNPLib COM
 * interfaces, converting between IStaticPortMapping and NATMapping. Each operation creates its own
 * UPnPNATClass and reads its StaticPortMappingCollection. A null collection or any exception
 * reaches the caller as an empty list, null or false rather than being thrown.
 */
using System;
using System.Collections.Generic;
using NATUPNPLib;

namespace Dalrarel.Tools
{
    /// <summary>
    /// PNP Nat Helper (Universal PNP固定ipnat操作帮助器)
    /// </summary>
    sealed class UpnpNATHelper
    {
        private static NATMapping ConvertMapping(IStaticPortMapping mapping)
        {
            if (mapping == null)
            {
                return null;
            }
            // The COM protocol string is parsed by the NATMapping constructor, so anything other
            // than TCP or UDP becomes Unknow.
            return new NATMapping(mapping.Protocol, mapping.ExternalIPAddress, mapping.ExternalPort, mapping.InternalClient, mapping.InternalPort, mapping.Description);
        }

        private static void LogException(Exception e)
        {
        }

        internal static List<NATMapping> GetExistingMappings()
        {
            List<NATMapping> list = new List<NATMapping>();
            try
            {
                UPnPNATClass finder = new UPnPNATClass();
                IStaticPortMappingCollection collection = finder.StaticPortMappingCollection;
                if (collection != null)
                {
                    foreach (IStaticPortMapping mapping in collection)
                    {
                        // An exception partway through enumeration keeps the mappings already
                        // added to the list.
                        list.Add(ConvertMapping(mapping));
                    }
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }

            return list;
        }

        internal static NATMapping AddMapping(NATMapping mapping)
        {
            // Unknow is rejected before any COM call, because the protocol is passed as its
            // uppercased name and only "TCP" or "UDP" are valid.
            if (mapping == null || mapping.Protocol == UpnpMappingProtocol.Unknow)
            {
                return null;
            }

            try
            {
                UPnPNATClass finder = new UPnPNATClass();
                IStaticPortMappingCollection collection = finder.StaticPortMappingCollection;
                if (collection == null)
                {
                    return null;
                }
                if (mapping.Description == null)
                {
                    mapping.Description = string.Empty;
                }
                // The new mapping is created enabled. The returned NATMapping is built from what
                // the collection reports back, not from the argument.
                return ConvertMapping(collection.Add(mapping.ExternalPort,
                    mapping.Protocol.ToString().ToUpper(), mapping.InternalPort, mapping.InternalIP, true, mapping.Description));
            }
            catch (Exception e)
            {
                LogException(e);
                return null;
            }
        }

        internal static NATMapping RemoveMapping(NATMapping mapping)
        {
            // Returns the same instance on success and null on failure, matching the shape of
            // AddMapping's result.
            return RemoveMapping(mapping.ExternalPort, mapping.Protocol.ToString().ToUpper()) ? mapping : null;
        }

        internal static bool RemoveMapping(int externalPort, string protocol)
        {
            try
            {
                UPnPNATClass finder = new UPnPNATClass();
                IStaticPortMappingCollection collection = finder.StaticPortMappingCollection;
                if (collection == null)
                {
                    return false;
                }
                collection.Remove(externalPort, protocol);
                // Success here means only that Remove did not throw.
                return true;
            }
            catch (Exception e)
            {
                LogException(e);
                return false;
            }
        }
    }
}
