/*
 * Wraps a peer record as a read-only grid row with a sequence number, names, a partly masked IP
 * and a formatted last-active time.
 */
using System;
using Dalrarel.iXare.Core;
using Dalrarel.Tools;

namespace Dalrarel.iXare.UI 
{
	[global::System.Reflection.Obfuscation(Exclude = true)]
	public class ActivePeerRow
    {
		private PeerInfo peerInfo;

		internal ActivePeerRow(int seq, PeerInfo peerinfo)
        {
			this.Sequence = seq;
			peerInfo = peerinfo;

			// The difference ActiveTime minus GT.TickCountInSecond is added to now as seconds,
			// e.g. 1000 and 1060 give 60 seconds ago.
			DateTime t = DateTime.Now.AddSeconds(peerinfo.ActiveTime - GT.TickCountInSecond);
			this.LastActiveTime = t.ToString("yyyy-MM-dd HH:mm:ss");
        }

		public int Sequence
        {
			get;
			private set;
        }

		public string PeerID { get { return peerInfo.PeerID; } }

		public string PeerName {
			get { return peerInfo.PeerName; }
		}

		public string CustomName {
			get { return peerInfo.CustomName; }
		}

		public string IPAddress {
			get {
				string ip = peerInfo.IP;
				if (string.IsNullOrEmpty(ip))
					return "*";

				// Only the last dotted group is hidden, a.b.c.d becoming a.b.c.*; text with no dot
				// after its first character returns unmasked.
				int pos = ip.LastIndexOf(".");
				if (pos > 0)
					return ip.Substring(0, pos + 1) + "*";

				return ip;
			}
		}

		public string LastActiveTime
        {
			get; 
			private set;
        }

		internal PeerInfo GetPeerInfo() {
			return this.peerInfo;
		}
	}
}
