/*
 * Keeps one TCP connection to a chat server on a worker thread and exchanges length-prefixed
 * packets with it. Start spawns ThreadProc, which connects, queues the login packet and then loops
 * receiving, framing and sending; Stop signals the worker and joins it. The game thread hands
 * outgoing packets to SendPacketAsync, which appends frames to sendBuff under sendBuffLock. It
 * takes parsed replies from ReceivePacket, which drains receivedPackets under receivedPacketsLock.
 * Each frame is a little-endian 32-bit total length that counts itself, then one opcode byte, then
 * the packet body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using ChatShared;
using ChatShared.Packets;
using ChatShared.MiscUtil.Conversion;

namespace ChatClientUnity
{
	/// <summary>
	/// Error is terminal for the worker: ThreadProc exits on it, and only Stop followed by Start
	/// resets status to Disconnected.
	/// </summary>
	enum ChatClientStatus
	{
		Disconnected,
		Connected,
		Error
	}

	/// <summary>
	/// Carries a parsed packet with its opcode from the worker thread to the game thread through
	/// receivedPackets.
	/// </summary>
	struct OpcodePacketPair
	{
		public ChatOpcode opcode;
		public PacketBase packet;
	}


	class ChatClient
	{
		private Thread thread;
		private TcpClient tcpClient;
		private bool started = false;
		/// <summary>
		/// Volatile because Stop clears it from the calling thread while ThreadProc polls it.
		/// </summary>
		private volatile bool running;
		public ChatClientStatus status {get;protected set;}
		/// <summary>
		/// Manual-reset so it stays signalled once Stop sets it, letting the WaitAny in
		/// UpdateDisconnected return even if the wait begins afterwards; Start resets it.
		/// </summary>
		EventWaitHandle stopThreadEvent = new EventWaitHandle(false,EventResetMode.ManualReset);
		private string serverAddr;
		private int serverPort;

		/// <summary>
		/// Written by the game thread in SendPacketAsync and flushed by the worker in SendPackets,
		/// hence sendBuffLock.
		/// </summary>
		private MemoryStream sendBuff;
		/// <summary>
		/// Used only by the worker; ParseReceiveBuff may replace it with a new stream holding
		/// leftover bytes.
		/// </summary>
		private MemoryStream receiveBuff;
		private bool receiveBuffChanged;
		private Queue<OpcodePacketPair> receivedPackets;

		private object sendBuffLock = new object();
		private object receivedPacketsLock = new object();

		/// <summary>
		/// Built once in the constructor and queued again on every successful connect, so each Stop
		/// and Start cycle logs in with the same identifier and nickname.
		/// </summary>
		private LoginPacket loginPkt = new LoginPacket();

		private List<string> logs = new List<string>();

		/// <summary>
		/// Reused by DeserializePacket on the worker thread instead of allocating a stream per
		/// packet.
		/// </summary>
		private MemoryStream tempBuff;


		public ChatClient (string server, int port, string identifier, string nickname)
		{
			serverAddr = server;
			serverPort = port;

			loginPkt.reserved = 0;
			loginPkt.method = LoginMethod.Guest;
			loginPkt.WriteGuestMethodBody(identifier,nickname);

			receivedPackets = new Queue<OpcodePacketPair>();
		}


		/// <summary>
		/// Expects the frame payload without the length prefix, so packetData[0] is the opcode and
		/// must exist; HandlePacket guarantees a non-empty payload.
		/// </summary>
		private void DeserializePacket(ChatShared.Packets.PacketBase packet,byte[] packetData)
		{
			// Remove packet type field (1 byte).
			tempBuff.SetLength(0);
			tempBuff.Seek(0,SeekOrigin.Begin);
			tempBuff.Write(packetData,1,packetData.Length-1);
			tempBuff.Seek(0,SeekOrigin.Begin);

			packet.Deserialize(tempBuff);
		}



		/// <summary>
		/// Each Handle method deserializes one reply type and queues it for the game thread; they
		/// run only on the worker.
		/// </summary>
		void HandlePong(byte[] packet)
		{
			PongPacket pkt = new PongPacket();
			DeserializePacket(pkt,packet);
			EnqueueReceivePacket(ChatOpcode.Pong,pkt);
		}
		void HandleLoginReply(byte[] packet)
		{
			LoginReplyPacket pkt = new LoginReplyPacket();
			DeserializePacket(pkt,packet);
			EnqueueReceivePacket(ChatOpcode.LoginReply,pkt);
		}
		void HandleKick(byte[] packet)
		{
			KickPacket pkt = new KickPacket();
			DeserializePacket(pkt,packet);
			EnqueueReceivePacket(ChatOpcode.Kick,pkt);
		}
		void HandleGetChannelReply(byte[] packet)
		{
			GetChannelReplyPacket pkt = new GetChannelReplyPacket();
			DeserializePacket(pkt,packet);
			EnqueueReceivePacket(ChatOpcode.GetChannelReply,pkt);
		}
		void HandleSendChatMessageReply(byte[] packet)
		{
			SendChatMessageReplyPacket pkt = new SendChatMessageReplyPacket();
			DeserializePacket(pkt,packet);
			EnqueueReceivePacket(ChatOpcode.SendChatMessageReply,pkt);
		}
		void HandleReceiveChatMessage(byte[] packet)
		{
			ReceiveChatMessagePacket pkt = new ReceiveChatMessagePacket();
			DeserializePacket(pkt,packet);
			EnqueueReceivePacket(ChatOpcode.ReceiveChatMessage,pkt);
		}
		void HandleQueryUserReply(byte[] packet)
		{
			QueryUserReplyPacket pkt = new QueryUserReplyPacket();
			DeserializePacket(pkt,packet);
			EnqueueReceivePacket(ChatOpcode.QueryUserReply,pkt);
		}
		


		/// <summary>
		/// Allocates fresh buffers and resets status, so a Start after Stop, including after Error,
		/// reconnects from scratch; receivedPackets comes from the constructor and is only emptied
		/// here.
		/// </summary>
		public void Start ()
		{
			if (started)
				return;
			status = ChatClientStatus.Disconnected;
			tcpClient = new TcpClient ();
			sendBuff = new MemoryStream();
			receiveBuff = new MemoryStream();
			tempBuff = new MemoryStream();
			receiveBuffChanged = false;
			receivedPackets.Clear ();
			logs.Clear ();
			running = true;	
			stopThreadEvent.Reset();
			thread = new Thread(ThreadProc);
			thread.Start();
			started = true;
		}
		
		public void Stop ()
		{
			if (!started){
				return;
			}
			// Wait for thread stop.
			stopThreadEvent.Set ();
			// The event is set before running is cleared so a worker blocked in the connect wait
			// wakes at once instead of waiting out the connection attempt.
			running = false;
			if (!thread.Join(1000)){
				// Time out.
				thread.Abort ();
			}
			thread = null;
			tcpClient.Close ();
			tcpClient = null;
			sendBuff.Close ();
			sendBuff = null;
			receiveBuff.Close  ();
			receiveBuff = null;
			tempBuff.Close ();
			tempBuff = null;
			receivedPackets.Clear ();
			started = false;
		}


		void EnqueueReceivePacket (ChatOpcode opcode, PacketBase packet)
		{
			OpcodePacketPair item = new OpcodePacketPair ();
			item.opcode = opcode;
			item.packet = packet;
			lock (receivedPacketsLock){
				receivedPackets.Enqueue (item);
			}
		}

		/// <summary>
		/// Called from the game thread: takes the oldest packet the worker has parsed, if any.
		/// </summary>
		public bool ReceivePacket (out ChatOpcode opcode, out PacketBase packet)
		{
			lock (receivedPacketsLock){
				if (receivedPackets.Count == 0){
					opcode = ChatOpcode.Null;
					packet = null;
					return false;
				}
				OpcodePacketPair item = receivedPackets.Dequeue ();
				opcode = item.opcode;
				packet = item.packet;
				return true;
			}
		}

		/// <summary>
		/// Serializes the packet immediately, so the caller may reuse the packet object once this
		/// returns; the frame goes out on the worker's next SendPackets pass. Example: a 10-byte
		/// body gives packetLen 15, written as 4 length bytes, the opcode byte, then the body.
		/// </summary>
		public void SendPacketAsync(ChatOpcode opcode,PacketBase packet)
		{
			MemoryStream ms = new MemoryStream ();
			packet.Serialize (ms);

			lock (sendBuffLock){
				int packetLen = 4 + 1 + (int)ms.Length;
				sendBuff.Write (EndianBitConverter.Little.GetBytes (packetLen), 0, 4);
				sendBuff.WriteByte ((byte)opcode);
				// GetBuffer returns the whole underlying array, which can be longer than the data,
				// so the count is bounded by ms.Length.
				sendBuff.Write (ms.GetBuffer (), 0, (int)ms.Length);
				ms.Close();
				ms.Dispose();
			}
		}


		void ThreadProc()
		{
			// Polls without blocking while Connected; Sleep(0) only yields the time slice.
			while (running) {
				try {
					switch (status){
					case ChatClientStatus.Disconnected:
						UpdateDisconnected();
						break;
					case ChatClientStatus.Connected:
						UpdateConnected();
						break;
					case ChatClientStatus.Error:
						// Wait user to invoke Stop...
						return;
					}
				} catch {
					// Any exception while connected, such as a socket failure, ends the worker
					// with Error; ChatService notices this in Update and restarts the client.
					status = ChatClientStatus.Error;
					break;
				}
				Thread.Sleep(0);
			}
		}

		void UpdateDisconnected ()
		{
			try {
				IAsyncResult result = tcpClient.BeginConnect(serverAddr,serverPort,null,null);
				// Index 1 is stopThreadEvent, meaning Stop was called during the connect, so the
				// pending attempt is abandoned.
				int wh = WaitHandle.WaitAny(new WaitHandle[]{result.AsyncWaitHandle,stopThreadEvent});
				if (wh == 1){
					return;
				}
				tcpClient.EndConnect(result);
				status = ChatClientStatus.Connected;
				// Login is the frame queued on connecting, and it goes out on the first
				// UpdateConnected pass.
				SendPacketAsync (ChatOpcode.Login, loginPkt);
			} catch {
				// Wait user to invoke Stop...
			}
		}

		void UpdateConnected ()
		{
			ReceivePackets();
			ParseReceiveBuff();
			SendPackets ();
		}

		/// <summary>
		/// Drains whatever the socket has buffered in readBuff-sized chunks without blocking;
		/// partial frames stay in receiveBuff for ParseReceiveBuff.
		/// </summary>
		void ReceivePackets()
		{
			NetworkStream ns = tcpClient.GetStream();
			if (!ns.CanRead){
				return;
			}
			int bytesRead = 0;
			while (ns.DataAvailable){
				bytesRead = ns.Read(readBuff,0,readBuff.Length);
				receiveBuff.Write(readBuff,0,bytesRead);
				receiveBuffChanged = true;
			}
		}

		void ParseReceiveBuff()
		{
			if (!receiveBuffChanged){
				return;
			}
			if (receiveBuff.Length < 4){
				receiveBuffChanged = false;
				return;
			}
			PacketBase.Dump("<<<< ParseReceiveBuff : ",receiveBuff);
			// Each pass reads the length prefix from the start of receiveBuff and removes one
			// complete frame, until fewer than 4 bytes or an incomplete frame remain.
			while (receiveBuff.Length >= 4){
				receiveBuff.Position = 0;
				byte[] tmp = new byte[4];
				receiveBuff.Read(tmp,0,4);
				int packetLen = EndianBitConverter.Little.ToInt32(tmp,0);
				if (packetLen < 4){
					// Length must at least cover the length field itself.
					receiveBuff.SetLength(0);
					receiveBuffChanged = false;
					status = ChatClientStatus.Error;
					return;
				}
				// Incomplete frame: the position goes back to the end so the next ReceivePackets
				// appends after the existing bytes. Example: 9 buffered bytes with packetLen 15
				// wait for 6 more.
				if (receiveBuff.Length < packetLen){
					receiveBuff.Position = receiveBuff.Length;
					receiveBuffChanged = false;
					break;
				}
				// Read packet.
				byte[] packet = new byte[packetLen-4];
				// The payload excludes the 4-byte prefix, so it begins with the opcode byte; a
				// packetLen of exactly 4 gives an empty payload that HandlePacket ignores.
				receiveBuff.Read(packet,0,packet.Length);
				int remainBytes = (int)receiveBuff.Length-packetLen;
				// Leftover bytes belong to following frames and are copied to a fresh stream so
				// the next pass reads from offset 0. Example: 20 buffered bytes with packetLen 15
				// leave 5.
				if (remainBytes > 0){
					MemoryStream ms = new MemoryStream();
					ms.Write(receiveBuff.GetBuffer(),packetLen,remainBytes);
					receiveBuff.Close();
					receiveBuff = ms;
				} else {
					receiveBuff.SetLength(0);
				}
				HandlePacket(packet);
			}
			receiveBuffChanged = false;
		}


		/// <summary>
		/// Opcodes without a case here are dropped silently.
		/// </summary>
		void HandlePacket(byte[] packet)
		{
			if (packet.Length == 0){
				return;
			}
			switch ((ChatOpcode)packet [0]){
			case ChatOpcode.LoginReply:
				HandleLoginReply(packet);
				break;
			case ChatOpcode.Kick:
				HandleKick(packet);
				break;
			case ChatOpcode.SendChatMessageReply:
				HandleSendChatMessageReply(packet);
				break;
			case ChatOpcode.ReceiveChatMessage:
				HandleReceiveChatMessage(packet);
				break;
			case ChatOpcode.Pong:
				HandlePong(packet);
				break;
			case ChatOpcode.GetChannelReply:
				HandleGetChannelReply(packet);
				break;
			case ChatOpcode.QueryUserReply:
				HandleQueryUserReply(packet);
				break;
			}
		}




		void SendPackets()
		{
			// The lock is held across the network write, so a game-thread SendPacketAsync call
			// waits until the flush finishes.
			lock(sendBuffLock){
				if (sendBuff.Length == 0){
					return;
				}
				NetworkStream ns = tcpClient.GetStream ();
				byte[] buff = sendBuff.GetBuffer();
				ns.Write (buff, 0, (int)sendBuff.Length);
				// Length and position both return to 0 so the next frame is written at the start.
				sendBuff.SetLength(0);
				sendBuff.Seek (0, SeekOrigin.Begin);
			}
		}







		// Temp fields.
		private byte[] readBuff = new byte[1024];
	}
}
