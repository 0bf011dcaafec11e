/*
 * Defines each chat packet's body: every class writes its fields in a fixed order in Write and
 * reads them back in the same order in Read, so the two must change together. Serialize and
 * Deserialize wrap the caller's stream, call those overrides and leave the stream open.
 * PacketBase<T> adds a reusable instance per thread. RequestIdPacket<T> and ChannelPacket<T> give
 * several packets one shared layout.
 */
using System;
using System.IO;
using System.Text;

namespace ChatShared.Packets
{
	/// <summary>
	/// A packet's body: numbers little-endian, strings UTF-8 with their length in front.
	/// </summary>
	public abstract class PacketBase
	{
		protected abstract void Write (BinaryWriter w);
		protected abstract void Read (BinaryReader r);

		public void Serialize (Stream stream)
		{
			// leaveOpen is true, so disposing the writer flushes its bytes into the caller's
			// stream without closing it, and the stream stays writable for what comes next.
			using (BinaryWriter w = new BinaryWriter (stream, Encoding.UTF8, true)){
				Write (w);
			}
		}

		public void Deserialize (Stream stream)
		{
			// leaveOpen is true, so the stream outlives the reader; a body shorter than its fields
			// makes Read throw EndOfStreamException to the caller.
			using (BinaryReader r = new BinaryReader (stream, Encoding.UTF8, true)){
				Read (r);
			}
		}

		/// <summary>
		/// Hex dump of the whole stream for a debugger's output; the position is not moved.
		/// </summary>
		public static void Dump (string title, MemoryStream stream)
		{
			// GetBuffer returns the whole backing array, which is often longer than the data, so
			// only Length bytes are dumped; Debug.WriteLine runs only in builds with DEBUG
			// defined.
			System.Diagnostics.Debug.WriteLine (title + BitConverter.ToString (stream.GetBuffer (), 0, (int)stream.Length));
		}
	}

	/// <summary>
	/// GetTemp gives one instance per thread, reused for each packet sent.
	/// </summary>
	public abstract class PacketBase<T> : PacketBase where T : PacketBase<T>, new()
	{
		/// <summary>
		/// An initializer on a ThreadStatic field would run for the first thread only, so the lazy
		/// null check in GetTemp is what gives every other thread its own instance.
		/// </summary>
		[ThreadStatic]
		static T temp;

		/// <summary>
		/// One thread gets the same object on every call, with each field still holding the last
		/// packet's value, so a caller must set every field it sends and be done with the instance
		/// before the next GetTemp.
		/// </summary>
		public static T GetTemp ()
		{
			if (temp == null){
				temp = new T ();
			}
			return temp;
		}
	}

	public class LoginPacket : PacketBase<LoginPacket>
	{
		public byte reserved;
		public LoginMethod method;
		/// <summary>
		/// Starts empty rather than null, so Write on a packet with no body writes a zero length
		/// instead of throwing NullReferenceException.
		/// </summary>
		private byte[] body = new byte[0];

		/// <summary>
		/// Each call replaces body with fresh bytes, so a reused instance keeps nothing old; each
		/// string goes out as UTF-8 after a 7-bit-encoded length, e.g. "ab" becomes 02 61 62.
		/// </summary>
		public void WriteGuestMethodBody (string identifier, string nickname)
		{
			MemoryStream ms = new MemoryStream ();
			using (BinaryWriter w = new BinaryWriter (ms, Encoding.UTF8)){
				w.Write (identifier);
				w.Write (nickname);
			}
			body = ms.ToArray ();
		}

		public void ReadGuestMethodBody (out string identifier, out string nickname)
		{
			using (BinaryReader r = new BinaryReader (new MemoryStream (body), Encoding.UTF8)){
				identifier = r.ReadString ();
				nickname = r.ReadString ();
			}
		}

		protected override void Write (BinaryWriter w)
		{
			w.Write (reserved);
			w.Write ((byte)method);
			// The 4-byte length before the bytes tells Read how many to take: a 10-byte body goes
			// out as 0A 00 00 00 and then the 10 bytes.
			w.Write (body.Length);
			w.Write (body);
		}

		protected override void Read (BinaryReader r)
		{
			reserved = r.ReadByte ();
			method = (LoginMethod)r.ReadByte ();
			// ReadBytes returns a shorter array without throwing if the stream ends early, so a
			// cut body only shows up later in ReadGuestMethodBody; a negative length throws here.
			body = r.ReadBytes (r.ReadInt32 ());
		}
	}

	public class LoginReplyPacket : PacketBase<LoginReplyPacket>
	{
		public ChatErrorCode result;
		public long userid;

		protected override void Write (BinaryWriter w) { w.Write ((byte)result); w.Write (userid); }
		protected override void Read (BinaryReader r) { result = (ChatErrorCode)r.ReadByte (); userid = r.ReadInt64 (); }
	}

	public class KickPacket : PacketBase<KickPacket>
	{
		protected override void Write (BinaryWriter w) {}
		protected override void Read (BinaryReader r) {}
	}

	/// <summary>
	/// A body of one request id: PingPacket and PongPacket.
	/// </summary>
	public abstract class RequestIdPacket<T> : PacketBase<T> where T : RequestIdPacket<T>, new()
	{
		public int requestId;

		/// <summary>
		/// Ping and Pong share this 4-byte body, so the bytes of a Ping read back as a Pong with
		/// the same requestId.
		/// </summary>
		protected override void Write (BinaryWriter w) { w.Write (requestId); }
		protected override void Read (BinaryReader r) { requestId = r.ReadInt32 (); }
	}

	public class PingPacket : RequestIdPacket<PingPacket> {}

	public class PongPacket : RequestIdPacket<PongPacket> {}

	/// <summary>
	/// An empty name asks for a new anonymous channel.
	/// </summary>
	public class GetChannelPacket : PacketBase<GetChannelPacket>
	{
		public int requestId;
		public string name;

		protected override void Write (BinaryWriter w) { w.Write (requestId); w.Write (name); }
		protected override void Read (BinaryReader r) { requestId = r.ReadInt32 (); name = r.ReadString (); }
	}

	public class GetChannelReplyPacket : PacketBase<GetChannelReplyPacket>
	{
		public int requestId;
		public ChatErrorCode result;
		public long channelId;

		protected override void Write (BinaryWriter w) { w.Write (requestId); w.Write ((byte)result); w.Write (channelId); }
		protected override void Read (BinaryReader r) { requestId = r.ReadInt32 (); result = (ChatErrorCode)r.ReadByte (); channelId = r.ReadInt64 (); }
	}

	/// <summary>
	/// A body of one channel id: JoinChannelPacket and LeaveChannelPacket.
	/// </summary>
	public abstract class ChannelPacket<T> : PacketBase<T> where T : ChannelPacket<T>, new()
	{
		public long channel;

		protected override void Write (BinaryWriter w) { w.Write (channel); }
		protected override void Read (BinaryReader r) { channel = r.ReadInt64 (); }
	}

	public class JoinChannelPacket : ChannelPacket<JoinChannelPacket> {}

	public class LeaveChannelPacket : ChannelPacket<LeaveChannelPacket> {}

	public class SetChannelOptionPacket : PacketBase<SetChannelOptionPacket>
	{
		public long channel;
		public ChatChannelOptionBool option;
		public bool value;

		/// <summary>
		/// Only option and value are set; channel keeps its previous value, which on a GetTemp
		/// instance is whatever the last packet used.
		/// </summary>
		public void SetOption (ChatChannelOptionBool option, bool value)
		{
			this.option = option;
			this.value = value;
		}

		protected override void Write (BinaryWriter w) { w.Write (channel); w.Write ((byte)option); w.Write (value); }
		protected override void Read (BinaryReader r) { channel = r.ReadInt64 (); option = (ChatChannelOptionBool)r.ReadByte (); value = r.ReadBoolean (); }
	}

	/// <summary>
	/// Asks for up to count messages stamped before beforeTime (ticks); they come back in one
	/// ReceiveChatMessagePacket.
	/// </summary>
	public class QueryChatHistoryPacket : PacketBase<QueryChatHistoryPacket>
	{
		public long beforeTime;
		public int count;
		public ChatMessageTarget target;
		public long targetIdentifier;

		protected override void Write (BinaryWriter w) { w.Write (beforeTime); w.Write (count); w.Write ((byte)target); w.Write (targetIdentifier); }
		protected override void Read (BinaryReader r) { beforeTime = r.ReadInt64 (); count = r.ReadInt32 (); target = (ChatMessageTarget)r.ReadByte (); targetIdentifier = r.ReadInt64 (); }
	}

	public class SendChatMessagePacket : PacketBase<SendChatMessagePacket>
	{
		public int requestId;
		public ChatMessageTarget target;
		public long targetIdentifier;
		public ChatMessage chatMessage;

		protected override void Write (BinaryWriter w)
		{
			w.Write (requestId);
			w.Write ((byte)target);
			w.Write (targetIdentifier);
			// chatMessage must be set: its sender, timestamp ticks and text follow the 13-byte
			// header (4 + 1 + 8), and a null message throws here.
			chatMessage.Write (w);
		}

		protected override void Read (BinaryReader r)
		{
			requestId = r.ReadInt32 ();
			target = (ChatMessageTarget)r.ReadByte ();
			targetIdentifier = r.ReadInt64 ();
			chatMessage = ChatMessage.Read (r);
		}
	}

	public class SendChatMessageReplyPacket : PacketBase<SendChatMessageReplyPacket>
	{
		public int requestId;
		public ChatErrorCode result;

		protected override void Write (BinaryWriter w) { w.Write (requestId); w.Write ((byte)result); }
		protected override void Read (BinaryReader r) { requestId = r.ReadInt32 (); result = (ChatErrorCode)r.ReadByte (); }
	}

	/// <summary>
	/// targetIdentifier is the channel's id, or for a User message the other user's id.
	/// </summary>
	public class ReceiveChatMessagePacket : PacketBase<ReceiveChatMessagePacket>
	{
		public ChatMessageTarget target;
		public long targetIdentifier;
		public ChatMessage[] chatMessage;

		protected override void Write (BinaryWriter w)
		{
			w.Write ((byte)target);
			w.Write (targetIdentifier);
			// The count goes first so Read can size the array; an empty array is written as just
			// the count 0.
			w.Write (chatMessage.Length);
			foreach (ChatMessage msg in chatMessage){
				msg.Write (w);
			}
		}

		protected override void Read (BinaryReader r)
		{
			target = (ChatMessageTarget)r.ReadByte ();
			targetIdentifier = r.ReadInt64 ();
			// A count of 0 gives an empty array, and a negative count makes the array creation
			// throw OverflowException.
			chatMessage = new ChatMessage[r.ReadInt32 ()];
			for (int i = 0; i < chatMessage.Length; i++){
				chatMessage[i] = ChatMessage.Read (r);
			}
		}
	}

	public class QueryUserPacket : PacketBase<QueryUserPacket>
	{
		public int requestId;
		public string identifier;

		protected override void Write (BinaryWriter w) { w.Write (requestId); w.Write (identifier); }
		protected override void Read (BinaryReader r) { requestId = r.ReadInt32 (); identifier = r.ReadString (); }
	}

	public class QueryUserReplyPacket : PacketBase<QueryUserReplyPacket>
	{
		public int requestId;
		public ChatErrorCode result;
		public long userid;

		protected override void Write (BinaryWriter w) { w.Write (requestId); w.Write ((byte)result); w.Write (userid); }
		protected override void Read (BinaryReader r) { requestId = r.ReadInt32 (); result = (ChatErrorCode)r.ReadByte (); userid = r.ReadInt64 (); }
	}
}
