/*
 * Declares connection kinds, connection purposes, channel bytes and numbered message IDs, plus the
 * gateway interface that opens connections, receives their lifecycle and data callbacks, sends raw
 * data and reports connection counts and active peers.
 */
using System;
using System.Collections.Generic;

using Dalrarel.Tools;
using Dalrarel.iXare.Tools;

namespace Dalrarel.iXare.Core {
	/// <summary>
	/// Each value is a distinct bit, so kinds combine, e.g. MagicUdpConnection | TCPConnection is
	/// 0x03.
	/// </summary>
	[Flags]
	enum ConnectionType {
		MagicUdpConnection = 0x01,
		TCPConnection = 0x02,
		BlueToothConnection = 0x04
	}

	enum ConnectPurpose {
		None,
		Incomming,
		Task,
		ActivePeers,
		SharePublish
	}

	enum Channel : byte {
		ActivePeerManager = 0x01,
		UserAgent = 0x02,
		DataTransfer = 0x03,
		SharePublisher = 0x04
	}

	/// <summary>
	/// Prefixes group IDs by range: SYS_ in the 200s, PI_ in the 2000s, SP_ from 3101 to 3601, DT_
	/// from 5101 to 5601; the short base caps new IDs at 32767.
	/// </summary>
	enum MessageID : short {
		SYS_Clock = 200,
		SYS_Initizlize = 210,
		SYS_NewVersion = 220,

		PI_PEER_SWAP = 2001,
		PI_PEER_SHUTDOWN = 2002,

		SP_GET_PUBLISH = 3101,      // 向某个Peer发送搜索条件，要求它返回匹配的内容吧。
		SP_SEARCH_PUBLISH = 3102,   // 向本地保存的节点发送搜索条件。
		SP_PUBLISH = 3111,          // 向某个Peer反馈匹配的Publish消息。
		SP_NEW_PUBLISH = 3121,      // 向其它节点发送新增共享的消息
		SP_HOT_SHARE = 3131,		// 向全部节点发送热门消息
		SP_FORBIDDEN = 3601,		// 屏蔽某个节点，那个节点将退出网络。

		DT_PARTNER = 5101,          // 对方希望选择哪个文件传输

		DT_CHECK_PIECE = 5201,      // 检查场文件的 Piece 块
		DT_PIECE_STATUS = 5202,
		DT_PIECE_READY = 5251,      // Piece 块已经准备完毕，可以传输了。

		DT_REQUEST_SNIPPET = 5301,  // 请求文件的片段
		DT_SNIPPET = 5302,          // 发送的文件片段。
		DT_UNLOAD_PIECE = 5601      // 取消传输
	}

	interface IXareGate {
		Connection ConnectTo(ConnectionType connectionType, string ipHost, int port);
		void ConnectionEstablished(Connection conection);
		void ConnectionClosed(Connection connection);
		void DataReceived(Connection connection, byte[] data);

		List<Connection> GetEstablishedConnections();
		void DirectSend(string ipHost, int port, byte[] data);
		void DirectReceive(Connection connection, byte[] data);

		int ConnectionsCount { get; }
		List<PeerInfo> GetMostActivePeers(int activeSeconds);
	}

	/// <summary>
	/// Carries only the raw-send member that IXareGate also declares.
	/// </summary>
	interface IDirectPort {
		void DirectSend(string ip, int port, byte[] data);
	}
}
