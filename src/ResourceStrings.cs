/*
 * Decodes strings by integer id from an embedded manifest resource and caches them. DecodeString
 * locks the shared StringCache and returns a cached string when present. Otherwise, on first use,
 * it opens the resource through BinaryStreamReader, reads a key header and derives a seed from
 * startupCheck (set by the static constructor from its caller's frame) and
 * IntegrityCheck.ComputeLicenseKey. The id xored with the seed gives a stream position, where a
 * record carries an optional key, a flag-and-length header and a payload. Scrambler.Scramble, a
 * public-key-token xor and optionally Decompress turn that payload into text. A path-dependent
 * state field decides whether the decoded text is kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

internal static partial class ResourceStrings
{
    /// <summary>
    /// Reads little-endian integers and byte blocks from the resource stream, reusing one 4-byte
    /// scratch buffer for every integer read.
    /// </summary>
    private sealed class BinaryStreamReader
    {
        public BinaryStreamReader(Stream stream)
        {
            this.stream = stream;
            this.buffer = new byte[4];
        }

        public Stream GetStream()
        {
            return this.stream;
        }

        public short ReadInt16()
        {
            this.FillBuffer(2);
            // The low byte comes first: 0x34 followed by 0x12 gives 0x1234.
            return (short)(this.buffer[0] | (this.buffer[1] << 8));
        }

        public int ReadInt32()
        {
            this.FillBuffer(4);
            return this.buffer[0] | (this.buffer[1] << 8) | (this.buffer[2] << 0x10) | (this.buffer[3] << 0x18);
        }

        private void ThrowEndOfStream()
        {
            throw new EndOfStreamException();
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. A return of 0 means end of
        /// stream and throws EndOfStreamException rather than leaving part of the buffer stale.
        /// </summary>
        private void FillBuffer(int count)
        {
            int offset = 0;
            int read = 0;

            if (count == 1)
            {
                read = this.stream.ReadByte();
                if (read == -1)
                {
                    ThrowEndOfStream();
                }

                this.buffer[0] = (byte)read;
                return;
            }

            do
            {
                read = this.stream.Read(this.buffer, offset, count - offset);
                if (read == 0)
                {
                    ThrowEndOfStream();
                }
                offset += read;
            }
            while (offset < count);
        }

        /// <summary>
        /// Clears the field before closing, so a second Close does nothing. Later reads through
        /// this object fail because the stream and buffer are gone.
        /// </summary>
        public void Close()
        {
            Stream stream = this.stream;
            this.stream = null;

            if (stream != null)
            {
                stream.Close();
            }
            this.buffer = null;
        }

        /// <summary>
        /// Unlike the integer reads, end of stream is not an error here. The array is trimmed to
        /// the bytes actually read, so asking for 10 bytes with 6 left returns 6.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            byte[] buffer = new byte[count];
            int offset = 0;

            do
            {
                // Passing the remaining count keeps offset + count within the buffer on every
                // pass.
                int read = this.stream.Read(buffer, offset, count);

                if (read == 0)
                {
                    break;
                }

                offset += read;
                count -= read;
            }
            while (count > 0);

            if (offset != buffer.Length)
            {
                byte[] destinationArray = new byte[offset];
                Buffer.BlockCopy(buffer, 0, destinationArray, 0, offset);
                buffer = destinationArray;
            }
            return buffer;
        }

        private Stream stream;
        private byte[] buffer;
    }

    /// <summary>
    /// An open-addressing table from int id to string with linear probing. Capacity is always a
    /// power of two, so key &amp; (length - 1) picks the home slot, and a null Value marks an empty
    /// slot.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class StringCache
    {
        internal struct CacheEntry
        {
            public int Key;
            public string Value;
        }

        public StringCache()
        {
            this.entries = new CacheEntry[0x10];
        }

        /// <summary>
        /// Capacity doubles from 16 until it reaches twice the request: 60 asks for 120, giving 16,
        /// 32, 64 and then 128. If doubling overflows to a negative number, 16 is used instead.
        /// </summary>
        public StringCache(int requestedCapacity)
        {
            int num = 0x10;
            requestedCapacity <<= 1;

            while ((num < requestedCapacity) && (num > 0))
            {
                num = num << 1;
            }

            if (num < 0)
            {
                num = 0x10;
            }

            this.entries = new CacheEntry[num];
        }

        public int GetCount()
        {
            return this.count;
        }

        /// <summary>
        /// Rehashes every occupied slot into a table twice as long and recounts the entries. If
        /// doubling would overflow, the table stays as it is.
        /// </summary>
        private void Grow()
        {
            CacheEntry[] iTEMS = this.entries;
            int length = iTEMS.Length;
            int num2 = length << 1;

            if (num2 <= 0)
            {
                return;
            }

            CacheEntry[] array = new CacheEntry[num2];
            int num4 = 0;

            for (int i = 0; i < length; i++)
            {
                string iD = iTEMS[i].Value;

                if (iD != null)
                {
                    int requestedHash = iTEMS[i].Key;
                    int index = requestedHash & (num2 - 1);

                    while (true)
                    {
                        if (array[index].Value == null)
                        {
                            array[index].Value = iD;
                            array[index].Key = requestedHash;
                            num4++;

                            break;
                        }

                        index++;

                        if (index >= num2)
                        {
                            index = 0;
                        }
                    }
                }
            }

            this.entries = array;
            this.count = num4;
        }

        /// <summary>
        /// Probes from the home slot until the key matches or an empty slot ends the run, returning
        /// null when the id is absent. Id 0 matches an empty slot's default key, but that slot's
        /// Value is null, so the result is still null.
        /// </summary>
        public string Find(int requestedHash)
        {
            CacheEntry[] iTEMS = this.entries;
            int length = iTEMS.Length;
            int index = requestedHash & (length - 1);

            string result = null;

            while (true)
            {
                if (iTEMS[index].Key == requestedHash)
                {
                    result = iTEMS[index].Value;
                    break;
                }
                else if (iTEMS[index].Value == null)
                {
                    break;
                }

                index++;

                if (index >= length)
                {
                    index = 0;
                }
            }

            return result;
        }

        /// <summary>
        /// An existing key has its value replaced with no change to count. A new key takes the
        /// first empty slot in its probe run, and once count exceeds half the length the table
        /// grows, which keeps at least one slot empty so Find's loop ends.
        /// </summary>
        public void Insert(int requestedHash, string value)
        {
            CacheEntry[] itemsCopy = this.entries;
            int length = itemsCopy.Length;

            int presizeLimit = length >> 1;
            int index = requestedHash & (length - 1);

            while (true)
            {
                int id = itemsCopy[index].Key;
                bool isEmpty = itemsCopy[index].Value == null;

                if ((id == requestedHash) ||
                    isEmpty)
                {
                    itemsCopy[index].Value = value;

                    if (isEmpty)
                    {
                        itemsCopy[index].Key = requestedHash;

                        this.count++;
                        if (this.count > presizeLimit)
                        {
                            this.Grow();
                        }
                    }

                    return;
                }

                index++;

                if (index >= length)
                {
                    index = 0;
                }
            }
        }

        private CacheEntry[] entries;

        private int count;
    }

    /// <summary>
    /// The lock covers the cache, the reader's stream position and all static fields, so concurrent
    /// callers cannot interleave seeks and reads.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string DecodeString(int id)
    {
        lock (ResourceStrings.cache)
        {
            string text;
            int offset;
            int mixedSeed;
            int header;
            byte[] key;

            // Loops only to follow redirect records; each pass tries the cache for the current id
            // before reading the stream.
            while (true)
            {
                text = ResourceStrings.cache.Find(id);

                if (text != null)
                {
                    return text;
                }

                // Runs on first use, and again after the reader has been released at 60 cached
                // entries.
                if (ResourceStrings.reader == null)
                {
                    Assembly executingAssembly = Assembly.GetExecutingAssembly();

                    // With state still 0 on first use and the usual caller (a frame whose
                    // declaring type is neither RuntimeMethodHandle nor null), the xors below
                    // cancel: 1610370 ^ 6471 ^ 128 ^ 160 ^ 6503 is 1610370 again.
                    ResourceStrings.state |= 1610370;

                    // Builds the manifest resource name from packed ints, two UTF-16 code units
                    // per int, taking the low and high halves in the order each line gives.
                    StringBuilder builder = new StringBuilder();
                    int part = 537534469;
                    builder.Append((char)part).Append((char)(part >> 16));
                    part = 537534464;
                    builder.Append((char)(part >> 16)).Append((char)part);
                    part = 537403401;
                    builder.Append((char)part).Append((char)(part >> 16));
                    part = 537468939;
                    builder.Append((char)part).Append((char)(part >> 16));
                    part = 8199;
                    builder.Append((char)part);

                    Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(builder.ToString());
                    // Skips this method's own frame, so frame 0 is the caller of DecodeString.
                    StackTrace stackTrace = new StackTrace(1, false);
                    ResourceStrings.state ^= 6471;

                    StackFrame frame = stackTrace.GetFrame(0);
                    MethodBase method = (frame == null) ? null : frame.GetMethod();
                    ResourceStrings.state ^= 128;

                    Type callerType = (method == null) ? null : method.DeclaringType;

                    if (frame == null)
                    {
                        ResourceStrings.state ^= 219315;
                    }

                    bool flag = callerType == typeof(System.RuntimeMethodHandle);
                    ResourceStrings.state ^= 160;

                    if (flag == false)
                    {
                        flag = callerType == null;
                        if (flag != false)
                        {
                            ResourceStrings.state ^= 219283;
                        }
                    }

                    if (flag == !(stackTrace == null))
                    {
                        ResourceStrings.state ^= 0x20;
                    }

                    ResourceStrings.state ^= 6503;

                    ResourceStrings.reader = new BinaryStreamReader(manifestResourceStream);

                    // The first 16-bit field is unmasked with a constant. A nonzero value is the
                    // length of one key shared by all records; zero means a second field gives the
                    // per-record key length.
                    short sharedLength = (short)(ResourceStrings.reader.ReadInt16() ^ -19262);

                    if (sharedLength == 0)
                    {
                        ResourceStrings.keyLength = (short)(ResourceStrings.reader.ReadInt16() ^ -4556);
                    }
                    else
                    {
                        ResourceStrings.sharedKey = ResourceStrings.reader.ReadBytes((int)sharedLength);
                    }

                    AssemblyName name;

                    try
                    {
                        name = executingAssembly.GetName();
                    }
                    catch
                    {
                        name = new AssemblyName(executingAssembly.FullName);
                    }
                    // Kept for the per-byte xor of payloads. It is null for an unsigned assembly,
                    // which turns that xor off on the usual path.
                    ResourceStrings.publicKeyToken = name.GetPublicKeyToken();

                    if ((ResourceStrings.publicKeyToken != null) && (ResourceStrings.publicKeyToken.Length == 0x0))
                    {
                        ResourceStrings.publicKeyToken = null;
                    }

                    // Mixes startupCheck, the low 32 bits of ComputeLicenseKey and fixed constants
                    // into the seed. startupCheck is then zeroed, so it feeds only this
                    // derivation.
                    mixedSeed = ResourceStrings.startupCheck;
                    mixedSeed ^= 79837243;
                    ResourceStrings.startupCheck = 0;
                    long licenseKey = IntegrityCheck.ComputeLicenseKey();
                    mixedSeed ^= (int)(uint)licenseKey;
                    mixedSeed ^= 1609579555;
                    mixedSeed ^= 715364;
                    mixedSeed ^= -255364413;
                    // Masking with 0x0FFFFF72 and xoring with 6788 maps the usual 1610370 to
                    // 1607814: 0x189282 & 0x0FFFFF72 = 0x189202, and 0x189202 ^ 0x1A84 = 0x188886.
                    ResourceStrings.state = (ResourceStrings.state & 268435314) ^ 6788;
                    ResourceStrings.seed = mixedSeed;

                    // If the static constructor did not see a caller from this assembly, state is
                    // forced to 43962. Every later call then returns the fixed placeholder below
                    // without reading the stream.
                    if ((ResourceStrings.callerFlags & CallerFlags.OwnAssembly) == 0)
                    {
                        ResourceStrings.state = 43962;
                    }
                }
                else
                {
                    mixedSeed = ResourceStrings.seed;
                }

                if (ResourceStrings.state == 43962)
                {
                    return new string(new char[] { (char)88, '0', (char)88 });
                }

                // The record's stream position is the id xored with the seed and two constants, so
                // a different seed lands on a different position.
                offset = id ^ -2073895405 ^ mixedSeed;
                offset ^= 1875422421;

                ResourceStrings.reader.GetStream().Position = offset;

                if (ResourceStrings.sharedKey != null)
                {
                    key = ResourceStrings.sharedKey;
                }
                else
                {
                    short length;

                    // A keyLength of -1 means each record stores its own key length, unmasked with
                    // a constant and the record's offset.
                    if (ResourceStrings.keyLength == -1)
                    {
                        length = (short)(ResourceStrings.reader.ReadInt16() ^ 25953 ^ offset);
                    }
                    else
                    {
                        length = ResourceStrings.keyLength;
                    }

                    if (length == 0)
                    {
                        key = null;
                    }
                    else
                    {
                        key = ResourceStrings.reader.ReadBytes((int)length);
                        for (int i = 0; i != key.Length; i++)
                        {
                            // Each key byte is xored with one byte of the seed, cycling from the
                            // lowest: i = 5 gives (5 & 3) << 3 = 8, the second byte.
                            key[i] ^= (byte)(ResourceStrings.seed >> ((i & 3) << 3));
                        }
                    }
                }

                // The header is unmasked with the offset, a constant and the seed; -2 marks a
                // redirect record.
                header = ResourceStrings.reader.ReadInt32() ^ offset ^ 673474904 ^ mixedSeed;

                if (header != -2)
                {
                    break;
                }

                // The next four bytes hold the target id in mixed byte order (byte 2 → bits 0–7,
                // byte 0 → 8–15, byte 3 → 16–23, byte 1 → 24–31), xored with the negated mask. The
                // loop then looks up that id.
                byte[] redirect = ResourceStrings.reader.ReadBytes(4);
                id = 673474904 ^ mixedSeed;
                id = (redirect[2] | (redirect[3] << 16) | (redirect[0] << 8) | (redirect[1] << 24)) ^ -id;
            }

            // The top bits are flags: bit 30 skips caching, bit 31 marks compressed data and bit
            // 29 marks one byte per char. The mask keeps bits 0–27 as the payload length in bytes.
            bool skipCache = (header & 1073741824) != 0;
            bool compressed = (header & int.MinValue) != 0;
            bool singleByte = (header & 536870912) != 0;

            header &= 268435455;

            // Scrambler.Scramble works in place on the bytes just read, which may be fewer than
            // header if the stream ends early.
            byte[] inArray = Scrambler.Scramble(key, ResourceStrings.reader.ReadBytes(header));

            // With state at 1607814 the right-hand side is false, so the xor runs exactly when a
            // public key token exists.
            if ((ResourceStrings.publicKeyToken != null) != (ResourceStrings.state != 1607814))
            {
                for (int i = 0; i < header; i++)
                {
                    // The 8-byte token repeats every 8 payload bytes, each byte rotated left by 3,
                    // so 0x81 becomes 0x0C.
                    byte tokenByte = ResourceStrings.publicKeyToken[i & 7];
                    tokenByte = (byte)((tokenByte << 3) | (tokenByte >> 5));
                    inArray[i] = (byte)(inArray[i] ^ tokenByte);
                }
            }

            int check = ResourceStrings.state - 12;
            int byteCount;
            byte[] bytes;

            if (!compressed)
            {
                byteCount = header;
                bytes = inArray;
            }
            else
            {
                // A compressed payload starts with its decoded length in mixed byte order (byte 2
                // → bits 0–7, byte 3 → 8–15, byte 0 → 16–23, byte 1 → 24–31). The compressed data
                // follows at offset 4.
                byteCount = inArray[2] | (inArray[0] << 16) | (inArray[3] << 8) | (inArray[1] << 24);
                bytes = new byte[byteCount];
                Decompress(inArray, 4, bytes);
            }

            // check equals 1607802 exactly when state is 1607814. In that case each byte becomes
            // one char from 0 to 255; otherwise the bytes are read as UTF-16 little-endian.
            if (singleByte && check == 1607802)
            {
                char[] chars = new char[byteCount];
                for (int i = 0; i < byteCount; i++)
                {
                    chars[i] = (char)bytes[i];
                }
                text = new string(chars);
            }
            else
            {
                text = Encoding.Unicode.GetString(bytes, 0, bytes.Length);
            }

            // Starting from 1607802: 1607802 & 3 = 2, and (127 + 2) << 5 = 4128, giving 1611930,
            // so the usual path keeps the decoded text. Any other state replaces the text with a
            // number formatted by a one-character format string.
            check += (127 + (3 & check)) << 5;

            if (check != 1611930)
            {
                int value = (header + id) ^ 936568 ^ (check & 1293);
                StringBuilder format = new StringBuilder();
                int formatCode = 88;
                format.Append((char)(byte)formatCode);
                text = value.ToString(format.ToString());
            }

            // Cached strings are interned so repeated lookups share one instance. Records flagged
            // to skip caching are decoded again on every call.
            if (!skipCache)
            {
                text = string.Intern(text);
                ResourceStrings.cache.Insert(id, text);

                // At 60 entries, the number the cache was sized for, the stream and key material
                // are released, and cached ids keep resolving from the cache.
                if (ResourceStrings.cache.GetCount() == 60)
                {
                    ResourceStrings.reader.Close();
                    ResourceStrings.reader = null;
                    ResourceStrings.publicKeyToken = null;
                    ResourceStrings.sharedKey = null;
                }
            }

            return text;
        }
    }

    /// <summary>
    /// Expands LZ-style data. A flag byte precedes each group of eight items and is read from its
    /// lowest bit up: mask starts at 0x80, so the first shift reaches 0x100 and loads the flag
    /// byte. A set bit means a two-byte back-reference, a clear bit one literal byte, and decoding
    /// stops when output is full.
    /// </summary>
    private static void Decompress(byte[] input, int inputOffset, byte[] output)
    {
        int position = 0;
        int flags = 0;
        int mask = 0x80;
        int length = output.Length;
        while (position < length)
        {
            if ((mask = mask << 1) == 0x100)
            {
                mask = 1;
                flags = input[inputOffset++];
            }

            if ((flags & mask) != 0)
            {
                // Length is the top six bits of the first byte plus 3 (3–66). Distance is the low
                // two bits of that byte followed by all of the next byte (0–1023). For example,
                // bytes 0x05 and 0x10 copy 4 bytes from 272 positions back.
                int count = (input[inputOffset] >> 2) + 3;
                int distance = ((input[inputOffset] << 8) | input[inputOffset + 1]) & 0x3ff;
                inputOffset += 2;

                int source = position - distance;

                // A reference that points before the start of output ends decoding, leaving the
                // rest of output zero.
                if (source < 0)
                {
                    return;
                }

                // Copying one byte at a time lets a reference overlap its own output, so distance
                // 1 with length 5 repeats the last byte five times.
                while (((count = count - 1) >= 0) && (position < length))
                {
                    output[position++] = output[source++];
                }
            }
            else
            {
                output[position++] = input[inputOffset++];
            }
        }
    }

    /// <summary>
    /// The frame directly above this constructor is whatever triggered type initialization. Its
    /// declaring type is classed as RuntimeMethodHandle, unknown, another assembly or this
    /// assembly. Each case sets its CallerFlags bit and folds its own constant into startupCheck,
    /// so the seed derived in DecodeString depends on which branch ran.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static ResourceStrings()
    {
        // Sized for 60 strings, the count at which DecodeString releases the reader.
        ResourceStrings.cache = new StringCache(60);

        StackTrace trace = new StackTrace(1, false);
        StackFrame frame = trace.GetFrame(0);

        int check = -672203792 ^ 314203620;

        MethodBase method = (frame == null) ? null : frame.GetMethod();

        if (frame != null)
        {
            check ^= 314179584;
        }

        Type type = (method == null) ? null : method.DeclaringType;

        if (type == typeof(System.RuntimeMethodHandle))
        {
            ResourceStrings.callerFlags |= CallerFlags.RuntimeHandle;
            check ^= 807;
        }
        else if (type == null)
        {
            check ^= 37046;
            ResourceStrings.callerFlags |= CallerFlags.Unknown;
        }
        else if (type.Assembly != typeof(ResourceStrings).Assembly)
        {
            ResourceStrings.callerFlags |= CallerFlags.OtherAssembly;
            check ^= 724202217;
        }
        else
        {
            ResourceStrings.callerFlags |= CallerFlags.OwnAssembly;
            check ^= 24036;
        }

        ResourceStrings.startupCheck += check;
    }

    private static StringCache cache;
    /// <summary>
    /// Null until the first decode, and null again after release at 60 cached strings.
    /// </summary>
    private static BinaryStreamReader reader;

    /// <summary>
    /// Set only when the resource header gives a nonzero shared key length; otherwise per-record
    /// keys are read.
    /// </summary>
    private static byte[] sharedKey;

    private static short keyLength;

    /// <summary>
    /// Holds 1607814 on the usual path, which keeps the decoded text; 43962 forces the placeholder
    /// result.
    /// </summary>
    private static int state;
    private static byte[] publicKeyToken;
    /// <summary>
    /// Set once per reader initialization; also supplies the bytes that unmask per-record keys.
    /// </summary>
    private static int seed;
    private static int startupCheck;
    private static CallerFlags callerFlags;
}
