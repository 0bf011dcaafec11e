// Stand-in for the game's chat server: the frame ChatClient puts around a packet, a 4-byte
// little-endian length that counts itself, the opcode byte, the body.
using System.IO;
using ChatShared;
using ChatShared.Packets;
using ChatShared.MiscUtil.Conversion;

public static class ChatFrame
{
	public static void Write (Stream stream, ChatOpcode opcode, PacketBase packet)
	{
		MemoryStream ms = new MemoryStream ();
		ms.Write (new byte[4], 0, 4);
		ms.WriteByte ((byte)opcode);
		packet.Serialize (ms);
		EndianBitConverter.Little.GetBytes ((int)ms.Length).CopyTo (ms.GetBuffer (), 0);
		stream.Write (ms.GetBuffer (), 0, (int)ms.Length);
	}

	/// <summary>
	/// False at the end of the stream, or on a frame too short to hold an opcode.
	/// </summary>
	public static bool Read (Stream stream, out ChatOpcode opcode, out MemoryStream body)
	{
		opcode = ChatOpcode.Null;
		body = null;
		byte[] head = new byte[4];
		if (stream.ReadAtLeast (head, 4, false) < 4){
			return false;
		}
		int length = EndianBitConverter.Little.ToInt32 (head, 0);
		if (length < 5){
			return false;
		}
		byte[] rest = new byte[length - 4];
		if (stream.ReadAtLeast (rest, rest.Length, false) < rest.Length){
			return false;
		}
		opcode = (ChatOpcode)rest[0];
		body = new MemoryStream (rest, 1, rest.Length - 1);
		return true;
	}

	public static T Read<T> (MemoryStream body) where T : PacketBase, new()
	{
		T packet = new T ();
		packet.Deserialize (body);
		return packet;
	}
}
