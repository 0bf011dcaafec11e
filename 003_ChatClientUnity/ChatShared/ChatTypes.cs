using System;
using System.IO;

namespace ChatShared
{
	public enum ChatErrorCode : byte
	{
		None,
		Unknown,
		Cancelled,
		NetError,
		NotFound,
		InvalidParam
	}

	/// <summary>
	/// One byte on the wire, right after the frame's length.
	/// </summary>
	public enum ChatOpcode : byte
	{
		Null,
		Login,
		LoginReply,
		Kick,
		Ping,
		Pong,
		GetChannel,
		GetChannelReply,
		JoinChannel,
		LeaveChannel,
		SetChannelOption,
		QueryChatHistory,
		SendChatMessage,
		SendChatMessageReply,
		ReceiveChatMessage,
		QueryUser,
		QueryUserReply
	}

	public enum LoginMethod : byte
	{
		Guest
	}

	public enum ChatMessageTarget : byte
	{
		Channel,
		User
	}

	/// <summary>
	/// While Mute is set, the member gets no messages of that channel.
	/// </summary>
	public enum ChatChannelOptionBool : byte
	{
		Mute
	}

	public class ChatMessage
	{
		public long sender;
		public DateTime timestamp;
		public string text;

		internal void Write (BinaryWriter w)
		{
			w.Write (sender);
			w.Write (timestamp.Ticks);
			w.Write (text);
		}

		internal static ChatMessage Read (BinaryReader r)
		{
			ChatMessage msg = new ChatMessage ();
			msg.sender = r.ReadInt64 ();
			msg.timestamp = new DateTime (r.ReadInt64 ());
			msg.text = r.ReadString ();
			return msg;
		}
	}
}
