/// <summary>
/// Assembles little-endian 32- and 16-bit integers from bytes given lowest first.
/// </summary>
public static class Utils
{
    public static int swp(byte a, byte b, byte c, byte d)
    {
        return (b << 8) + (c << 16) + (d << 24) + a;
    }

    public static int byte_swap(byte a, byte b)
    {
        return (b << 8) + a;
    }
}
