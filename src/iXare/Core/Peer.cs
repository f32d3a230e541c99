/*
 * A PeerInfo built with an empty string and bound to its Connection.
 */
namespace Dalrarel.iXare.Core
{
    class Peer:PeerInfo
    {
        internal Peer(Connection conn)
            : base(string.Empty)
        {
            Connection = conn;
        }

        internal Connection Connection { get; private set; }
    }
}
