using System;
using System.Buffers.Binary;

namespace ChatShared.MiscUtil.Conversion
{
	/// <summary>
	/// Byte conversions in a fixed byte order, whatever the machine's.
	/// </summary>
	public class EndianBitConverter
	{
		public static EndianBitConverter Little { get; } = new EndianBitConverter ();

		public byte[] GetBytes (int value)
		{
			byte[] bytes = new byte[4];
			BinaryPrimitives.WriteInt32LittleEndian (bytes, value);
			return bytes;
		}

		public int ToInt32 (byte[] value, int startIndex)
		{
			return BinaryPrimitives.ReadInt32LittleEndian (value.AsSpan (startIndex, 4));
		}
	}
}
