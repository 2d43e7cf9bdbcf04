/*
 * Computes a 64-bit value from the executing assembly's name, its public key token and metadata
 * tokens of its own nested types. The value is cached in a shared cipher object so that later
 * calls return the stored copy. ComputeLicenseKey first checks the calling assembly and a fixed
 * stack frame through IsTrustedCaller and CheckCallerFrame, and returns 0 when either check fails.
 * Under a lock on the shared TeaCipher, it decrypts the stored value. A result of 0 means nothing
 * is stored yet, so it hashes the identity bytes together with a seed from the SeedOne to SeedSix
 * chain, then encrypts the hash back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

internal static class IntegrityCheck
{
    /// <summary>
    /// This single instance holds the stored value in encrypted form and is also the lock that
    /// serializes ComputeLicenseKey.
    /// </summary>
    private static TeaCipher cipher = new TeaCipher();

    /// <summary>
    /// NoInlining keeps this method as its own stack frame, so GetCallingAssembly reports the real
    /// caller and CheckCallerFrame's fixed frame index lands on the expected method.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static long ComputeLicenseKey()
    {
        // A call from another assembly, or a failed frame check, gets 0 without touching the
        // cipher.
        bool flag = Assembly.GetCallingAssembly() != typeof(IntegrityCheck).Assembly;

        if (flag || !IntegrityCheck.IsTrustedCaller())
        {
            return 0x00;
        }

        long result;
        Assembly assembly;
        List<byte> list;

        lock (IntegrityCheck.cipher)
        {
            // A 0 here means nothing has been stored yet. Any other value is returned as is,
            // including 2918384, which Decrypt returns when its own checks fail.
            result = IntegrityCheck.cipher.Decrypt();

            if (result == 0)
            {
                assembly = Assembly.GetExecutingAssembly();
                list = new List<byte>();

                AssemblyName name;

                try
                {
                    name = assembly.GetName();
                }
                catch
                {
                    // If GetName throws, the name is rebuilt by parsing FullName, which still
                    // carries the simple name and the public key token.
                    name = new AssemblyName(assembly.FullName);
                }
                byte[] array = name.GetPublicKeyToken();

                // An empty token, as from an unsigned assembly, is folded into the null case, so
                // only the name and the token/seed bytes are hashed.
                if (array != null && array.Length == 0)
                {
                    array = null;
                }

                if (array != null)
                {
                    list.AddRange(array);
                }

                list.AddRange(Encoding.Unicode.GetBytes(name.Name));

                int typeToken;
                int seed;

                typeToken = IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck));
                seed = IntegrityCheck.SeedTwo.ComputeSeedTwo();
                // The eight bytes alternate between the type token and the seed: token bits 24–31,
                // seed 16–23, token 8–15, seed 0–7, token 16–23, seed 8–15, token 0–7, seed 24–31.
                list.Add((byte)(typeToken >> 24));
                list.Add((byte)(seed >> 0x10));
                list.Add((byte)(typeToken >> 8));
                list.Add((byte)seed);
                list.Add((byte)(typeToken >> 0x10));
                list.Add((byte)(seed >> 8));
                list.Add((byte)typeToken);
                list.Add((byte)(seed >> 24));
                int count = list.Count;

                ulong hash = 0;

                // Each byte is added, shift-added and xor-shifted into a 64-bit accumulator, then
                // zeroed in the list once consumed. For example, from hash 0 with byte 1: 1, then
                // 1 + (1 << 20) = 0x100001, then xor with 0x100 gives 0x100101.
                for (int i = 0; i != count; i++)
                {
                    hash += list[i];
                    hash += (hash << 20);
                    hash ^= (hash >> 12);
                    list[i] = 0x00;
                }

                // Final shift-add and xor-shift rounds spread the bits of the last bytes across
                // the whole value before the fixed xor.
                hash += (hash << 6);
                hash ^= (hash >> 0x16);
                hash += (hash << 30);
                result = (long)hash;
                result = result ^ -2734554792101629851;

                // The result is stored encrypted, so the next call returns it straight from
                // Decrypt. A result that happened to be 0 would look unstored and would be
                // recomputed on every call.
                IntegrityCheck.cipher.Encrypt(result);
            }
        }

        return result;
    }

    /// <summary>
    /// Adds no test beyond CheckCallerFrame, but it is a separate NoInlining frame, and the frame
    /// count in CheckCallerFrame relies on that frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsTrustedCaller()
    {
        if (!IntegrityCheck.CheckCallerFrame())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Passes only when the inspected frame's method has a declaring type that is not
    /// RuntimeMethodHandle, is not null, and belongs to this assembly.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool CheckCallerFrame()
    {
        StackTrace stackTrace = new StackTrace();

        // Frame 0 is this method, frame 1 is IsTrustedCaller, and frame 2 is its caller
        // (ComputeLicenseKey, Decrypt or Encrypt), so frame 3 is that method's caller. On a
        // shallower stack the null-conditionals yield a null type, which is rejected.
        MethodBase method = stackTrace.GetFrame(3)?.GetMethod();

        Type Declaring = method?.DeclaringType;

        if (Declaring == typeof(System.RuntimeMethodHandle))
        {
            return false;
        }
        if (Declaring == null)
        {
            return false;
        }
        if (Declaring.Assembly != typeof(IntegrityCheck).Assembly)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Token values depend on where each type sits in this assembly's metadata tables, so adding or
    /// reordering types changes every seed and the final key.
    /// </summary>
    private static int GetMetadataToken(Type type)
    {
        return type.MetadataToken;
    }

    /// <summary>
    /// Holds one 64-bit value as two 32-bit halves encrypted with 32 rounds of XTEA under a fixed
    /// four-word key.
    /// </summary>
    private sealed class TeaCipher
    {
        internal TeaCipher()
        {
            // Stores the encryption of 0, so a Decrypt before any real value is stored yields the
            // 0 that ComputeLicenseKey treats as empty. This only works if Encrypt's caller checks
            // pass; otherwise both halves stay 0.
            this.Encrypt(0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal long Decrypt()
        {
            // Uses the same assembly and frame checks as ComputeLicenseKey. On failure a fixed
            // nonzero value is returned instead of the plaintext.
            if (Assembly.GetCallingAssembly() != typeof(IntegrityCheck.TeaCipher).Assembly)
            {
                return 2918384;
            }

            if (!IntegrityCheck.IsTrustedCaller())
            {
                return 2918384;
            }

            int[] numArray = new int[4];
            numArray[3] = 0x44444444;
            numArray[1] = 0x22222222;
            numArray[2] = 0x33333333;
            numArray[0] = 0x11111111;

            int first = this.low;
            int second = this.high;
            // sum starts where Encrypt's sum ends after 32 rounds: -1640531527 × 32 =
            // -52497008864, which wraps to -957401312 in 32 bits.
            int delta = -1640531527;
            int sum = -957401312;
            int round;

            // Runs Encrypt's rounds backwards, subtracting with the same formulas and key-word
            // choice while sum steps down. On int, >> is an arithmetic shift in both directions,
            // so each step undoes its counterpart exactly.
            for (round = 0; round != 32; round += 1)
            {
                second -= (((first << 4) ^ (first >> 5)) + first) ^ (sum + numArray[(sum >> 11) & 3]);
                sum -= delta;
                first -= (((second << 4) ^ (second >> 5)) + second) ^ (sum + numArray[sum & 3]);
            }

            // Clears the key words from the local array after use.
            for (int i = 0; i != 4; i++)
            {
                numArray[i] = 0x00;
            }

            // second becomes the high 32 bits, and first is cast through uint so its sign bit does
            // not fill the high half.
            ulong num2 = (ulong)second << 32;
            num2 |= (uint)first;
            return (long)num2;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Encrypt(long value)
        {
            if (Assembly.GetCallingAssembly() != typeof(IntegrityCheck.TeaCipher).Assembly)
            {
                return;
            }
            if (!IntegrityCheck.IsTrustedCaller())
            {
                return;
            }

            int[] numArray = new int[4];
            numArray[1] = 0x22222222;
            numArray[0] = 0x11111111;
            numArray[2] = 0x33333333;
            numArray[3] = 0x44444444;

            int delta = -1640531527;
            // The low 32 bits go to first and the high 32 bits to second, matching how Decrypt
            // reassembles them.
            int first = (int)value;
            int second = (int)(value >> 32);
            int sum = 0;
            int round;

            for (round = 0; round != 32; round += 1)
            {
                first += (((second << 4) ^ (second >> 5)) + second) ^ (sum + numArray[sum & 3]);
                sum += delta;
                second += (((first << 4) ^ (first >> 5)) + first) ^ (sum + numArray[(sum >> 11) & 3]);
            }

            for (int i = 0; i != 4; i++)
            {
                numArray[i] = 0x00;
            }

            this.low = first;
            this.high = second;
        }

        /// <summary>
        /// These fields hold only ciphertext halves, never the plain value.
        /// </summary>
        private int low;
        private int high;
    }

    /// <summary>
    /// SeedOne through SeedSix form an acyclic call chain (SeedTwo → SeedOne → SeedThree → SeedSix
    /// and SeedFour → SeedFive). Their results depend only on metadata tokens and constants, so
    /// ComputeSeedTwo gives the same value for a given build.
    /// </summary>
    private sealed class SeedOne
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeSeedOne()
        {
            return IntegrityCheck.MixOps.MixXor(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedOne)), IntegrityCheck.MixOps.MixBlend(IntegrityCheck.MixOps.MixSub(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedThree)), IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedTwo))), IntegrityCheck.MixOps.MixBlend(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedSix)) ^ 162763485, IntegrityCheck.SeedThree.ComputeSeedThree())));
        }
    }

    private sealed class SeedTwo
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeSeedTwo()
        {
            return IntegrityCheck.MixOps.MixBlend(IntegrityCheck.MixOps.MixSub(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedFour)), IntegrityCheck.MixOps.MixBlend(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedTwo)), IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedThree)))), IntegrityCheck.SeedOne.ComputeSeedOne());
        }
    }

    /// <summary>
    /// Three fixed two-input mixes. Each unary operator chain is a constant expression, so each
    /// method reduces to one add or subtract with a constant plus xors.
    /// </summary>
    private static class MixOps
    {
        internal static int MixXor(int left, int right)
        {
            return left ^ (right - (-~~-(-~-~~780053964)));
        }

        internal static int MixSub(int left, int right)
        {
            return (left - (~-~-(-~~-~1382819831))) ^ (right + -~~-~-(-~-~~-899979933));
        }

        internal static int MixBlend(int left, int right)
        {
            return left ^ ((right - (-~-~~-~-(-~~-975525836))) ^ (left - right));
        }
    }

    private sealed class SeedThree
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeSeedThree()
        {
            return IntegrityCheck.MixOps.MixSub(IntegrityCheck.MixOps.MixSub(IntegrityCheck.SeedSix.ComputeSeedSix(), IntegrityCheck.MixOps.MixXor(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedThree)), IntegrityCheck.SeedFour.ComputeSeedFour())), IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedOne)));
        }
    }

    private sealed class SeedFour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeSeedFour()
        {
            return IntegrityCheck.MixOps.MixXor(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedSix)), IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedFive)) ^ IntegrityCheck.MixOps.MixSub(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedFour)), IntegrityCheck.MixOps.MixBlend(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedOne)), IntegrityCheck.SeedFive.ComputeSeedFive())));
        }
    }

    private sealed class SeedFive
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeSeedFive()
        {
            return IntegrityCheck.MixOps.MixBlend(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedFive)), IntegrityCheck.MixOps.MixXor(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedTwo)), IntegrityCheck.MixOps.MixSub(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedFour)), IntegrityCheck.MixOps.MixBlend(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedSix)), IntegrityCheck.MixOps.MixXor(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedThree)), IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedOne)))))));
        }
    }

    private sealed class SeedSix
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeSeedSix()
        {
            return unchecked(IntegrityCheck.MixOps.MixBlend(IntegrityCheck.MixOps.MixXor(IntegrityCheck.SeedFour.ComputeSeedFour() ^ 527758446, IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedFive))), IntegrityCheck.MixOps.MixSub(IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedTwo)) ^ IntegrityCheck.GetMetadataToken(typeof(IntegrityCheck.SeedOne)), -135492405)));
        }
    }
}
