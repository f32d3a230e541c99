/*
 * Exchanges peer records with a swap server in one HTTP GET. The caller's MPeer is serialized to
 * JSON, Base64-encoded and placed in the query string, and each line of the reply is decoded back
 * into an MPeer. StreamLine and DestreamLine are the two halves of that encoding and can also be
 * used on their own.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Dalrarel.Tools
{
    public class PeerSwapService
    {
        const string DATA_SWAP_SERVER_URL = "http://www.peerswap.example/ixare/peers/swap/";

        /// <exception cref="System.ArgumentException"/>
        /// <exception cref="System.Net.WebException" />
        /// <exception cref="System.Net.Sockets.SocketException" />
        /// <exception cref="System.ObjectDisposedException" />
        /// <exception cref="System.Security.SecurityException" />
        /// <exception cref="System.UnauthorizedAccessException" />
        /// <exception cref="System.InvalidOperationException" />
        /// <exception cref="System.ArgumentNullException" />
        public static List<MPeer> PeerSwap(MPeer myInfo, string appId)
        {
            return PeerSwap(myInfo, appId,null);
        }
        public static List<MPeer> PeerSwap(MPeer myInfo, string appId,string appVer)
        {
            List<MPeer> list = new List<MPeer>();
            // A null or empty version falls back to GT.AssemblyVersion.
            if (string.IsNullOrEmpty(appVer))
            {
                appVer = GT.AssemblyVersion.ToString();
            }
            using (WebClient webClient = new WebClient())
            {
                string content = StreamLine(myInfo);
                string url = string.Format("{0}?p={1}&appid={2}&appver={3}", DATA_SWAP_SERVER_URL, ParamEncoder.Encode(content), appId, appVer);
                // The 2000-character limit is checked before any request goes out, so an oversized
                // MPeer fails with ArgumentException and no network traffic.
                if (url.Length > 2000)
                {
                    throw new ArgumentException("Request URL too long for HTPP Get Method");
                }
                string returnValue = webClient.DownloadString(url);
                // Each reply line is expected as an address, a space, then an encoded peer. Extra
                // space-separated tokens are ignored. Lines with fewer than two tokens, or with a
                // peer that will not decode, are skipped rather than failing the call.
                foreach (string peerSL in returnValue.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] vals = peerSL.Split(' ');
                    if (vals != null && vals.Length >= 2)
                    {
                        MPeer p = DestreamLine(vals[1]);
                        if (p != null)
                        {
                            // The address from the server replaces whatever ActiveIP the peer
                            // reported for itself.
                            p.ActiveIP = vals[0];
                            list.Add(p);
                        }
                    }
                }
            }
            return list;
        }

        public static string StreamLine(MPeer peer)
        {
            if (peer == null)
            {
                // A null peer yields an empty string instead of an exception.
                return string.Empty;
            }
            string json = fastJSON.JSON.Instance.ToJSON(peer, false);
            return GT.Base64Encode(json);
        }

        public static MPeer DestreamLine(string text)
        {
            // Any exception from decoding or parsing is swallowed, so callers only ever see null
            // for bad input.
            try
            {
                text = GT.Base64Decode(text);
                if (!string.IsNullOrEmpty(text))
                {
                    return fastJSON.JSON.Instance.ToObject<MPeer>(text);
                }
            }
            catch (Exception )
            {
            }
            return null;
        }
    }
}
