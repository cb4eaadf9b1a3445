/*
 * Encodes signed longs as variable-length sign-and-magnitude bytes and decodes them back. The
 * first byte holds a continuation bit (128), a sign bit (64) and the low six magnitude bits. Each
 * later byte adds seven more bits and carries its own continuation bit. Main writes sample values
 * to a stream and prints what Read returns.
 */
using System.IO;

namespace MelbeTix.Multiplayer.Events
{
    public class VariableLengthInt
    {
        /// <summary>
        /// Six bits from the first byte plus nine 7-bit bytes cover a 63-bit magnitude, and Read
        /// stops there even if the continuation bit stays set.
        /// </summary>
        private const int MAX_BITS = 69;

        private const byte MORE_BIT   = 128;
        private const byte SIGN_BIT   = 64;
        private const byte SIX_BITS   = 63;
        private const byte SEVEN_BITS = 127;

        /// <summary>
        /// The two raw bytes decode as one value: 191 carries the continuation bit and six bits of
        /// 63, and the next byte 63 adds 63 &lt;&lt; 6. The first Read therefore prints 4095, and
        /// the other seven reads return the written values.
        /// </summary>
        public static void Main()
        {
            MemoryStream s = new MemoryStream();
            BinaryWriter w = new BinaryWriter(s);
            BinaryReader r = new BinaryReader(s);

			//Save updateNumber
			w.Write((byte)191);
			//Save timer length
			w.Write((byte)63);

			Write(w, 5);
            Write(w, -1);
            Write(w, long.MinValue + 1);
            Write(w, 1125899906842624);
            Write(w, 0);
            Write(w, int.MaxValue);
            Write(w, short.MinValue);

            s.Seek(0, SeekOrigin.Begin);

            System.Console.WriteLine(Read(r));
            System.Console.WriteLine(Read(r));
            System.Console.WriteLine(Read(r));
            System.Console.WriteLine(Read(r));
            System.Console.WriteLine(Read(r));
            System.Console.WriteLine(Read(r));
            System.Console.WriteLine(Read(r));
            System.Console.WriteLine(Read(r));
        }

        public static long Read(BinaryReader s)
        {
            return Read7BitEncodedInt(s);
        }

        public static void Write(BinaryWriter s, long val)
        {
            Write7BitEncodedInt(s, val);
        }

        #region 7bit from MSDN
        private static long Read7BitEncodedInt(BinaryReader s)
        {
            long rValue = 0;
            int nBits = 0;
            short isNeg = 1;
            byte v;
            do
            {
                v = s.ReadByte();
                if (nBits == 0)
                {
                    // top read
                    if ((v & SIGN_BIT) != 0) isNeg = -1;
                    // For example, 100 arrives as 164 then 1: 164 gives 36 with continuation, and
                    // 1 << 6 adds 64, for 100.
                    rValue |= (long)(v & SIX_BITS) << nBits;
                    nBits += 6;
                }
                else
                {
                    rValue |= (long)(v & SEVEN_BITS) << nBits;
                    nBits += 7;
                }
            }
            while ((v & MORE_BIT) != 0 && nBits < MAX_BITS);
            // Multiplying the magnitude by -1 restores the sign, so byte 65 reads as 1 * -1.
            return rValue * isNeg;
        }

        //from MSDN. edited
        private static void Write7BitEncodedInt(BinaryWriter s, long val)
        {
            long v = val;
            byte b = 0;
            if (v < 0)
            {
                // Two's-complement negation yields the magnitude; e.g. -1 becomes 1 and is written
                // as the single byte 64 | 1 = 65.
                v = ~v + 1;
                b |= SIGN_BIT;
            }

            // Continuation is needed only when the magnitude needs more than six bits; 100 gives
            // 128 | 36 = 164.
            if (v >= 64) b |= MORE_BIT;

            b |= (byte)(v & SIX_BITS);

            s.Write(b);
            v >>= 6;

            // Write out an int 7 bits at a time.  The high bit of the byte,
            // when on, tells reader to continue reading more bytes.
            while (v >= 0x80)
            {   // Whilst more than 7 bits to write
                s.Write((byte)(v | MORE_BIT));  // Write next 7 bits, set high bit
                v >>= 7;    // Shift down 7 bits
            }
            // The last byte is written only if the first byte promised more, so values below 64
            // take one byte.
            if ((b & MORE_BIT) > 0)
                s.Write((byte)v);   // Write remaining bits
        }
        #endregion
    }
}
