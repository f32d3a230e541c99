/*
 * Keeps one Peer per remote endpoint, keyed by the endpoint's upper-cased text and capped at 200
 * entries. Each outgoing message or incoming chunk is routed to the matching Peer, which is
 * created on first contact. Every routing call, the periodic Check and the local ID update work
 * under a lock on the peers dictionary. Check expects a running second count: every 60th second it
 * removes and disposes peers idle for over 900 seconds, and every 10th second it has each peer run
 * CheckReceiving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Dalrarel.Tools.MagicUDP
{
    class PeerPool : IDisposable
    {
        private IChunkSender chunkSender;
        private string localPeerID;
        private Dictionary<string, Peer> peers = new Dictionary<string, Peer>();
        internal PeerPool(string localPeerID, IChunkSender sender)
        {
            this.localPeerID = localPeerID;
            this.chunkSender = sender;
        }
        /// <summary>
        /// Returns the existing peer or adds a new one, but once 200 peers are held an unknown
        /// endpoint gets null. C# locks are reentrant, so callers that already hold the lock on
        /// peers can call this.
        /// </summary>
        private Peer GetPeer(IPEndPoint point)
        {
            string epString = EndPointToString(point);
            lock (peers)
            {
                if (peers.ContainsKey(epString))
                {
                    return peers[epString];
                }
                else if (peers.Count < 200)
                {
                    Peer p = new Peer(localPeerID, point, chunkSender);
                    peers.Add(epString, p ); 
                    return p;
                }
                else
                {
                    return null;
                }
            }
           
        }
        // A peer is used under the lock on peers, so the idle sweep in Check never frees one that
        // is sending or receiving.
        internal int SendMessage(UdpMessage message)
        {
            lock (peers)
            {
                Peer peer = GetPeer(message.ToPoint);
                if (peer != null)
                {
                    return peer.SendMessage(message);
                }
                else
                {
                    // -1 means the pool is full and the message was not handed to any peer.
                    return -1;
                }
            }
        }
        internal UdpMessage ProcessReceivedChunk(IPEndPoint fromIP, byte[] chunk, int length)
        {
            lock (peers)
            {
                Peer peer = GetPeer(fromIP);
                if (peer != null)
                {
                    return peer.ProcessReceivedChunk(chunk, length);
                }
                else
                {
                    return null;
                }
            }
        }

        internal void Check(int second)
        {
            if (second % 60 == 0)
            {
                List<Peer> toRemove;
                lock (peers)
                {
                    toRemove = new List<Peer>();
                    foreach (Peer p in peers.Values.ToArray())
                    {
                        // Idle time is measured in whole seconds: a peer last active 901,000 ms
                        // ago gives 901 and is removed, while one at 900,000 ms gives 900 and
                        // stays.
                        if (Math.Abs(Environment.TickCount - p.LastActiveTime) / 1000 > 900)
                        {
                            toRemove.Add(p);
                        }
                    }

                    foreach (Peer p in toRemove)
                    {
                        peers.Remove(EndPointToString(p.RemotePoint));
                        p.Dispose();
                    }
                }
            }
            if (second % 10 == 0)
            {
                lock (peers)
                {
                    foreach (Peer p in peers.Values.ToArray())
                    {
                        p.CheckReceiving();
                    }
                }
            }
        }

        internal void UpdateLocalPeerID(string peerID)
        {
            if (localPeerID != peerID)
            {
                localPeerID = peerID;
                lock (peers)
                {
                    foreach (Peer p in peers.Values.ToArray())
                    {
                        p.UpdateLocalPeerID(peerID);
                    }
                }
            }
        }

        private static string EndPointToString(IPEndPoint endPoint)
        {
            // Upper-casing makes endpoints whose text differs only in letter case, such as IPv6
            // hex digits, share one key.
            return endPoint.ToString().ToUpper();
        }

        public void Dispose()
        {
            foreach (Peer peer in peers.Values)
            {
                peer.Dispose();
            }
        }
    }
}
