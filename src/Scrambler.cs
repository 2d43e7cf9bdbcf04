/// <summary>
/// Transforms data in place and returns the same array. Each byte is xored with key[1], with
/// (previous + 3), where previous is the prior input byte, and with one byte of a linear
/// congruential generator. The generator is seeded from key[0], key[2] and the length, and is
/// stepped once per two bytes, low byte first.
/// </summary>
internal static class Scrambler
{
    public static byte[] Scramble(byte[] key, byte[] data)
    {
        byte seedByte = key[1];
        int length = data.Length;
        byte previous = (byte)(((length) + 11) ^ (((int)seedByte) + 7));
        uint random = (uint)((key[0]) + (key[2] << 8)) + (((uint)previous) << 3);

        ushort bits = 0;

        for (int i = 0; i < length; i++)
        {
            if ((i & 1) == 0)
            {
                random = (random * 214013) + 0x269ec3;
                bits = (ushort)(random >> 0x10);
            }
            byte randomByte = (byte)bits;
            bits = (ushort)(bits >> 8);
            byte original = data[i];
            data[i] = (byte)((original ^ seedByte) ^ ((previous + 3) ^ randomByte));
            previous = original;
        }

        return data;
    }
}
