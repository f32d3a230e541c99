/*
 * Records one received publish together with every peer that has offered it, identified by an ID
 * built from the file hash and piece length.
 */
namespace Dalrarel.iXare.Core.SharePublish
{
    using System;
    using System.Collections.Generic;
    using Dalrarel.iXare.Tools;

    class PublishInformation
    {
        internal PublishInformation(PeerInfo pi, MPublish mpub)
        {
            this.Peers = new List<PeerInfo>();
            this.ReceivedTime = DateTime.Now;
            AddPeerInfo(pi);

            this.Publish = mpub;
            this.PublishID = Hash.GetPublishID(mpub.FileHash, mpub.PieceLength);
        }

        /// <summary>
        /// Peers are compared by PeerID only, so a repeat from the same peer with new ports keeps
        /// the earlier entry.
        /// </summary>
        internal void AddPeerInfo(PeerInfo pi)
        {
            lock (Peers)
            {
                foreach (PeerInfo p in Peers)
                    if (p.PeerID == pi.PeerID)
                        return;
                Peers.Add(pi);
            }
        }

        internal void AddType(PublishType type)
        {
            // Changes the flags on the stored MPublish itself, which both Type and IncludeType
            // read. Example: adding LatestPublished and then HotShared leaves both flags set.
            this.Publish.Type = Publish.Type | type;
        }

        internal bool IncludeType(PublishType type)
        {
            // True only when every bit of type is present, so a combined value requires all of its
            // flags.
            return (Publish.Type & type) == type;
        }

        internal string PublishID 
        { 
            get;
            private set;
        }

        internal List<PeerInfo> Peers { get; private set; }

        internal PublishType Type
        {
            get { return this.Publish.Type; }
        }

        internal MPublish Publish { get; private set; }
        internal DateTime ReceivedTime { get; private set; }
    }
}
