/*
 * Holds one outgoing datagram (header bytes plus payload) with its destination. Also holds the
 * constants and helpers that stamp a ChunkHead with the signature and version that Peer checks on
 * receipt.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace Dalrarel.Tools.MagicUDP
{
    class Chunk
    {
        internal const ushort CHUNK_SIGNATURE = 0xBCAE;
        internal const byte CHUNK_VERSION = 9;

        /// <summary>
        /// Unmanaged byte size of ChunkHead; the payload of every chunk starts at this offset.
        /// </summary>
        internal static readonly int HEAD_LENGTH = Marshal.SizeOf(typeof(ChunkHead));

        internal Chunk(byte[] load, IPEndPoint point)
        {
            this.Load = load;
            this.Point = point;
        }

        internal static ChunkHead CreateHead()
        {
            ChunkHead pHead = new ChunkHead()
            {
            };

            InitializeHead(ref pHead);

            return pHead;
        }

        /// <summary>
        /// Sets only the signature and version; all other header fields keep whatever the caller
        /// left in them.
        /// </summary>
        internal static void InitializeHead(ref ChunkHead head)
        {
            head.SIGNATURE = CHUNK_SIGNATURE;
            head.Version = CHUNK_VERSION;
        }

        internal byte[] Load
        {
            get;
            private set;
        }

        internal IPEndPoint Point
        {
            get;
            private set;
        }
    }
}
