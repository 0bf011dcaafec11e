/*
 * Exposes the chat client to Unity code as a static facade backed by a hidden, scene-persistent
 * MonoBehaviour whose Update runs on the main thread. Start builds a ChatClient from a
 * ChatServiceConfig, request methods queue packets through SendPacket, and Update drains the
 * client's received packets, firing the config callbacks and completing handles. Requests that
 * expect a reply get a fresh id and are tracked in asyncResults until the matching reply, Stop, or
 * an error restart completes them; join, leave, channel option and history requests return handles
 * that are already done. An Error status makes Update report Disconnected, fail pending handles
 * with NetError and restart the same client.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ChatShared;
using ChatShared.Packets;

namespace ChatClientUnity
{
	public enum ChatServiceStatus{
		Disconnected,
		Connected,
		LoginError
	}
	
	/// <summary>
	/// Callbacks are invoked from ChatService.Update on the Unity main thread; login data can be
	/// set only through SetGuestLoginData.
	/// </summary>
	public class ChatServiceConfig
	{
		public string serverIp;
		public int serverPort;
		public Action<ChatServiceStatus> onServiceStatusChange;
		public Action<ChatMessageTarget,long,ChatMessage[]>  onReceiveChatMessage;

		internal LoginMethod loginMethod;
		internal string loginParam0;
		internal string loginParam1;

		public void SetGuestLoginData(string identifier,string nickname)
		{
			loginMethod = LoginMethod.Guest;
			loginParam0 = identifier;
			loginParam1 = nickname;
		}
	}
	
	public sealed class ChatService : MonoBehaviour
	{
		/// <summary>
		/// Keyed by the requestId that the matching reply packet echoes back.
		/// </summary>
		static private Dictionary<int,ChatServiceAsyncResultBase> asyncResults = new Dictionary<int, ChatServiceAsyncResultBase>();

		private static ChatService instance;
		private static ChatClient client;
		// Top request id for packets expecting responses from server.
		private static int topRequestId;
		private static ChatServiceConfig config;
		/// <summary>
		/// Set only by a successful LoginReply and reset to 0 by Stop; an error restart keeps the
		/// previous value.
		/// </summary>
		private static long _userid=0;

		public static long userid { get { return _userid; }}
		
		/// <summary>
		/// Creates the hidden carrier object on first use so that Update and OnDestroy run;
		/// DontDestroyOnLoad keeps the connection alive across scene loads.
		/// </summary>
		private static ChatService GetInstance()
		{
			if (instance == null){
				GameObject go = new GameObject("__ChatService");
				instance = go.AddComponent<ChatService>();
				DontDestroyOnLoad(go);
				go.hideFlags = HideFlags.HideInHierarchy;
			}
			return instance;
		}
		
		/// <summary>
		/// Stop runs first, so a restart cancels every pending request and no longer reports to
		/// the previous config; the same config may be passed again.
		/// </summary>
		public static void Start(ChatServiceConfig config)
		{
			GetInstance();
			Stop();
			ChatService.config = config;
			// Only Guest creates a client; with any other method client stays null, so SendPacket
			// returns false and Update does nothing.
			switch (config.loginMethod){
			case LoginMethod.Guest:
				client = new ChatClient(config.serverIp,config.serverPort,config.loginParam0,config.loginParam1);
				client.Start();
			break;
			}
		}
		
		/// <summary>
		/// Pending handles are completed as Cancelled rather than just dropped, so code polling
		/// them still sees done become true; also those left by a kick, after which client is
		/// already null. The caller's config keeps its callbacks.
		/// </summary>
		public static void Stop ()
		{
			_userid = 0;
			config = null;
			if (client != null){
				client.Stop();
				client = null;
			}
			// Clean up async result.
			foreach (ChatServiceAsyncResultBase res in asyncResults.Values) {
				res._done = true;
				res._result = ChatErrorCode.Cancelled;
			}
			asyncResults.Clear();
		}

		/// <summary>
		/// A tracked request: the handle completes when a SendChatMessageReply with the same
		/// requestId arrives. It is stored before sending, so if SendPacket declines it stays
		/// pending until Stop or an error restart completes it.
		/// </summary>
		public static SendChatMessageAsyncResult SendChatMessage (ChatMessageTarget target, long identifier, ChatMessage msg)
		{
			SendChatMessageAsyncResult asyncResult = new SendChatMessageAsyncResult ();
			// Pre-incremented, so the first id is 1; topRequestId is never reset, so ids stay
			// distinct across Stop and Start.
			int requestId = ++topRequestId;
			asyncResults [requestId] = asyncResult;
			
			// SendPacketAsync serializes the packet before returning, so the client does not use
			// the object from GetTemp afterwards.
			SendChatMessagePacket pkt = SendChatMessagePacket.GetTemp();
			pkt.requestId = requestId;
			pkt.target = target;
			pkt.targetIdentifier = identifier;
			pkt.chatMessage = msg;
			
			SendPacket (ChatOpcode.SendChatMessage, pkt);
			return asyncResult;
		}

		public static GetChannelAsyncResult GetNamedChannel (string channelName)
		{
			GetChannelAsyncResult asyncResult = new GetChannelAsyncResult ();
			int requestId = ++topRequestId;
			asyncResults [requestId] = asyncResult;
			
			GetChannelPacket pkt = GetChannelPacket.GetTemp();
			pkt.requestId = requestId;
			pkt.name = channelName;
			
			SendPacket (ChatOpcode.GetChannel, pkt);
			return asyncResult;
		}
		
		/// <summary>
		/// The same request as GetNamedChannel with an empty name; the reply's channelId lands on
		/// the handle.
		/// </summary>
		public static GetChannelAsyncResult GetAnonymousChannel ()
		{
			GetChannelAsyncResult asyncResult = new GetChannelAsyncResult ();
			int requestId = ++topRequestId;
			asyncResults [requestId] = asyncResult;
			
			GetChannelPacket pkt = GetChannelPacket.GetTemp();
			pkt.requestId = requestId;
			pkt.name = string.Empty;
			
			SendPacket (ChatOpcode.GetChannel, pkt);
			return asyncResult;
		}

		/// <summary>
		/// No reply is tracked: the handle is returned already done with None whether or not the
		/// packet could be queued.
		/// </summary>
		public static JoinChannelAsyncResult JoinChannel (long channelId)
		{
			JoinChannelAsyncResult asyncResult = new JoinChannelAsyncResult ();
			asyncResult._done = true;
			asyncResult._result = ChatErrorCode.None;
			
			JoinChannelPacket pkt = JoinChannelPacket.GetTemp();
			pkt.channel = channelId;
			
			SendPacket (ChatOpcode.JoinChannel, pkt);
			return asyncResult;
		}

		public static LeaveChannelAsyncResult LeaveChannel (long channelId)
		{
			LeaveChannelAsyncResult asyncResult = new LeaveChannelAsyncResult ();
			asyncResult._done = true;
			asyncResult._result = ChatErrorCode.None;
			
			LeaveChannelPacket pkt = LeaveChannelPacket.GetTemp();
			pkt.channel = channelId;
			
			SendPacket (ChatOpcode.LeaveChannel, pkt);
			return asyncResult;
		}
		
		public static SetChannelOptionAsyncResult SetChannelOption (long channelId, ChatChannelOptionBool option, bool value)
		{
			SetChannelOptionAsyncResult asyncResult = new SetChannelOptionAsyncResult ();
			asyncResult._done = true;
			asyncResult._result = ChatErrorCode.None;
			
			SetChannelOptionPacket pkt = SetChannelOptionPacket.GetTemp();
			pkt.channel = channelId;
			pkt.SetOption(option, value);
			
			SendPacket (ChatOpcode.SetChannelOption, pkt);
			return asyncResult;
		}
		
		public static QueryHistoryAsyncResult QueryHistory (ChatMessage baseMsg, ChatMessageTarget target, long targetIdentifier, int count)
		{
			QueryHistoryAsyncResult asyncResult = new QueryHistoryAsyncResult ();
			asyncResult._done = true;
			asyncResult._result = ChatErrorCode.None;
			
			QueryChatHistoryPacket pkt = QueryChatHistoryPacket.GetTemp();
			// beforeTime is in DateTime ticks; with no base message the current local time is
			// used, so the history is counted back from now.
			pkt.beforeTime = (baseMsg == null) ? DateTime.Now.Ticks : baseMsg.timestamp.Ticks;
			pkt.count = count;
			pkt.target = target;
			pkt.targetIdentifier = targetIdentifier;
			
			SendPacket (ChatOpcode.QueryChatHistory, pkt);
			return asyncResult;
		}
		
		public static QueryUserAsyncResult QueryUser (string identifier)
		{
			QueryUserAsyncResult asyncResult = new QueryUserAsyncResult ();
			int requestId = ++topRequestId;
			asyncResults [requestId] = asyncResult;
			
			QueryUserPacket pkt = QueryUserPacket.GetTemp();
			pkt.requestId = requestId;
			pkt.identifier = identifier;
			
			SendPacket (ChatOpcode.QueryUser, pkt);
			return asyncResult;
		}
		
		public static PingAsyncResult Ping ()
		{
			PingAsyncResult asyncResult = new PingAsyncResult ();
			int requestId = ++topRequestId;
			asyncResults [requestId] = asyncResult;
			
			PingPacket pkt = PingPacket.GetTemp();
			pkt.requestId = requestId;
			
			SendPacket (ChatOpcode.Ping, pkt);
			return asyncResult;
		}
		
		/// <summary>
		/// Returns false when there is no client or the worker has failed; packets queued while
		/// still Disconnected wait in the send buffer until the connection is up.
		/// </summary>
		private static bool SendPacket (ChatOpcode opcode, PacketBase packet)
		{
			if (client == null || client.status == ChatClientStatus.Error){
				return false;
			}
			client.SendPacketAsync (opcode, packet);
			return true;
		}

		/// <summary>
		/// Destroying the carrier object stops the client and cancels pending handles.
		/// </summary>
		public void OnDestroy()
		{
			Stop();
		}

		public void OnApplicationPause(bool pauseState)
		{
			if (!pauseState){
				// When app is paused, any request may be passed, this may cause
				// connect state to be unknown. We Ping server to check connecting state.
				Ping();
			}
		}

		void Update()
		{
			if (client == null){
				return;
			}
			// config is non-null here because Start assigns config before creating client, and
			// Stop clears both.
			if (client.status == ChatClientStatus.Error){
				if (config.onServiceStatusChange != null){
					config.onServiceStatusChange (ChatServiceStatus.Disconnected);
				}
				foreach (ChatServiceAsyncResultBase res in asyncResults.Values) {
					res._done = true;
					res._result = ChatErrorCode.NetError;
				}
				asyncResults.Clear();
				// Stop then Start on the same ChatClient reconnects with the same login data, and
				// the next LoginReply raises Connected again.
				client.Stop();
				client.Start();
				return;
			}
			// Drains every packet parsed since the last frame, so callbacks can fire several times
			// in one Update.
			while (true){
				ChatOpcode opcode = ChatOpcode.Null;
				PacketBase packet = null;
				bool received = client.ReceivePacket(out opcode,out packet);
				if (!received){
					break;
				}
				ChatServiceAsyncResultBase asyncResult = null;
				switch (opcode){
				case ChatOpcode.LoginReply:
					{
						LoginReplyPacket p = (LoginReplyPacket)packet;
						// A failed login leaves the connection up and userid unchanged.
						if (p.result == ChatShared.ChatErrorCode.None){
							_userid = p.userid;
							if (config.onServiceStatusChange != null){
								config.onServiceStatusChange(ChatServiceStatus.Connected);
							}
						} else {
							if (config.onServiceStatusChange != null){
								config.onServiceStatusChange(ChatServiceStatus.LoginError);
							}
						}
					}
					break;
				case ChatOpcode.Kick:
					{
						if (config.onServiceStatusChange != null){
							config.onServiceStatusChange (ChatServiceStatus.Disconnected);
						}
						// Returning here skips the rest of this frame's packets, which Stop
						// discards; the client is not restarted, and pending handles remain until
						// the next ChatService.Stop or Start.
						client.Stop();
						client = null;
						return;
					}
				case ChatOpcode.SendChatMessageReply:
					{
						SendChatMessageReplyPacket p = (SendChatMessageReplyPacket)(packet);
						// Replies with an unknown id, such as ones arriving after a restart
						// cleared asyncResults, are ignored.
						if (asyncResults.TryGetValue(p.requestId,out asyncResult)){
							asyncResult._done = true;
							asyncResult._result = p.result;
							asyncResults.Remove (p.requestId);
						}
					}
					break;
				case ChatOpcode.ReceiveChatMessage:
					{
						ReceiveChatMessagePacket p = (ReceiveChatMessagePacket)(packet);
						if (config.onReceiveChatMessage != null){
							config.onReceiveChatMessage (p.target,p.targetIdentifier,p.chatMessage);
						}
					}
					break;
				
				case ChatOpcode.Pong:
					{
						PongPacket p = (PongPacket)packet;
						if (asyncResults.TryGetValue(p.requestId,out asyncResult)){
							asyncResult._done = true;
							// A Pong carries no result code, so a matched Ping always completes
							// with None.
							asyncResult._result = ChatErrorCode.None;
							asyncResults.Remove (p.requestId);
						}
					}
					break;
				case ChatOpcode.GetChannelReply:
					{
						GetChannelReplyPacket p = (GetChannelReplyPacket)packet;
						if (asyncResults.TryGetValue(p.requestId,out asyncResult)){
							asyncResult._done = true;
							asyncResult._result = p.result;
							// The map stores the base type, so the typed value is set only when
							// the handle is of the expected subclass.
							GetChannelAsyncResult getChannelResult = asyncResult as GetChannelAsyncResult;
							if (getChannelResult != null){
								getChannelResult._channelId = p.channelId;
							}
							asyncResults.Remove (p.requestId);
						}
					}
					break;
				case ChatOpcode.QueryUserReply:
					{
						QueryUserReplyPacket p = (QueryUserReplyPacket)packet;
						if (asyncResults.TryGetValue(p.requestId,out asyncResult)){
							asyncResult._done = true;
							asyncResult._result = p.result;
							QueryUserAsyncResult queryUserResult = asyncResult as QueryUserAsyncResult;
							if (queryUserResult != null){
								queryUserResult._userid = p.userid;
							}
							asyncResults.Remove (p.requestId);
						}
					}
					break;
				}
			}
		}
	}
}
