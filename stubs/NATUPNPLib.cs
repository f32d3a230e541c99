// Stand-in for NATUPNPLib, Windows' UPnP NAT COM library (a router's port mapping table).
// It is not a router: it keeps the mappings in memory for this process, so UpnpNATHelper can
// add, list and remove them as it would on a real router.
using System.Collections;
using System.Collections.Generic;

namespace NATUPNPLib
{
    public interface IStaticPortMapping
    {
        string ExternalIPAddress { get; }
        int ExternalPort { get; }
        int InternalPort { get; }
        string Protocol { get; }
        string InternalClient { get; }
        string Description { get; }
    }

    public interface IStaticPortMappingCollection : IEnumerable
    {
        IStaticPortMapping Add(int externalPort, string protocol, int internalPort, string internalClient, bool enabled, string description);
        void Remove(int externalPort, string protocol);
    }

    public class UPnPNATClass
    {
        static readonly MappingTable table = new MappingTable();

        public IStaticPortMappingCollection StaticPortMappingCollection
        {
            // This stub always returns its in-memory table, whereas the Windows class gives null
            // when no UPnP gateway answers.
            get { return table; }
        }

        class Mapping : IStaticPortMapping
        {
            public string ExternalIPAddress { get; set; }
            public int ExternalPort { get; set; }
            public int InternalPort { get; set; }
            public string Protocol { get; set; }
            public string InternalClient { get; set; }
            public string Description { get; set; }
        }

        class MappingTable : IStaticPortMappingCollection
        {
            readonly List<IStaticPortMapping> mappings = new List<IStaticPortMapping>();

            public IStaticPortMapping Add(int externalPort, string protocol, int internalPort, string internalClient, bool enabled, string description)
            {
                lock (mappings)
                {
                    Remove(externalPort, protocol);
                    // The enabled argument is dropped, whereas the Windows mapping keeps it as its
                    // Enabled state. ExternalIPAddress stays empty instead of being the router's
                    // address.
                    Mapping mapping = new Mapping
                    {
                        ExternalIPAddress = string.Empty,
                        ExternalPort = externalPort,
                        InternalPort = internalPort,
                        Protocol = protocol,
                        InternalClient = internalClient,
                        Description = description
                    };
                    mappings.Add(mapping);
                    return mapping;
                }
            }

            public void Remove(int externalPort, string protocol)
            {
                lock (mappings)
                {
                    mappings.RemoveAll(m => m.ExternalPort == externalPort && m.Protocol == protocol);
                }
            }

            public IEnumerator GetEnumerator()
            {
                lock (mappings)
                {
                    return mappings.ToArray().GetEnumerator();
                }
            }
        }
    }
}
