/*
 * Holds what is known about one remote peer: its ID, names, addresses, ports, activity time and a
 * verified flag, all set through plain properties.
 */
namespace Dalrarel.iXare.Core
{
    using System;

    class PeerInfo
    {
        string peerID;
        string peerName;
        string customName;
        string ip;
        string localIP;
        int udpPort;
        int tcpPort;
        int activeTime;
        bool verified;
        /// <summary>
        /// Set once in the constructor from the local clock; unlike ActiveTime, it is a DateTime,
        /// not a tick count.
        /// </summary>
        internal readonly DateTime CreateTime;

        #region constructor

        internal PeerInfo(string peerID)
        {
            this.peerID = peerID;
            this.CreateTime = DateTime.Now;
            // ActiveTime is measured in seconds of tick count, so it starts at the creation moment
            // on that scale.
            this.activeTime = Dalrarel.Tools.GT.TickCountInSecond;
        }

        #endregion constructor

        #region more

        /// <summary>
        /// Same effect as the PeerID setter; PublishInformation compares peers by this ID alone.
        /// </summary>
        internal void InitializePeerID(string newID)
        {
            this.peerID = newID;
        }

        #endregion more

        #region Properties

        internal string PeerID
        {
            get { return peerID; }
            set { peerID = value; }
        }

        internal string PeerName
        {
            get { return peerName; }
            set { peerName = value; }
        }

        internal string CustomName
        {
            get { return customName; }
            set { customName = value; }
        }

        internal string LocalIP
        {
            get { return localIP; }
            set { localIP = value; }
        }

        internal string IP
        {
            get { return ip; }
            set { ip = value; }
        }

        internal int UDPPort
        {
            get { return udpPort; }
            set { udpPort = value; }
        }

        internal int TCPPort
        {
            get { return tcpPort; }
            set { tcpPort = value; }
        }

        internal int ActiveTime
        {
            get { return activeTime; }
            set { activeTime = value; }
        }

        internal bool Verified
        {
            get { return verified; }
            set { verified = value; }
        }
        #endregion Properties
    }

}
