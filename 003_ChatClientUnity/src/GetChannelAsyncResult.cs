/*
 * Handles returned by ChatService requests and polled by the caller: done turns true when
 * ChatService completes them from Update, Stop or an error restart, and result and the typed
 * values throw until then. Subclasses without members exist only to give each request its own
 * return type.
 */
using System;
namespace ChatClientUnity
{
	public class ChatServiceAsyncResultBase
	{
		internal bool _done;
		public bool done {
			get { return _done; }
		}

		/// <summary>
		/// Stays Unknown only while pending, because every path in ChatService that sets _done also
		/// assigns a result.
		/// </summary>
		internal ChatShared.ChatErrorCode _result = ChatShared.ChatErrorCode.Unknown;
		public ChatShared.ChatErrorCode result {
			get {
				if (!done){
					throw new System.Exception("Can not get result when operation is not done.");
				}
				return _result;
			}
		}
	}

	public class GetChannelAsyncResult : ChatServiceAsyncResultBase
	{
		/// <summary>
		/// Set only from a GetChannelReply, so a handle completed as Cancelled or NetError reads 0.
		/// </summary>
		internal long _channelId;
		public long channelId {
			get {
				if (!done){
					throw new System.Exception("Can not get result when operation is not done.");
				}
				return _channelId;
			}
		}
	}

	public class JoinChannelAsyncResult : ChatServiceAsyncResultBase
	{}

	public class LeaveChannelAsyncResult : ChatServiceAsyncResultBase
	{}

	public class SetChannelOptionAsyncResult : ChatServiceAsyncResultBase
	{}

	public class QueryHistoryAsyncResult : ChatServiceAsyncResultBase
	{}

	public class SendChatMessageAsyncResult : ChatServiceAsyncResultBase
	{}

	public class QueryUserAsyncResult : ChatServiceAsyncResultBase
	{
		internal long _userid;
		public long userid {
			get {
				if (!done){
					throw new System.Exception("Can not get result when operation is not done.");
				}
				return _userid;
			}
		}
	}

	public class PingAsyncResult : ChatServiceAsyncResultBase
	{}
}
