/*
 * Declares the UDP layer's wire vocabulary: byte-sized command and message-type codes, a priority
 * scale, a packed chunk header, the chunk-sending contract and the callback for a delivered
 * message.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

using Dalrarel.Tools;

namespace Dalrarel.Tools.MagicUDP {
	enum ChunkCommand : byte {
		Echo = 0x06,
		Error = 0x11,

		/// <summary>
		/// Request and reply codes sit one apart, e.g. RequestPeerID 0x21 and PeerID 0x22.
		/// </summary>
		RequestPeerID = 0x21,
		PeerID = 0x22,

		RequestIPPort = 0x31,
		IPPort = 0x32,
		PMTUDiscover = 0x81,
		PMTUResponse = 0x82,
		PMTUSync = 0x8A,
		PMTUAccept = 0x8B,

		PrepareMessage = 0x51,
		RequestMessage = 0x55,
		MessagePart = 0x56,
		ShortMessage = 0x5A,
		QuickMessage = 0x5B,
		MessageReceived = 0x5E
	}

	enum MessageType : byte {
		UserData = 0x00,
		ReliableInOrder = 0x0A,
		ReliableAnyOrder = 0x14,
		Unreliable = 0x5A
	}

	enum MessagePriority {
		High,
		Middle,
		Low
	}

	/// <summary>
	/// Pack = 1 removes padding, so the header is 2+1+1+4+1+1+2+4+4+4+4+4 = 32 bytes in field
	/// order; moving or resizing a field changes that layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 0x01)]
	struct ChunkHead {
		public ushort SIGNATURE;
		public byte Version;
		public byte Command;
		public Int32 MessageID;
		public byte MessageType;
		public byte MtuKB;
		public ushort Chunk;
		public Int32 Length;
		public UInt32 CheckSum;
		public Int32 Reserved;
		public Int32 Master;
		public Int32 Extend;
	}

	interface IChunkSender {
		int SendChunk(Chunk chunk);
	}

	delegate void ReceiveMessageEvent(MagicUDP magicUdp, UdpMessage message);
}
