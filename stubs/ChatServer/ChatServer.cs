// Stand-in for the game's chat server, on ChatShared: guests log in, channels by name or
// anonymous, membership, mute, messages to a channel or a user, and their history. Everything
// is kept in memory for the run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ChatShared;
using ChatShared.Packets;

public class ChatServer
{
	class Channel
	{
		public HashSet<long> members = new HashSet<long> ();
		public HashSet<long> muted = new HashSet<long> ();
		public List<ChatMessage> history = new List<ChatMessage> ();
	}

	class Session
	{
		public TcpClient client;
		public long userid;
		readonly object sendLock = new object ();

		/// <summary>
		/// With last set, nothing more is sent on this connection after the packet.
		/// </summary>
		public void Send (ChatOpcode opcode, PacketBase packet, bool last = false)
		{
			lock (sendLock){
				try {
					ChatFrame.Write (client.GetStream (), opcode, packet);
					if (last){
						client.Client.Shutdown (SocketShutdown.Send);
					}
				} catch (Exception) {
					// The reader's loop ends this session.
				}
			}
		}
	}

	readonly TcpListener listener;
	readonly object gate = new object ();
	readonly List<Session> sessions = new List<Session> ();
	readonly Dictionary<string, long> users = new Dictionary<string, long> ();
	readonly Dictionary<long, Session> online = new Dictionary<long, Session> ();
	readonly Dictionary<string, long> namedChannels = new Dictionary<string, long> ();
	readonly Dictionary<long, Channel> channels = new Dictionary<long, Channel> ();
	readonly Dictionary<(long, long), List<ChatMessage>> userHistory = new Dictionary<(long, long), List<ChatMessage>> ();
	long lastUserId;
	long lastChannelId;

	public ChatServer (IPAddress address, int port)
	{
		listener = new TcpListener (address, port);
	}

	public int Port {
		get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
	}

	public void Start ()
	{
		listener.Start ();
		new Thread (AcceptLoop) { IsBackground = true }.Start ();
	}

	/// <summary>
	/// Stops listening and closes every connection.
	/// </summary>
	public void Stop ()
	{
		listener.Stop ();
		lock (gate){
			foreach (Session s in sessions){
				s.client.Close ();
			}
		}
	}

	void AcceptLoop ()
	{
		while (true){
			TcpClient client;
			try {
				client = listener.AcceptTcpClient ();
			} catch (SocketException) {
				return;
			} catch (ObjectDisposedException) {
				return;
			}
			Session s = new Session { client = client };
			lock (gate){
				sessions.Add (s);
			}
			new Thread (() => Serve (s)) { IsBackground = true }.Start ();
		}
	}

	void Serve (Session s)
	{
		try {
			ChatOpcode opcode;
			MemoryStream body;
			while (ChatFrame.Read (s.client.GetStream (), out opcode, out body)){
				lock (gate){
					Handle (s, opcode, body);
				}
			}
		} catch (Exception) {
			// The connection is gone.
		}
		lock (gate){
			sessions.Remove (s);
			Session current;
			if (online.TryGetValue (s.userid, out current) && current == s){
				online.Remove (s.userid);
			}
		}
		s.client.Close ();
	}

	void Handle (Session s, ChatOpcode opcode, MemoryStream body)
	{
		if (opcode == ChatOpcode.Login){
			Login (s, ChatFrame.Read<LoginPacket> (body));
			return;
		}
		// Requests before Login are ignored.
		if (s.userid == 0){
			return;
		}
		switch (opcode){
		case ChatOpcode.Ping:
			s.Send (ChatOpcode.Pong, new PongPacket { requestId = ChatFrame.Read<PingPacket> (body).requestId });
			break;
		case ChatOpcode.QueryUser:
			{
				QueryUserPacket p = ChatFrame.Read<QueryUserPacket> (body);
				long userid;
				bool found = users.TryGetValue (p.identifier, out userid);
				s.Send (ChatOpcode.QueryUserReply, new QueryUserReplyPacket {
					requestId = p.requestId,
					result = found ? ChatErrorCode.None : ChatErrorCode.NotFound,
					userid = userid
				});
			}
			break;
		case ChatOpcode.GetChannel:
			{
				GetChannelPacket p = ChatFrame.Read<GetChannelPacket> (body);
				long channelId;
				if (p.name == "" || !namedChannels.TryGetValue (p.name, out channelId)){
					channelId = ++lastChannelId;
					channels[channelId] = new Channel ();
					if (p.name != ""){
						namedChannels[p.name] = channelId;
					}
				}
				s.Send (ChatOpcode.GetChannelReply, new GetChannelReplyPacket { requestId = p.requestId, result = ChatErrorCode.None, channelId = channelId });
			}
			break;
		case ChatOpcode.JoinChannel:
			{
				Channel channel;
				if (channels.TryGetValue (ChatFrame.Read<JoinChannelPacket> (body).channel, out channel)){
					channel.members.Add (s.userid);
				}
			}
			break;
		case ChatOpcode.LeaveChannel:
			{
				Channel channel;
				if (channels.TryGetValue (ChatFrame.Read<LeaveChannelPacket> (body).channel, out channel)){
					channel.members.Remove (s.userid);
				}
			}
			break;
		case ChatOpcode.SetChannelOption:
			{
				SetChannelOptionPacket p = ChatFrame.Read<SetChannelOptionPacket> (body);
				Channel channel;
				if (channels.TryGetValue (p.channel, out channel) && p.option == ChatChannelOptionBool.Mute){
					if (p.value){
						channel.muted.Add (s.userid);
					} else {
						channel.muted.Remove (s.userid);
					}
				}
			}
			break;
		case ChatOpcode.SendChatMessage:
			SendChatMessage (s, ChatFrame.Read<SendChatMessagePacket> (body));
			break;
		case ChatOpcode.QueryChatHistory:
			{
				QueryChatHistoryPacket p = ChatFrame.Read<QueryChatHistoryPacket> (body);
				Channel channel;
				List<ChatMessage> history = new List<ChatMessage> ();
				if (p.target == ChatMessageTarget.User){
					history = UserHistory (s.userid, p.targetIdentifier);
				} else if (channels.TryGetValue (p.targetIdentifier, out channel)){
					history = channel.history;
				}
				List<ChatMessage> before = history.Where (m => m.timestamp.Ticks < p.beforeTime).ToList ();
				s.Send (ChatOpcode.ReceiveChatMessage, new ReceiveChatMessagePacket {
					target = p.target,
					targetIdentifier = p.targetIdentifier,
					chatMessage = before.Skip (Math.Max (0, before.Count - p.count)).ToArray ()
				});
			}
			break;
		}
	}

	void Login (Session s, LoginPacket p)
	{
		string identifier, nickname;
		p.ReadGuestMethodBody (out identifier, out nickname);
		if (p.method != LoginMethod.Guest || identifier == ""){
			s.Send (ChatOpcode.LoginReply, new LoginReplyPacket { result = ChatErrorCode.InvalidParam });
			return;
		}
		long userid;
		if (!users.TryGetValue (identifier, out userid)){
			userid = ++lastUserId;
			users[identifier] = userid;
		}
		// One connection per identifier: the older one is kicked.
		Session old;
		if (online.TryGetValue (userid, out old) && old != s){
			old.userid = 0;
			old.Send (ChatOpcode.Kick, new KickPacket (), true);
		}
		online[userid] = s;
		s.userid = userid;
		Console.WriteLine ("Login " + identifier + " (" + nickname + "): user " + userid);
		s.Send (ChatOpcode.LoginReply, new LoginReplyPacket { result = ChatErrorCode.None, userid = userid });
	}

	void SendChatMessage (Session s, SendChatMessagePacket p)
	{
		ChatMessage msg = new ChatMessage { sender = s.userid, timestamp = DateTime.Now, text = p.chatMessage.text };
		ChatErrorCode result = ChatErrorCode.NotFound;
		Channel channel;
		Session to;
		if (p.target == ChatMessageTarget.Channel){
			if (channels.TryGetValue (p.targetIdentifier, out channel) && channel.members.Contains (s.userid)){
				channel.history.Add (msg);
				ReceiveChatMessagePacket received = new ReceiveChatMessagePacket { target = ChatMessageTarget.Channel, targetIdentifier = p.targetIdentifier, chatMessage = new[] { msg } };
				foreach (long member in channel.members){
					if (!channel.muted.Contains (member) && online.TryGetValue (member, out to)){
						to.Send (ChatOpcode.ReceiveChatMessage, received);
					}
				}
				result = ChatErrorCode.None;
			}
		} else if (online.TryGetValue (p.targetIdentifier, out to)){
			UserHistory (s.userid, p.targetIdentifier).Add (msg);
			to.Send (ChatOpcode.ReceiveChatMessage, new ReceiveChatMessagePacket { target = ChatMessageTarget.User, targetIdentifier = s.userid, chatMessage = new[] { msg } });
			result = ChatErrorCode.None;
		}
		s.Send (ChatOpcode.SendChatMessageReply, new SendChatMessageReplyPacket { requestId = p.requestId, result = result });
	}

	List<ChatMessage> UserHistory (long a, long b)
	{
		(long, long) key = (Math.Min (a, b), Math.Max (a, b));
		List<ChatMessage> history;
		if (!userHistory.TryGetValue (key, out history)){
			history = new List<ChatMessage> ();
			userHistory[key] = history;
		}
		return history;
	}
}
